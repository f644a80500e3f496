// Plays the part of Unity's player: sets up the device from the command line, creates the Driver as
// the scene would and runs the frames.
// platform=android|ios version=V persistent=DIR gameId=G platformId=P [channel=C] [data=DIR]
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        foreach (string arg in args)
        {
            int i = arg.IndexOf('=');
            options[arg.Substring(0, i)] = arg.Substring(i + 1);
        }

        Application.platform = "ios" == options["platform"] ? RuntimePlatform.IPhonePlayer : RuntimePlatform.Android;
        Application.version = options["version"];
        Application.persistentDataPath = Path.GetFullPath(options["persistent"]);
        Directory.CreateDirectory(Application.persistentDataPath);
        if (options.ContainsKey("data"))
            Application.dataPath = Path.GetFullPath(options["data"]);
        if (options.ContainsKey("channel"))
            AndroidJavaObject.metaData["com.ssjj.fnsdk.CHANNEL"] = int.Parse(options["channel"]);
        AndroidJavaClass.staticFields["com.ssjj.fnsdk.platform.FNConfig.fn_gameId"] = options["gameId"];
        AndroidJavaClass.staticFields["com.ssjj.fnsdk.platform.FNConfig.fn_platformId"] = options["platformId"];

        new GameObject("Driver").AddComponent<Driver>();
        Player.Run();
    }
}
