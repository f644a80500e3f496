/*
 * Global statics: the platform, paths and install version are copied from Application, the package
 * type is fixed to Product, and the version strings start null; Driver logs _ver.
 */
using UnityEngine;

public class PluginsDefine
{
    public enum PackageType
    {
        Product
    }

    /// <summary>
    /// Static initialisers run once, on first use of the class, so Application must be set up
    /// before then, and later changes to it go unseen.
    /// </summary>
    public static bool _isEditor = Application.isEditor;
    public static bool _isAndroid = Application.platform == RuntimePlatform.Android;
    public static bool _isIos = Application.platform == RuntimePlatform.IPhonePlayer;
    /// <summary>
    /// Every platform other than iOS is named android here.
    /// </summary>
    public static string _platformName = _isIos ? "ios" : "android";
    public static string _persistentRoot = Application.persistentDataPath + "/";
    public static string _streamingRoot = Application.streamingAssetsPath + "/";
    public static bool _isTrial = false;
    public static PackageType _packageType = PackageType.Product;
    public static string _instalVer = Application.version;//安装包版本

    public static string _localVer;
    public static string _localLeastVer;
    public static string _ver;
    public static string _leastVer;
    public static string _serverVer;
    public static string _serverLeastVer;
    public static string _reviewVer;
    public static int _loadFailedCount = 0;
}
