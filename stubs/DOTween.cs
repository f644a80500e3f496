// Stand-in for DOTween: HotUpdate imports its namespace and calls nothing of it.
namespace DG.Tweening { }
