/*
 * The entry behaviour: Awake publishes the singleton, Start runs the hot update, and its
 * completion callback disposes it and logs the final version.
 */
using UnityEngine;

//游戏入口
public class Driver : MonoBehaviour
{
    public static Driver Instance;
    private HotUpdate _hotUpdate;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        _hotUpdate = new HotUpdate();
        _hotUpdate.Init(OnHotUpdateFinished);
    }

    void OnHotUpdateFinished()
    {
        _hotUpdate.Dispose();
        _hotUpdate = null;
        Debug.Log(string.Format("热更结束, version: {0}", PluginsDefine._ver));
    }
}
