/*
 * Runs the startup resource update. It fetches review, version-mapping and version files from the
 * CDN in a chain of callbacks, chooses between no update, a hot update and a forced reinstall,
 * then compares the server filelists with the local ones and downloads the changed files. Each
 * step starts the next from its completion callback, in this order: Init, OnReviewInfoLoaded,
 * OnVersionInfoLoaded, Begin, OnServerVersionLoaded, the filelist callbacks, OnFileLoaded, and
 * finally OnUpdateFinished. State is shared through these fields and through
 * PluginsDefine/PluginsDefineExt statics that later steps read. Every fetch goes through LoadCo,
 * which retries, checks CRC32 and falls back to a backup host.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PluginsIOS;
using PluginsJava;
using DG.Tweening;

/// <summary>
/// One instance drives one update pass. The fields carry progress between coroutine callbacks,
/// which Unity runs on the main thread.
/// </summary>
public class HotUpdate
{
    /// <summary>
    /// Outcome chosen in OnServerVersionLoaded: noUpdate goes straight to finishing, hotUpdate
    /// downloads the changed files, and forceUpdate stops and waits for a new install.
    /// </summary>
    private enum UpdateType
    {
        noUpdate = 0,
        hotUpdate,
        forceUpdate
    }

    private UpdateType _updateType = UpdateType.noUpdate;
    private Action _onFinishedCallback;
    /// <summary>
    /// Most downloads kept in flight at once. OnServerFilelistLoaded starts this many, and each
    /// OnFileLoaded call starts one more from the waiting queue.
    /// </summary>
    private int _loadThreadCount = 5;
    /// <summary>
    /// Files both downloaded and saved. Together with the two failure maps, it tells OnFileLoaded
    /// when every queued file has been accounted for.
    /// </summary>
    private int _loadedCount = 0;
    /// <summary>
    /// Bytes received so far. They are added before the save attempt, so a file whose save fails
    /// still counts toward progress.
    /// </summary>
    private int _loadedBytes = 0;
    /// <summary>
    /// Sum of the filelist sizes of every queued file. The progress bar divides _loadedBytes by it;
    /// for example, 300 KB loaded of 1200 KB shows 0.25.
    /// </summary>
    private int _needLoadBytes = 0;
    /// <summary>
    /// Host root chosen in Init. LoadCo also uses it to recognise URLs that may switch to the
    /// backup host.
    /// </summary>
    private string _urlRootBase = null;
    /// <summary>
    /// Versioned folder under _urlRootBase that Begin builds. File URLs are this plus the filelist
    /// path, and OnFileLoaded strips it off again to recover the path.
    /// </summary>
    private string _urlRoot = null;
    private bool _isTrial = PluginsDefine._isTrial;
    /// <summary>
    /// Filled from versioninfo lines. A flag listed twice keeps the version from the later line.
    /// </summary>
    private Dictionary<string, string> _verInfoMap = new Dictionary<string, string>();//包标识 对应 版本号
    /// <summary>
    /// Package flags that turn PluginsDefineExt._isFullPackage on in Init, so the full file list is
    /// used instead of the base one.
    /// </summary>
    private HashSet<string> _fullPackageMap = new HashSet<string>() { "GAME_ID_PLACEHOLDER_382_0", "GAME_ID_PLACEHOLDER_382_1", };
    /// <summary>
    /// Pending tmpfilelist lines, with path, size and crc32 separated by tabs, one per base file
    /// already saved for this update.
    /// </summary>
    private StringBuilder _sbTmpFilelist = new StringBuilder();
    /// <summary>
    /// Pending ext filelist lines in the same format, for files outside the base filelist.
    /// </summary>
    private StringBuilder _sbExtFilelist = new StringBuilder();
    /// <summary>
    /// Path-to-entry map of what is already on disk. It is built in OnServerVersionLoaded and
    /// topped up from tmpfilelist before the comparison.
    /// </summary>
    private Dictionary<string, FilelistItemInfo> _localFileInfoMap = null;

    /// <summary>
    /// Bytes saved since the last tmpfilelist flush; it is reset to 0 after each flush.
    /// </summary>
    private int _tmpFileSaveBytes = 0;
    private int _extFileSaveBytes = 0;
    /// <summary>
    /// Server full filelist, used here only to decide which ext files are stale.
    /// </summary>
    private Dictionary<string, FilelistItemInfo> _serverFullfileInfoMap;
    /// <summary>
    /// Raw downloaded bundle bytes, kept so OnUpdateFinished can write the filelists to disk only
    /// after the base update succeeds.
    /// </summary>
    private byte[] _bsServerFullfilelist = null;
    private Dictionary<string, FilelistItemInfo> _serverVestfileInfoMap;
    private byte[] _bsServerVestFilelist = null;
    private Dictionary<string, string> _forceUrlMap = new Dictionary<string, string>();//包标识 对应 强更url
    private Dictionary<string, string> _reviewInfoMap = new Dictionary<string, string>();//包标识 对应 版本号(送审版本)

    /// <summary>
    /// Server base filelist with the vest list merged over it. Membership in this map decides
    /// whether a downloaded file counts as base or ext.
    /// </summary>
    private Dictionary<string, FilelistItemInfo> _serverFileItemMap;
    /// <summary>
    /// Raw bytes of the base or full list, persisted under the name matching the package type.
    /// </summary>
    private byte[] _bsServerFilelist = null;

    /// <summary>
    /// Every file to fetch in this pass. Unlike the waiting map, entries are never removed, so
    /// OnFileLoaded also uses it to look up sizes and CRCs.
    /// </summary>
    private Dictionary<string, FilelistItemInfo> _needLoadFileItemMap = null;
    /// <summary>
    /// Queue of files not yet started; an entry is removed when its download begins.
    /// </summary>
    private Dictionary<string, FilelistItemInfo> _waitingLoadFileItemMap = null;
    /// <summary>
    /// Set when plugins.ab is queued. OnUpdateFinished then asks the player to restart instead of
    /// continuing.
    /// </summary>
    private bool _needRestart = false;
    private int _baseLoadedCount = 0;
    private int _extLoadedCount = 0;
    /// <summary>
    /// Keyed by path, so a file that fails twice counts once toward completion. Base failures stop
    /// the server version from being adopted; ext failures do not.
    /// </summary>
    private Dictionary<string, FilelistItemInfo> _baseLoadFailedMap = new Dictionary<string, FilelistItemInfo>();
    private Dictionary<string, FilelistItemInfo> _extLoadFailedMap = new Dictionary<string, FilelistItemInfo>();
    /// <summary>
    /// Record of base files saved during an unfinished update, so an interrupted pass does not
    /// fetch them again.
    /// </summary>
    private string _tmpFilelistPath = PluginsDefine._persistentRoot + "tmpfilelist.txt";
    /// <summary>
    /// Record of ext files on disk, read back on the next run.
    /// </summary>
    private string _extFilelistPath = PluginsDefine._persistentRoot + "filelistext";
    /// <summary>
    /// Sets the CDN root, prunes the ext record for product builds, works out the package flag,
    /// creates the update window and starts the chain by fetching reviewinfo.
    /// </summary>
    public void Init(Action onFinishedCallback)
    {
        //初始化 _urlRootBase
        if (PluginsDefine._isEditor)
            _urlRootBase = "file:///c:/cdn/";
        else
        {
            if (PluginsDefineExt._language == Language.cn)
                _urlRootBase = "https://cdnres-cn.example/";
            else if (PluginsDefineExt._language == Language.fanti)
                _urlRootBase = "https://cdnres-hk.example/";
        }
        PluginsDefineExt._urlRootBase = _urlRootBase;
        Debug.Log("_urlRootBase: " + _urlRootBase);
        // In product builds with an existing ext record, entries the installed package's own
        // filelist contains are dropped. Of the rest, only entries whose CRC matches the package's
        // full filelist are kept when the record is rewritten.
        if (PluginsDefine._packageType == PluginsDefine.PackageType.Product && File.Exists(_extFilelistPath))
        {
            AssetBundle ab = AssetBundle.LoadFromFile(PluginsDefine._streamingRoot + "filelist");
            TextAsset ta = ab.LoadAsset<TextAsset>("filelist");
            Dictionary<string, FilelistItemInfo> streamingFilelistMap = PluginsUtil.ParseFilelistMap(ta.text);
            // The text has already been parsed into a map, so the bundle and its loaded assets can
            // be released.
            ab.Unload(true);

            ab = AssetBundle.LoadFromFile(PluginsDefine._streamingRoot + "fullfilelist");
            ta = ab.LoadAsset<TextAsset>("fullfilelist");
            Dictionary<string, FilelistItemInfo> streamingFullFilelistMap = PluginsUtil.ParseFilelistMap(ta.text);
            ab.Unload(true);

            List<FilelistItemInfo> realFileinfos = PluginsUtil.ParseFilelist(File.ReadAllText(_extFilelistPath));
            for (int i = 0; i < realFileinfos.Count; i++)
            {
                var item = realFileinfos[i];
                string filePath = item._path;
                if (streamingFilelistMap.ContainsKey(filePath))
                {
                    continue;
                }
                // For example, an ext entry a.ab with crc 7, absent from the filelist and present
                // in fullfilelist with crc 7, is kept; with crc 9 in fullfilelist it is dropped.
                if (streamingFullFilelistMap.ContainsKey(filePath) && streamingFullFilelistMap[filePath]._crc32 == item._crc32)
                    _sbExtFilelist.AppendFormat("{0}\t{1}\t{2}\n", filePath, item._size, item._crc32);
            }
            realFileinfos = null;
            SaveExtFilelist();
            // A fresh builder keeps the saved lines from being written twice, because
            // OnServerFilelistLoaded re-reads the record, appends the kept lines again and saves
            // once more.
            _sbExtFilelist = new StringBuilder();
        }

        _onFinishedCallback = onFinishedCallback;
        // The flag joins the game, platform and channel ids with underscores and keys every lookup
        // in the CDN info files.
        PluginsDefineExt._packageFlag = string.Format("{0}_{1}_{2}", PluginsJavaHelper.GameId, PluginsJavaHelper.PlatformId, PluginsJavaHelper.ConstChannel);
        Debug.Log("packageFlag: " + PluginsDefineExt._packageFlag);
        if (_fullPackageMap.Contains(PluginsDefineExt._packageFlag))
        {
            PluginsDefineExt._isFullPackage = true;
            Debug.Log("重置isFullPackage: " + PluginsDefineExt._isFullPackage);
        }


        // Added here, ahead of every WndHotUpdate.Instance call in this class.
        Driver.Instance.gameObject.AddComponent<WndHotUpdate>();

        WndHotUpdate.Instance.SetTxt("版本檢測");

        // A fresh timestamp is passed as the version query so that cached copies are not served.
        Load(_urlRootBase + "reviewinfo/reviewinfo.txt?", OnReviewInfoLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
    }

    /// <summary>
    /// Parses versioninfo, where each line is a comma-separated flag list, a space, then a version
    /// folder name; for example, 'a,b X' maps both a and b to X. On failure the player is asked to
    /// retry the same fetch.
    /// </summary>
    void OnVersionInfoLoaded(WWW w3, string url, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadVersionFailed_1003, errInfo);
            ShowRetryAlert(_urlRootBase + "versioninfo/versioninfo.txt", OnVersionInfoLoaded);
        }
        else
        {
            string txt = w3.text;
            txt = txt.Replace("\r", "");
            string[] lines = txt.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var itemArray = line.Split(' ');
                var ver = itemArray[1];
                var flagArray = itemArray[0].Split(',');//包标识
                for (int j = 0; j < flagArray.Length; j++)
                {
                    string flag = flagArray[j];
                    if (_verInfoMap.ContainsKey(flag))
                        Debug.LogError("versioninfo包flag重复: " + flag);
                    // A repeated flag is only logged; the later line overwrites the earlier one.
                    _verInfoMap[flag] = ver;
                }
            }

            // Begin needs the filled map to pick the folder.
            Begin();
        }
    }

    /// <summary>
    /// Picks the version folder for _urlRoot, loads the local version info, applies
    /// package-specific overrides, then requests the server version.txt.
    /// </summary>
    void Begin()
    {
        if (PluginsDefine._isEditor)
        {
            _urlRoot = string.Format("{0}{1}_cn/", _urlRootBase, PluginsDefine._platformName);

        }
        else
        {
            if (PluginsDefineExt._isTest == false)
            {
                //初始化 _urlRoot

                string ver = "";
                // Android review builds read the flag plus '_review' entry, falling back to the
                // Android default review entry. Normal builds read their own flag or 'default' and
                // keep an empty version if neither exists. Trial builds read 'trial'.
                if (PluginsDefine._isAndroid && PluginsDefineExt._isReviewVer)
                {
                    string reviewFlag = PluginsDefineExt._packageFlag + "_review";
                    if (_verInfoMap.ContainsKey(reviewFlag))
                        ver = _verInfoMap[reviewFlag];
                    else ver = _verInfoMap["android_default_review"];
                }
                else if (_isTrial == false)
                {
                    if (_verInfoMap.ContainsKey(PluginsDefineExt._packageFlag))
                    {
                        ver = _verInfoMap[PluginsDefineExt._packageFlag];
                    }
                    else
                    {
                        if (_verInfoMap.ContainsKey("default"))
                            ver = _verInfoMap["default"];
                    }
                }
                else
                {
                    ver = _verInfoMap["trial"];
                }

                // For platform name p and version X, the root becomes _urlRootBase + 'p_X/'.
                _urlRoot = string.Format("{0}{1}_{2}/", _urlRootBase, PluginsDefine._platformName, ver);
            }
            else
            {
                if (_isTrial == false)
                    _urlRoot = string.Format("{0}{1}_test/", _urlRootBase, PluginsDefine._platformName);
                else _urlRoot = string.Format("{0}{1}_trial_test/", _urlRootBase, PluginsDefine._platformName);
            }

        }
        PluginsDefineExt._urlRoot = _urlRoot;
        Debug.Log("_urlRoot: " + _urlRoot);

        // The least version always comes from the bundled version resource. The current version
        // prefers the persistent version.txt that OnUpdateFinished writes after a hot update.
        string version_txt = (Resources.Load("version") as TextAsset).text;

        string localVerPath = string.Format("{0}{1}", PluginsDefine._persistentRoot, "version.txt");
        string localVerTxt = null;
        if (File.Exists(localVerPath))
            localVerTxt = File.ReadAllText(localVerPath);
        else localVerTxt = version_txt;

        // Only the first line of each is read; version.txt holds the version on line one and the
        // least version on line two.
        string[] localVerInfo = localVerTxt.Split('\n');//下载的比包内的记录的版本高
        string[] localLeastVerInfo = version_txt.Split('\n');

        PluginsDefine._localVer = localVerInfo[0];
        PluginsDefine._localLeastVer = localLeastVerInfo[0];

        //特殊处理,兼容0.1.11.20版本的特殊情况
        if (PluginsDefineExt._isFullPackage && PluginsDefineExt._packageFlag == "GAME_ID_PLACEHOLDER_382_0" && -1 == PluginsUtil.CompareVer(PluginsDefine._localLeastVer, "0.1.11.20"))
        {
            PluginsDefineExt._isFullPackage = false;//退化成正常包处理
            Debug.Log("特殊包处理,_isFullPackage: " + PluginsDefineExt._isFullPackage);
        }

        // Android builds whose bundled least version compares as -1 against the hard-coded one
        // also merge and download the vest filelist.
        if (PluginsDefine._isAndroid && -1 == PluginsUtil.CompareVer(PluginsDefine._localLeastVer, "0.1.15.0")) PluginsDefineExt._isVest = true;


        // The local versions are used for now; they are replaced by the server ones only after a
        // fully successful hot update.
        PluginsDefine._ver = PluginsDefine._localVer;
        PluginsDefine._leastVer = PluginsDefine._localLeastVer;
        APM.Inst.game_version = PluginsDefine._ver;

        Debug.Log("local version: " + PluginsDefine._localVer);
        Debug.Log("local least version: " + PluginsDefine._localLeastVer);

        Load(_urlRoot + "version.txt", OnServerVersionLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
    }

    /// <summary>
    /// Reads the server's version and least version and chooses the update type. It then finishes,
    /// loads the local filelists and requests the server ones, or waits for a reinstall.
    /// </summary>
    void OnServerVersionLoaded(WWW w3, string url, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadVersionFailed_1003, string.Format("{0}\n{1}", PluginsDefine._localVer, errInfo));
            ShowRetryAlert(_urlRoot + "version.txt", OnServerVersionLoaded);
        }
        else
        {
            string txt = w3.text;
            string[] vers = txt.Split('\n');//下载的比包内的记录的版本高
            PluginsDefine._serverVer = vers[0];
            PluginsDefine._serverLeastVer = vers[1];

            Debug.Log("server version: " + PluginsDefine._serverVer);
            Debug.Log("server least version: " + PluginsDefine._serverLeastVer);

            //判断下载方式
            _updateType = UpdateType.noUpdate;
            // A -1 from comparing the local least version with the server least version selects a
            // forced reinstall. iOS then fetches the link for the tip; other platforms only show
            // the waiting text.
            int rst = PluginsUtil.CompareVer(PluginsDefine._localLeastVer, PluginsDefine._serverLeastVer);
            if (-1 == rst)
            {
                _updateType = UpdateType.forceUpdate;

                if (PluginsDefine._isIos)
                    Load(_urlRootBase + "forceurlinfo/forceurlinfo.txt?", OnForceUpdateUrlLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
            }
            else
            {
                // Any difference from the server version, older or newer, triggers a hot update,
                // and so does test mode; an iOS build under review skips it.
                rst = PluginsUtil.CompareVer(PluginsDefine._localVer, PluginsDefine._serverVer);
                if (0 != rst)
                    _updateType = UpdateType.hotUpdate;//和服务端版本不一致，也是热更一种情况
                if (PluginsDefineExt._isTest)//方便调试，走正常的更新流程
                    _updateType = UpdateType.hotUpdate;//和服务端版本不一致，也是热更一种情况
                if (_updateType == UpdateType.hotUpdate)
                {
                    if (PluginsDefine._isIos)
                        if (PluginsDefineExt._isReviewVer)//送审情况
                            _updateType = UpdateType.noUpdate;
                }

                //处理0.1.15.0热更修复
                if (PluginsDefine._isAndroid && _updateType == UpdateType.noUpdate && -1 == PluginsUtil.CompareVer(PluginsDefine._instalVer, "0.1.15.0")
                    && !File.Exists(PluginsDefine._persistentRoot + "0.1.15.0_hotupdatefix.txt"))
                {
                    // The marker file makes this forced hot update happen only on the first run
                    // that meets the condition.
                    _updateType = UpdateType.hotUpdate;
                    File.WriteAllText(PluginsDefine._persistentRoot + "0.1.15.0_hotupdatefix.txt", "test");
                    Debug.Log("写入0.1.15.0热更修复版本记录");
                }
            }
            if (_updateType == UpdateType.noUpdate)
            {
                WndHotUpdate.Instance.SetTxt("正在努力載入資源，此過程不會消耗流量");
                WndHotUpdate.Instance.SetProgress(1f, OnUpdateFinished);
            }
            else if (_updateType == UpdateType.hotUpdate)
            {
                //初始化 _localFileInfoMap
                string filelistFileName = "filelist";
                // Full packages track every file in fullfilelist; other builds use the base
                // filelist. The persistent copy written after a successful update wins over the
                // one shipped in the build.
                if (PluginsDefineExt._isFullPackage) filelistFileName = "fullfilelist";
                string filelistPath = PluginsDefine._persistentRoot + filelistFileName;
                if (!File.Exists(filelistPath))
                    filelistPath = PluginsDefine._streamingRoot + filelistFileName;

                AssetBundle ab = AssetBundle.LoadFromFile(filelistPath);
                TextAsset ta = ab.LoadAsset(filelistFileName) as TextAsset;
                _localFileInfoMap = PluginsUtil.ParseFilelistMap(ta.text);
                ab.Unload(true);

                // Vest entries are merged into the same map, so the later comparison treats them
                // as local files.
                if (PluginsDefineExt._isFullPackage == false && PluginsDefineExt._isVest)
                {
                    string vestFilePath = PluginsDefine._persistentRoot + "vestfilelist";
                    if (!File.Exists(vestFilePath))
                        vestFilePath = PluginsDefine._streamingRoot + "vestfilelist";

                    ab = AssetBundle.LoadFromFile(vestFilePath);
                    if (null != ab)
                    {
                        ta = ab.LoadAsset<TextAsset>("vestfilelist");
                        PluginsUtil.ParseFilelistMap(ta.text, _localFileInfoMap);//合并
                        ab.Unload(true);
                    }
                }

                //下载服务器版本文件filelist
                if (PluginsDefineExt._isFullPackage)
                {
                    // Full packages skip the full and vest steps and go straight to the base
                    // filelist callback with the full list. Other builds fetch fullfilelist first,
                    // then vestfilelist when needed, then filelist.
                    Load(_urlRoot + "fullfilelist", OnServerFilelistLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
                }
                else
                {
                    Load(_urlRoot + "fullfilelist", OnServerFullfilelistLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
                }
                WndHotUpdate.Instance.SetTxt("更新檢測");
            }
            else
            {
                WndHotUpdate.Instance.SetTxt("等待安裝新包");
            }
        }
    }

    /// <summary>
    /// Keeps the raw bytes for saving later and the parsed map for the ext-file checks, then chains
    /// to the vest or base filelist fetch.
    /// </summary>
    void OnServerFullfilelistLoaded(WWW w3, string path, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadFilelistFailed_1005, errInfo);
            ShowRetryAlert(_urlRoot + "fullfilelist", OnServerFullfilelistLoaded);
        }
        else
        {
            _bsServerFullfilelist = w3.bytes;
            AssetBundle ab = w3.assetBundle;
            var fileinfoTxt = ab.LoadAsset<TextAsset>("fullfilelist").text;
            ab.Unload(true);

            _serverFullfileInfoMap = PluginsUtil.ParseFilelistMap(fileinfoTxt);
            if (PluginsDefineExt._isVest)
                Load(_urlRoot + "vestfilelist", OnServerVestFilelistLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
            else
                Load(_urlRoot + "filelist", OnServerFilelistLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
        }
    }

    /// <summary>
    /// Works like the full list step. Its entries are later merged over the server base list, and
    /// its bytes are saved beside it.
    /// </summary>
    void OnServerVestFilelistLoaded(WWW w3, string path, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadFilelistFailed_1005, errInfo);
            ShowRetryAlert(_urlRoot + "vestfilelist", OnServerVestFilelistLoaded);
        }
        else
        {
            _bsServerVestFilelist = w3.bytes;
            AssetBundle ab = w3.assetBundle;
            var fileinfoTxt = ab.LoadAsset<TextAsset>("vestfilelist").text;
            ab.Unload(true);

            _serverVestfileInfoMap = PluginsUtil.ParseFilelistMap(fileinfoTxt);
            Load(_urlRoot + "filelist", OnServerFilelistLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
        }
    }

    /// <summary>
    /// Parses forceurlinfo in the versioninfo line format and shows the link for this package flag,
    /// falling back to 'default'.
    /// </summary>
    void OnForceUpdateUrlLoaded(WWW w3, string url, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadVersionFailed_1003, errInfo);
            ShowRetryAlert(_urlRootBase + "forceurlinfo/forceurlinfo.txt?", OnForceUpdateUrlLoaded);
        }
        else
        {
            string txt = w3.text;
            txt = txt.Replace("\r", "");
            string[] lines = txt.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var itemArray = line.Split(' ');
                var forceurl = itemArray[1];
                var flagArray = itemArray[0].Split(',');//包标识
                for (int j = 0; j < flagArray.Length; j++)
                {
                    string flag = flagArray[j];
                    if (_forceUrlMap.ContainsKey(flag))
                        Debug.LogError("forcrurl包flag重复: " + flag);
                    _forceUrlMap[flag] = forceurl;
                }
            }

            string url2 = _forceUrlMap.ContainsKey(PluginsDefineExt._packageFlag) ? _forceUrlMap[PluginsDefineExt._packageFlag] : _forceUrlMap["default"];
            Debug.Log("强更链接:" + url2);
            WndHotUpdate.Instance.ShowForceUpdateTip(url2);
        }
    }

    /// <summary>
    /// First link of the chain. It parses reviewinfo in the same line format and sets the review
    /// version for this flag, falling back to a platform default entry.
    /// </summary>
    void OnReviewInfoLoaded(WWW w3, string url, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadVersionFailed_1003, errInfo);
            ShowRetryAlert(_urlRootBase + "reviewinfo/reviewinfo.txt?", OnReviewInfoLoaded);
        }
        else
        {
            string txt = w3.text;
            txt = txt.Replace("\r", "");
            string[] lines = txt.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var itemArray = line.Split(' ');
                var ver = itemArray[1];
                var flagArray = itemArray[0].Split(',');//包标识
                for (int j = 0; j < flagArray.Length; j++)
                {
                    string flag = flagArray[j];
                    if (_reviewInfoMap.ContainsKey(flag))
                        Debug.LogError("versioninfo key重复: " + flag);
                    _reviewInfoMap[flag] = ver;
                }
            }
            if (PluginsDefine._isIos)
                PluginsDefine._reviewVer = _reviewInfoMap.ContainsKey(PluginsDefineExt._packageFlag) ? _reviewInfoMap[PluginsDefineExt._packageFlag] : _reviewInfoMap["default"];
            else PluginsDefine._reviewVer = _reviewInfoMap.ContainsKey(PluginsDefineExt._packageFlag) ? _reviewInfoMap[PluginsDefineExt._packageFlag] : _reviewInfoMap["android_default"];
            PluginsDefineExt._reviewVer = PluginsDefine._reviewVer;
            PluginsDefineExt._isReviewVer = PluginsDefineExt._reviewVer == PluginsDefine._instalVer;//如果_reviewVer == "",也视为false
            Debug.Log(string.Format("installVer: {0},reviewVersion: {1},isReviewVer: {2}", PluginsDefine._instalVer, PluginsDefineExt._reviewVer, PluginsDefineExt._isReviewVer));
            // versioninfo is requested only after the review flag is known, because Begin reads
            // both.
            Load(_urlRootBase + "versioninfo/versioninfo.txt", OnVersionInfoLoaded, PluginsUtil.Get01Timestamp().ToString(), 5);
        }
    }


    /// <summary>
    /// Compares the server list with local state to build the download queue and refreshes the tmp
    /// and ext records. It then either finishes or starts the first batch of downloads.
    /// </summary>
    void OnServerFilelistLoaded(WWW w3, string url, string errInfo)
    {
        if (null != errInfo)
        {
            APM.Send(APMCode.downloadFilelistFailed_1005, string.Format("{0}\n{1}", PluginsDefine._serverVer, errInfo));
            ShowRetryAlert(_urlRoot + (PluginsDefineExt._isFullPackage ? "fullfilelist" : "filelist"), OnServerFilelistLoaded);
        }
        else
        {
            Dictionary<string, FilelistItemInfo> tmpFileItemMap = null;
            // Files saved during an earlier unfinished pass are treated as local, so only files
            // that still differ are queued again.
            if (File.Exists(_tmpFilelistPath))
            {
                string tmpfilelistTxt = File.ReadAllText(_tmpFilelistPath);
                tmpFileItemMap = PluginsUtil.ParseFilelistMap(tmpfilelistTxt);
                foreach (var item2 in tmpFileItemMap)
                    _localFileInfoMap[item2.Key] = item2.Value;
            }

            _bsServerFilelist = w3.bytes;
            TextAsset fileinfoTxt = null;
            if (PluginsDefineExt._isFullPackage)
                fileinfoTxt = w3.assetBundle.LoadAsset("fullfilelist") as TextAsset;
            else fileinfoTxt = w3.assetBundle.LoadAsset("filelist") as TextAsset;

            _serverFileItemMap = PluginsUtil.ParseFilelistMap(fileinfoTxt.text);
            w3.assetBundle.Unload(true);

            // Vest entries replace base entries that have the same path.
            if (null != _serverVestfileInfoMap)
                foreach (var item in _serverVestfileInfoMap)
                    _serverFileItemMap[item.Key] = item.Value;

            _needLoadFileItemMap = new Dictionary<string, FilelistItemInfo>();
            _waitingLoadFileItemMap = new Dictionary<string, FilelistItemInfo>();
            foreach (var item in _serverFileItemMap)
            {
                string file = item.Key;
                FilelistItemInfo info = item.Value;
                // A file is queued when it is missing locally or its CRC differs. For example,
                // local a.ab crc 5 against server crc 6 queues a.ab and adds its size to
                // _needLoadBytes.
                if (false == _localFileInfoMap.ContainsKey(file) || _localFileInfoMap[file]._crc32 != info._crc32)//需下载
                {
                    _waitingLoadFileItemMap.Add(file, info);//队列
                    _needLoadFileItemMap.Add(file, info);//全部
                    if (file == "plugins.ab")
                        _needRestart = true;
                    _needLoadBytes += info._size;
                }
                else
                {
                    // Only tmp entries that still match the server are carried over, so the
                    // rewritten tmpfilelist drops stale ones.
                    if (null != tmpFileItemMap && tmpFileItemMap.ContainsKey(file) == true)
                        _sbTmpFilelist.AppendFormat("{0}\t{1}\t{2}\n", item.Value._path, item.Value._size, item.Value._crc32);//加上，为了下载失败后续覆盖使用
                }
            }
            // Saving now replaces the old record with the filtered one before any download adds to
            // it.
            if (null != tmpFileItemMap)
            {
                tmpFileItemMap = null;
                SaveTmpFilelist();
            }

            // Non-full packages also check previously downloaded ext files. Entries now in the
            // base list are left to it, entries matching the server full list are kept, changed
            // ones are queued, and ones gone from the full list are dropped from the record.
            if (false == PluginsDefineExt._isFullPackage)
            {
                if (File.Exists(_extFilelistPath))
                {
                    string extfilelistTxt = File.ReadAllText(_extFilelistPath);
                    Dictionary<string, FilelistItemInfo> extFileItemMap = PluginsUtil.ParseFilelistMap(extfilelistTxt);
                    foreach (var item3 in extFileItemMap)
                    {
                        string filePath = item3.Key;
                        FilelistItemInfo fileitem = item3.Value;
                        if (_serverFileItemMap.ContainsKey(filePath))
                        {
                            continue;
                        }
                        if (_serverFullfileInfoMap.ContainsKey(filePath))
                        {
                            if (_serverFullfileInfoMap[filePath]._crc32 == fileitem._crc32)
                            {
                                _sbExtFilelist.AppendFormat("{0}\t{1}\t{2}\n", filePath, fileitem._size, fileitem._crc32);//加上，为了下载失败后续覆盖使用
                            }
                            else//需下载
                            {
                                FilelistItemInfo info = _serverFullfileInfoMap[filePath];
                                _waitingLoadFileItemMap.Add(filePath, info);//队列
                                _needLoadFileItemMap.Add(filePath, info);//全部
                                _needLoadBytes += info._size;
                            }
                        }
                        else//最新整包内不存在
                        {
                            continue;
                        }
                    }
                    extFileItemMap = null;
                }
                // This is saved even when no ext record existed; an empty builder deletes any
                // existing file.
                SaveExtFilelist();
            }

            Debug.Log("_needLoadCount: " + _needLoadFileItemMap.Count);
            Debug.Log("_needLoadBytes: " + _needLoadBytes);
            // With nothing to fetch, the update finishes through the progress bar, as in the
            // no-update case.
            if (0 == _needLoadFileItemMap.Count)
            {
                WndHotUpdate.Instance.SetTxt("正在努力載入資源，此過程不會消耗流量");
                WndHotUpdate.Instance.SetProgress(1f, OnUpdateFinished);
            }
            else
            {
                // Sizes are shown in whole KB, truncated; for example, 1,500,000 bytes shows as
                // 1464KB.
                WndHotUpdate.Instance.SetTxt(string.Format("正在更新(0KB/{0}KB)", _needLoadBytes / 1024));
                // Keys are collected and removed after the loop because a Dictionary cannot change
                // while it is being enumerated.
                List<string> removeList = new List<string>();
                int n = 0;
                foreach (var item in _waitingLoadFileItemMap)
                {
                    string filePath = item.Key;
                    FilelistItemInfo fileInfo = item.Value;
                    removeList.Add(filePath);//记录由Load前移除，队列操作
                    // The CRC serves both as the cache-busting version query and as the value
                    // LoadCo verifies, with 3 tries spaced 0.5 s apart.
                    Load(_urlRoot + filePath, OnFileLoaded, fileInfo._crc32.ToString(), 3, 0.5f, fileInfo._crc32);
                    n++;
                    // Starts stop at _loadThreadCount; the rest stay queued for OnFileLoaded.
                    if (n == _loadThreadCount)
                    {
                        break;
                    }
                }
                for (int i = 0; i < removeList.Count; i++)
                    _waitingLoadFileItemMap.Remove(removeList[i]);
            }
        }
    }

    /// <summary>
    /// Handles one finished download by recording a failure, or by saving the file and logging it
    /// to the tmp or ext record. It then finishes once every queued file is accounted for, or
    /// starts the next queued file so the number in flight stays constant until the queue empties.
    /// </summary>
    void OnFileLoaded(WWW w3, string url, string errInfo)
    {
        // The path is the URL with _urlRoot removed, matching the filelist keys.
        string file = url.Remove(0, _urlRoot.Length);
        if (null != errInfo)
        {
            // Files in the server base list count as base; anything else was queued from the ext
            // record.
            if (_serverFileItemMap.ContainsKey(file))
            {
                _baseLoadFailedMap[file] = _needLoadFileItemMap[file];
                APM.Send(APMCode.downloadFileFailed_1006, errInfo);
            }
            else
            {
                _extLoadFailedMap[file] = _needLoadFileItemMap[file];
                APM.Send(APMCode.downloadFileFailed_1006, errInfo);
            }
        }
        else
        {
            var bs = w3.bytes;
            _loadedBytes += bs.Length;
            //存盘
            FilelistItemInfo fileInfo = _needLoadFileItemMap[file];
            var savePath = PluginsDefine._persistentRoot + file;
            // A failed save is treated like a failed download, so the file stays out of the
            // records and is fetched again on the next run.
            Exception ex = PluginsUtil.WriteAllBytes(savePath, bs);
            if (null != ex)
            {
                Debug.LogError(ex);
                APM.Send(APMCode.saveFileFailed_1007, ex.Message);
                if (_serverFileItemMap.ContainsKey(file))
                    _baseLoadFailedMap[file] = _needLoadFileItemMap[file];
                else _extLoadFailedMap[file] = _needLoadFileItemMap[file];
            }
            else
            {
                if (_serverFileItemMap.ContainsKey(file))
                {
                    _baseLoadedCount++;
                    _sbTmpFilelist.AppendFormat("{0}\t{1}\t{2}\n", fileInfo._path, fileInfo._size, fileInfo._crc32);
                    // Flushing every megabyte keeps the record close to the disk state if the app
                    // closes mid-update; for example, three 400 KB files reach 1,228,800 bytes and
                    // trigger a flush.
                    _tmpFileSaveBytes += bs.Length;
                    if (_tmpFileSaveBytes > 1024 * 1024)//写入数据大于1MB，保存到tmpfilelist.txt
                    {
                        SaveTmpFilelist();
                        _tmpFileSaveBytes = 0;
                    }
                }
                else
                {
                    _extLoadedCount++;

                    _sbExtFilelist.AppendFormat("{0}\t{1}\t{2}\n", fileInfo._path, fileInfo._size, fileInfo._crc32);
                    _extFileSaveBytes += bs.Length;
                    if (_extFileSaveBytes > 1024 * 1024)//写入数据大于1MB，保存到extfilelist.txt
                    {
                        SaveExtFilelist();
                        _extFileSaveBytes = 0;
                    }
                }
                _loadedCount++;
            }
        }

        //需考虑ex情况，下载成功了，但是存盘失败的情况
        if ((_loadedCount + _baseLoadFailedMap.Count + _extLoadFailedMap.Count) == _needLoadFileItemMap.Count)//全部下载完毕
        {
            // Writes out whatever was logged since the last flush.
            if (0 != _tmpFileSaveBytes)
                SaveTmpFilelist();
            if (0 != _extFileSaveBytes)
                SaveExtFilelist();
            WndHotUpdate.Instance.SetTxt("正在努力載入資源，此過程不會消耗流量");
            WndHotUpdate.Instance.SetProgress(1f, OnUpdateFinished);
        }
        else
        {
            // Starts one queued file to replace the one that just finished. Once the queue is
            // empty, the remaining downloads finish without new ones starting.
            var k = _waitingLoadFileItemMap.GetEnumerator();
            if (k.MoveNext())
            {
                file = k.Current.Key;
                Load(_urlRoot + file, OnFileLoaded, _waitingLoadFileItemMap[file]._crc32.ToString(), 3, 0.5f, _waitingLoadFileItemMap[file]._crc32);
                _waitingLoadFileItemMap.Remove(file);
            }

            WndHotUpdate.Instance.SetTxt(string.Format("正在更新({0}KB/{1}KB)", _loadedBytes / 1024, _needLoadBytes / 1024));
            WndHotUpdate.Instance.SetProgress((float)_loadedBytes / _needLoadBytes, null);
        }
    }

    /// <summary>
    /// Writes the buffer without its trailing newline, or deletes the record when the buffer is
    /// empty. The whole file is rewritten each time, so the builder must hold every entry that
    /// should stay.
    /// </summary>
    void SaveTmpFilelist()
    {
        if (0 == _sbTmpFilelist.Length)
        {
            if (File.Exists(_tmpFilelistPath))
                File.Delete(_tmpFilelistPath);
        }
        else PluginsUtil.WriteAllText(_tmpFilelistPath, _sbTmpFilelist.ToString(0, _sbTmpFilelist.Length - 1));
    }
    /// <summary>
    /// Same rule for the ext record.
    /// </summary>
    void SaveExtFilelist()
    {
        if (0 == _sbExtFilelist.Length)
        {
            if (File.Exists(_extFilelistPath))
                File.Delete(_extFilelistPath);
        }
        else
            PluginsUtil.WriteAllText(_extFilelistPath, _sbExtFilelist.ToString(0, _sbExtFilelist.Length - 1));
    }

    /// <summary>
    /// Reached through the progress bar callback for the no-update and hot-update paths; the forced
    /// reinstall path never gets here.
    /// </summary>
    void OnUpdateFinished()
    {
        if (_updateType == UpdateType.hotUpdate)
        {
            // Only when every base file succeeded are the server versions adopted and the new
            // filelists and version.txt written. Otherwise the old records stay, so the next
            // launch compares again and retries.
            if (0 == _baseLoadFailedMap.Count)//全部成功
            {
                PluginsDefine._ver = PluginsDefine._serverVer;
                PluginsDefine._leastVer = PluginsDefine._serverLeastVer;
                APM.Inst.game_version = PluginsDefine._ver;

                Exception ex = null;
                if (null != _bsServerFilelist)
                {
                    if (null != _bsServerFullfilelist)
                    {
                        ex = PluginsUtil.WriteAllBytes(PluginsDefine._persistentRoot + "fullfilelist", _bsServerFullfilelist);
                        if (null != ex)
                        {
                            APM.Send(APMCode.saveFilelistFailed_1008, ex.Message);
                            Debug.LogError(ex);
                        }
                    }
                    if (null != _bsServerVestFilelist)
                    {
                        ex = PluginsUtil.WriteAllBytes(PluginsDefine._persistentRoot + "vestfilelist", _bsServerVestFilelist);
                        if (null != ex)
                        {
                            APM.Send(APMCode.saveFilelistFailed_1008, ex.Message);
                            Debug.LogError(ex);
                        }
                    }

                    // Full packages store their list as fullfilelist, the name
                    // OnServerVersionLoaded reads back for them.
                    if (false == PluginsDefineExt._isFullPackage)
                        ex = PluginsUtil.WriteAllBytes(PluginsDefine._persistentRoot + "filelist", _bsServerFilelist);
                    else ex = PluginsUtil.WriteAllBytes(PluginsDefine._persistentRoot + "fullfilelist", _bsServerFilelist);
                    if (null != ex)
                    {
                        APM.Send(APMCode.saveFilelistFailed_1008, ex.Message);
                        Debug.LogError(ex);
                    }
                }

                ex = PluginsUtil.WriteAllText(PluginsDefine._persistentRoot + "version.txt", string.Format("{0}\n{1}", PluginsDefine._serverVer, PluginsDefine._serverLeastVer));
                if (null != ex)
                {
                    APM.Send(APMCode.saveVersionFailed_1009, ex.Message);
                    Debug.LogError(ex);
                }
                // The tmp record is no longer needed once the persisted filelist covers those
                // files.
                ex = PluginsUtil.DeleteFile(_tmpFilelistPath);
                if (null != ex)
                    Debug.LogError(ex);
            }
            else
            {
                // The count of failed base files is published for later code; ext failures are not
                // counted here.
                PluginsDefine._loadFailedCount = _baseLoadFailedMap.Count;
            }
        }


        int total = null == _needLoadFileItemMap ? 0 : _needLoadFileItemMap.Count;
        Debug.Log(string.Format("总下载: {0}.成功: {1}.热更成功: {2}.分包成功: {3}.热更失败: {4}.分包失败: {5}", total, _loadedCount, _baseLoadedCount, _extLoadedCount, _baseLoadFailedMap.Count, _extLoadFailedMap.Count));
        // The game restarts only if plugins.ab was queued and did not fail; in that case it quits
        // after the alert instead of calling the finish callback.
        if (_needRestart && !_baseLoadFailedMap.ContainsKey("plugins.ab"))
        {
            Debug.Log("检测到更新文件包，重启游戏");
            WndHotUpdate.Instance.ShowSingleAlert("三界被妖魔入侵异常了\n<color=#ff0000>需重启游戏</color>击溃妖魔封锁", () =>
            {
                Application.Quit();
            }
            );
        }
        else _onFinishedCallback();
    }

    //版本或列表下载失败，提示后重新下载
    void ShowRetryAlert(string url, Action<WWW, string, string> callback)
    {
        WndHotUpdate.Instance.ShowSingleAlert("網絡異常，請檢查網絡後重試", () =>
        {
            // The retry uses a fresh timestamp and 5 tries, like the first attempt.
            Load(url, callback, PluginsUtil.Get01Timestamp().ToString(), 5);
        });
    }

    /// <summary>
    /// Runs callback with obj after delayTime seconds through a coroutine on Driver.
    /// </summary>
    void DelayCall(float delayTime, Action<object> callback, object obj = null)
    {
        Driver.Instance.StartCoroutine(DelayCallCo(delayTime, callback, obj));
    }

    IEnumerator DelayCallCo(float delayTime, Action<object> callback, object obj)
    {
        yield return new WaitForSeconds(delayTime);
        if (null != callback)
            callback(obj);
    }

    /// <summary>
    /// Starts LoadCo on Driver, since this class is not a MonoBehaviour. The callback receives the
    /// WWW, the URL last tried and an error string or null.
    /// </summary>
    void Load(string url, Action<WWW, string, string> callback, string ver = null, int tryTimes = 1, float tryTimeDelay = 0.5f, long checkCrc32 = 0)
    {
        Driver.Instance.StartCoroutine(LoadCo(url, callback, ver, tryTimes, tryTimeDelay, checkCrc32));
    }

    /// <summary>
    /// Each call makes one attempt and, on an error or CRC mismatch, starts a new Load with one try
    /// fewer, so tryTimes counts total attempts. With 5, the first four attempts use the primary
    /// host and the fifth uses the backup host. A checkCrc32 of 0 skips the check.
    /// </summary>
    IEnumerator LoadCo(string url, Action<WWW, string, string> callback, string ver = null, int tryTimes = 1, float tryTimeDelay = 0.5f, long checkCrc32 = 0)
    {
        tryTimes--;
        string url2 = url;
        // Retries pass a timestamp as ver, so only the first attempt at a file uses its CRC as the
        // query value.
        if (null != ver)
            url2 = string.Format("{0}?v={1}", url, ver);
        WWW w3 = new WWW(url2);
        yield return w3;
        if (null != w3.error)
        {
            string errInfo = string.Format("{0},err: {1}", url2, w3.error);
            Debug.LogError(errInfo);
            if (tryTimes > 0)
            {
                w3.Dispose();
                yield return new WaitForSeconds(tryTimeDelay);

                //最后一次尝试使用备用域名
                if ((tryTimes == 1) && url.StartsWith(_urlRootBase))
                {
                    var bakUrlRootBase = PluginsDefineExt.GetBakUrlRootBase(_urlRootBase);
                    // Only the host prefix is swapped; the relative path stays, and the callback
                    // later receives this new URL.
                    url = url.Remove(0, _urlRootBase.Length).Insert(0, bakUrlRootBase);
                }
                Load(url, callback, PluginsUtil.Get01Timestamp().ToString(), tryTimes, tryTimeDelay, checkCrc32);
            }
            else
            {
                // The WWW is disposed right after the callback returns, so callbacks must read its
                // data before returning.
                if (null != callback)
                    callback(w3, url, errInfo);
                w3.Dispose();
            }
        }
        else
        {
            if (0 != checkCrc32)
            {
                long crc32 = CRC.Crc32.GetCrc32(w3.bytes);
                if (crc32 != checkCrc32)
                {
                    string errInfo = string.Format("文件:{0} crc32不一致!checkCrc32: {1},crc32: {2}", url2, checkCrc32, crc32);
                    Debug.LogError(errInfo);
                    if (tryTimes > 0)
                    {
                        w3.Dispose();
                        yield return new WaitForSeconds(tryTimeDelay);
                        //最后一次尝试使用备用域名
                        if (tryTimes == 1 && url.StartsWith(_urlRootBase))
                        {
                            var bakUrlRootBase = PluginsDefineExt.GetBakUrlRootBase(_urlRootBase);
                            url = url.Remove(0, _urlRootBase.Length).Insert(0, bakUrlRootBase);
                        }
                        Load(url, callback, PluginsUtil.Get01Timestamp().ToString(), tryTimes, tryTimeDelay, checkCrc32);
                    }
                    else
                    {
                        if (null != callback)
                            callback(w3, url, errInfo);
                        w3.Dispose();
                    }
                    // Stops here so a mismatched file never reaches the success callback.
                    yield break;
                }
            }
            if (null != callback)
                callback(w3, url, null);
            w3.Dispose();
        }
    }

    /// <summary>
    /// Closes the update window and drops the large maps and buffers. Callbacks still pending after
    /// this would find them null, so call it only after the update has finished.
    /// </summary>
    public void Dispose()
    {
        if (null != WndHotUpdate.Instance)
            WndHotUpdate.Instance.Dispose();

        _sbExtFilelist = null;
        _sbTmpFilelist = null;
        //versioninfo
        _verInfoMap = null;
        _baseLoadFailedMap = null;
        _extLoadFailedMap = null;
        _fullPackageMap = null;
        _localFileInfoMap = null;
        //filelist
        _serverFileItemMap = null;
        _serverVestfileInfoMap = null;
        _serverFullfileInfoMap = null;
        _needLoadFileItemMap = null;
        _waitingLoadFileItemMap = null;
    }
}
