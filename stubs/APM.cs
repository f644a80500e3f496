// Stand-in for the performance-monitoring (APM) client: a report is written to the log.
using UnityEngine;

public enum APMCode
{
    downloadVersionFailed_1003 = 1003,
    downloadFilelistFailed_1005 = 1005,
    downloadFileFailed_1006 = 1006,
    saveFileFailed_1007 = 1007,
    saveFilelistFailed_1008 = 1008,
    saveVersionFailed_1009 = 1009,
}

public class APM
{
    public static APM Inst = new APM();
    public string game_version;

    public static void Send(APMCode code, string info)
    {
        Debug.Log(string.Format("APM {0} (game_version {1}): {2}", (int)code, Inst.game_version, info));
    }
}
