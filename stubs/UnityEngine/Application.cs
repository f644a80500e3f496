// Stand-in for Unity's Application and Debug: the fields are set by the host (example/).
using System;

namespace UnityEngine
{
    /// <summary>
    /// OpenURL only prints the url, unlike Unity, which opens it; Quit prints and ends Player.Run
    /// instead of the app.
    /// </summary>
    public enum RuntimePlatform
    {
        Android,
        IPhonePlayer
    }

    public static class Application
    {
        public static RuntimePlatform platform = RuntimePlatform.Android;
        public static bool isEditor = false;
        public static string version = null;
        public static string bundleIdentifier = null;
        public static string dataPath = AppContext.BaseDirectory.TrimEnd('/');
        public static string persistentDataPath = null;

        public static string streamingAssetsPath
        {
            get { return dataPath + "/StreamingAssets"; }
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("Application.OpenURL: " + url);
        }

        public static void Quit()
        {
            Console.WriteLine("Application.Quit");
            Player._quit = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
