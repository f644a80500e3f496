/*
 * Lazily fetches Android objects through Unity's Java bridge and caches each in a static field
 * after first use. The getters form a chain: the current activity gives the package manager, which
 * gives this app's ApplicationInfo, whose metaData bundle is read by GetMetaData. The channel,
 * platform id and game id are read once from the meta-data or the FNConfig Java class and then
 * reused.
 */
using UnityEngine;

public class PluginsJavaHelper
{
    private static AndroidJavaObject _activity;
    public static AndroidJavaObject Activity
    {
        get
        {
            if (null == _activity)
            {
                AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                _activity = jc.GetStatic<AndroidJavaObject>("currentActivity");
            }
            return _activity;
        }
    }


    private static AndroidJavaObject _packageManager;
    public static AndroidJavaObject PackageManager
    {
        get
        {
            if(null == _packageManager)
                _packageManager = Activity.Call<AndroidJavaObject>("getPackageManager");
            return _packageManager;
        }
    }

    private static AndroidJavaObject _applicationInfo;
    public static AndroidJavaObject ApplicationInfo
    {
        get
        {
            if (null == _applicationInfo)
                _applicationInfo = PackageManager.Call<AndroidJavaObject>("getApplicationInfo", Application.bundleIdentifier, 128);
            return _applicationInfo;
        }
    }

    private static AndroidJavaObject _metaData;
    public static AndroidJavaObject MetaData
    {
        get
        {
            if (null == _metaData)
                _metaData = ApplicationInfo.Get<AndroidJavaObject>("metaData");
            return _metaData;
        }
    }


    //meta-data数据不区分数据类型，用完记得检查
    public static T GetMetaData<T>(string name)
    {
        // Only int maps to getInt; string and every other type use getString, so T must match what
        // the Java call returns.
        string methodName="";
        System.Type t = typeof(T);
        if(t == typeof(string)){
            methodName="getString";
        }else if(t == typeof(int)){
            methodName="getInt";
        }else{
            methodName="getString";  
            //other type
        }
        return MetaData.Call<T>(methodName, name);
    }

    private static string _constChannel;
    public static string ConstChannel
    {
        get
        {
            if (null == _constChannel)
            {
                // The meta-data value is read as an int and turned into a string, so a stored 0
                // becomes "0" and is then replaced with "1".
                _constChannel = GetMetaData<int>("com.ssjj.fnsdk.CHANNEL").ToString();
                if (null == _constChannel)
                    _constChannel = "";
                else if ("0" == _constChannel)
                    _constChannel = "1";
            }
            return _constChannel;
        }
    }


    //从FNConfig中获取配置信息（android平台）
    private static AndroidJavaClass _androidFnConfig = null;

    static AndroidJavaClass AndroidFNConfig
    {
        get
        {
            if (null == _androidFnConfig)
            {
                _androidFnConfig = new AndroidJavaClass("com.ssjj.fnsdk.platform.FNConfig");
            }
            return _androidFnConfig;
        }
    }

    private static int _platformId = 0;
    public static int PlatformId
    {
        get
        {
            // Because 0 marks "not loaded", a real platform id of 0 is fetched again on every
            // access; int.Parse throws if the string is not a number.
            if (0 == _platformId)
                _platformId = int.Parse(AndroidFNConfig.GetStatic<string>("fn_platformId"));
            return _platformId;
        }
    }


    private static string _gameId;
    public static string GameId
    {
        get
        {
            // Unlike PlatformId, the game id is kept as the raw string, with null as the "not
            // loaded" marker.
            if (null == _gameId)
                _gameId = AndroidFNConfig.GetStatic<string>("fn_gameId");
            return _gameId;
        }
    }
}
