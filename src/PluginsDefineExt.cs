/// <summary>
/// Shared statics for the language, CDN url roots and package flags, plus a lookup from each main
/// CDN root to its backup root.
/// </summary>
public enum Language
{
    cn,
    fanti
}

public class PluginsDefineExt
{
    public static Language _language = Language.fanti;
    public static string _urlRootBase;
    public static string _urlRoot;
    public static string _packageFlag;
    public static string _reviewVer;
    public static bool _isFullPackage = false;
    public static bool _isTest = false;
    public static bool _isReviewVer = false;
    public static bool _isVest = false;

    //备用域名，与主域名等长
    public static string GetBakUrlRootBase(string urlRootBase)
    {
        // Only an exact match of one of the two main roots, trailing slash included, is swapped;
        // any other string comes back unchanged.
        if ("https://cdnres-cn.example/" == urlRootBase)
            return "https://cdnbak-cn.example/";
        if ("https://cdnres-hk.example/" == urlRootBase)
            return "https://cdnbak-hk.example/";
        return urlRootBase;
    }
}
