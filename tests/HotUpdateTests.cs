/*
 * End-to-end tests of the hot update: each prepares CDN and persistent files through a Session,
 * calls Play with options and standard input, and asserts on the returned output and on the files
 * it reads back.
 */
using System;
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void The_sample_cdn_updates_once_and_then_goes_straight_on()
    {
        using (Session s = new Session())
        {
            string sample = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Cdn/www"));
            string output = s.Play("gameId=GAME_ID_PLACEHOLDER platformId=382 channel=2", "", sample);
            Assert.Contains("GUI: 版本檢測", output);
            Assert.Contains("热更结束, version: 0.1.16.0", output);
            Assert.Equal("max_level=60", s.Read("persistent/config.txt"));
            Assert.Equal("0.1.16.0\n0.1.15.0", s.Read("persistent/version.txt"));

            output = s.Play("gameId=GAME_ID_PLACEHOLDER platformId=382 channel=2", "", sample);
            Assert.DoesNotContain("_needLoadCount", output);
            Assert.Contains("热更结束, version: 0.1.16.0", output);
        }
    }
}

public class PackageIdentityTests
{
    /// <summary>
    /// With no channel option the flag ends in _382_1 and the run resets isFullPackage to True;
    /// with channel=2 the flag ends in _382_2 and no such reset is logged.
    /// </summary>
    [Theory]
    [InlineData("", "GAME_ID_PLACEHOLDER_382_1", true)]
    [InlineData("channel=2", "GAME_ID_PLACEHOLDER_382_2", false)]
    public void The_flag_is_game_platform_and_channel_and_listed_flags_are_full_packages(string channel, string flag, bool full)
    {
        using (Session s = new Session())
        {
            s.Server("0.1.15.0", "0.1.15.0");
            string output = s.Play("gameId=GAME_ID_PLACEHOLDER platformId=382 " + channel);
            Assert.Contains("packageFlag: " + flag + "\n", output);
            // Equal with false makes the absence of the 重置isFullPackage line the check for the
            // channel=2 case.
            Assert.Equal(full, output.Contains("重置isFullPackage: True"));
        }
    }
}

public class VersionCheckTests
{
    [Fact]
    public void The_flag_version_and_the_persistent_local_version_decide()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "a.txt", "A");
            s.Write(Session.Cdn + "versioninfo/versioninfo.txt", "default 0.1.15.0\nG_7_1 0.1.16.0\n");
            s.Write("persistent/version.txt", "0.1.16.0\n0.1.15.0");
            string output = s.Play();
            Assert.Contains("_urlRoot: https://cdnres-hk.example/android_0.1.16.0/", output);
            Assert.Contains("local version: 0.1.16.0", output);
            Assert.DoesNotContain("_needLoadCount", output);
        }
    }

    [Fact]
    public void A_version_under_review_skips_the_update_on_ios_and_reads_its_review_version_on_android()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "a.txt", "A");
            s.Write(Session.Cdn + "reviewinfo/reviewinfo.txt", "default,android_default 0.1.15.0\n");
            s.Write(Session.Cdn + "ios_0.1.16.0/version.txt", "0.1.16.0\n0.1.15.0");
            string output = s.Play("platform=ios");
            Assert.Contains("isReviewVer: True", output);
            Assert.Contains("热更结束, version: 0.1.15.0", output);

            s.Write(Session.Cdn + "versioninfo/versioninfo.txt", "default 0.1.16.0\nG_7_1_review 0.1.15.0");
            s.Write(Session.Cdn + "android_0.1.15.0/version.txt", "0.1.15.0\n0.1.15.0");
            output = s.Play();
            Assert.Contains("_urlRoot: https://cdnres-hk.example/android_0.1.15.0/", output);
            Assert.Contains("热更结束, version: 0.1.15.0", output);
            Assert.Null(s.Read("persistent/a.txt"));
        }
    }

    [Fact]
    public void An_android_install_older_than_0_1_15_0_gets_one_hot_update_fix()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.15.0", "0.1.15.0", "a.txt", "A");
            string output = s.Play("version=0.1.14.0");
            Assert.Contains("写入0.1.15.0热更修复版本记录", output);
            Assert.Equal("A", s.Read("persistent/a.txt"));

            output = s.Play("version=0.1.14.0");
            Assert.DoesNotContain("_needLoadCount", output);
        }
    }
}

public class NoUpdateTests
{
    [Fact]
    public void The_loading_text_and_full_progress_show_and_the_game_goes_on()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.15.0", "0.1.15.0", "a.txt", "A");
            string output = s.Play();
            // The loading label and 100% must be adjacent GUI lines, so both are drawn in one
            // frame; persistent stays empty since nothing was saved.
            Assert.Contains("GUI: 正在努力載入資源，此過程不會消耗流量\nGUI: 100%\n", output);
            Assert.Contains("热更结束, version: 0.1.15.0", output);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(s.Root, "persistent")));
        }
    }
}

public class HotUpdateTests
{
    [Fact]
    public void Changed_files_are_downloaded_and_the_lists_and_version_saved()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "same.txt", "S", "dir/new.txt", "N");
            // same.txt is removed from the CDN but already listed in the persistent filelist with
            // the same content, so the run only passes without APM if unchanged files are skipped.
            s.Delete(Session.Cdn + "android_0.1.16.0/same.txt");
            s.Write("persistent/filelist", Session.Bundle("filelist", Session.Line("same.txt", "S")));
            string output = s.Play();
            Assert.DoesNotContain("APM", output);
            Assert.Equal("N", s.Read("persistent/dir/new.txt"));
            Assert.Equal(s.Read(Session.Cdn + "android_0.1.16.0/filelist"), s.Read("persistent/filelist"));
            Assert.Equal(s.Read(Session.Cdn + "android_0.1.16.0/fullfilelist"), s.Read("persistent/fullfilelist"));
            Assert.Equal("0.1.16.0\n0.1.15.0", s.Read("persistent/version.txt"));
            // After success filelist and fullfilelist match the CDN copies, version.txt holds the
            // new pair, and tmpfilelist.txt is gone.
            Assert.Null(s.Read("persistent/tmpfilelist.txt"));
        }
    }

    [Fact]
    public void A_vest_package_also_downloads_the_vest_files()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.14.0", "a.txt", "A");
            s.Write(Session.Cdn + "android_0.1.16.0/vest.txt", "V");
            s.Write(Session.Cdn + "android_0.1.16.0/vestfilelist", Session.Bundle("vestfilelist", Session.Line("vest.txt", "V")));
            // The served vestfilelist names vest.txt, so this package must download it as well as
            // a.txt and keep the vestfilelist exactly as served.
            s.Play(s.Package("0.1.14.0", "", ""));
            Assert.Equal("V", s.Read("persistent/vest.txt"));
            Assert.Equal("A", s.Read("persistent/a.txt"));
            Assert.Equal(s.Read(Session.Cdn + "android_0.1.16.0/vestfilelist"), s.Read("persistent/vestfilelist"));
        }
    }

    [Fact]
    public void A_full_package_updates_by_the_full_list()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "base.txt", "B");
            s.Write(Session.Cdn + "android_0.1.16.0/full.txt", "F");
            s.Write(Session.Cdn + "android_0.1.16.0/fullfilelist", Session.Bundle("fullfilelist", Session.Line("full.txt", "F")));
            // gameId and platformId without a channel make a full package, so only fullfilelist
            // entries are fetched: full.txt arrives, while base.txt and filelist do not.
            s.Play("gameId=GAME_ID_PLACEHOLDER platformId=382");
            Assert.Equal("F", s.Read("persistent/full.txt"));
            Assert.Null(s.Read("persistent/base.txt"));
            Assert.Null(s.Read("persistent/filelist"));
            Assert.Equal(s.Read(Session.Cdn + "android_0.1.16.0/fullfilelist"), s.Read("persistent/fullfilelist"));
        }
    }
}

public class ResumeAndExtraFilesTests
{
    [Fact]
    public void An_unfinished_update_keeps_what_it_already_has()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "a.txt", "A", "b.txt", "B");
            s.Delete(Session.Cdn + "android_0.1.16.0/a.txt");
            // a.txt is gone from the CDN but recorded in tmpfilelist.txt, so it must count as
            // already fetched; only b.txt is downloaded, no APM is logged, and the finished update
            // deletes tmpfilelist.txt.
            s.Write("persistent/tmpfilelist.txt", Session.Line("a.txt", "A"));
            string output = s.Play();
            Assert.DoesNotContain("APM", output);
            Assert.Equal("B", s.Read("persistent/b.txt"));
            Assert.Equal("0.1.16.0\n0.1.15.0", s.Read("persistent/version.txt"));
            Assert.Null(s.Read("persistent/tmpfilelist.txt"));
        }
    }

    [Fact]
    public void Extra_files_changed_in_the_full_list_are_downloaded_again()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "base.txt", "B");
            s.Write(Session.Cdn + "android_0.1.16.0/ext.txt", "new");
            s.Write(Session.Cdn + "android_0.1.16.0/fullfilelist", Session.Bundle("fullfilelist", Session.Line("base.txt", "B") + "\n" + Session.Line("ext.txt", "new")));
            s.Write("persistent/filelistext", Session.Line("ext.txt", "old"));
            // filelistext lists ext.txt with old content while fullfilelist has new, so ext.txt is
            // fetched again (分包成功: 1) and filelistext is rewritten to the new line.
            string output = s.Play(s.Package("0.1.15.0", "", Session.Line("ext.txt", "old")));
            Assert.Contains("分包成功: 1", output);
            Assert.Equal("new", s.Read("persistent/ext.txt"));
            Assert.Equal(Session.Line("ext.txt", "new"), s.Read("persistent/filelistext"));
        }
    }
}

public class FailureTests
{
    [Fact]
    public void A_file_wrong_on_the_main_cdn_is_fetched_from_the_backup_at_the_last_try()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "f.txt", "good");
            // The main host serves bytes whose crc differs from the list (crc32不一致 is logged)
            // while the backup host has the right ones; the file must end good with no APM, so a
            // later try reaches the backup.
            s.Write(Session.Cdn + "android_0.1.16.0/f.txt", "bad!");
            s.Write("cdn/cdnbak-hk.example/android_0.1.16.0/f.txt", "good");
            string output = s.Play();
            Assert.Contains("crc32不一致", output);
            Assert.DoesNotContain("APM", output);
            Assert.Equal("good", s.Read("persistent/f.txt"));
        }
    }

    [Fact]
    public void A_file_missing_everywhere_is_reported_and_keeps_the_old_version()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "f.txt", "F", "g.txt", "G");
            s.Delete(Session.Cdn + "android_0.1.16.0/f.txt");
            string output = s.Play();
            Assert.Contains("APM 1006", output);
            Assert.Contains("热更失败: 1", output);
            Assert.Contains("热更结束, version: 0.1.15.0", output);
            Assert.Null(s.Read("persistent/version.txt"));
            Assert.Equal(Session.Line("g.txt", "G"), s.Read("persistent/tmpfilelist.txt"));
        }
    }

    [Fact]
    public void A_version_file_that_cannot_be_had_is_reported_retried_on_the_button_and_nothing_saved()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "f.txt", "F");
            s.Delete(Session.Cdn + "android_0.1.16.0/version.txt");
            // One input line presses the retry button once, so the version fetch fails twice (two
            // APM 1003); input then ends, which lets the frame loop stop while the button still
            // shows, with persistent empty.
            string output = s.Play("", "\n");
            Assert.Contains("GUI: 網絡異常，請檢查網絡後重試", output);
            Assert.Equal(2, output.Split("APM 1003").Length - 1);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(s.Root, "persistent")));
        }
    }
}

public class RestartTests
{
    [Fact]
    public void An_updated_plugins_ab_asks_for_a_restart_and_the_button_quits()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.16.0", "0.1.15.0", "plugins.ab", "P");
            // A changed plugins.ab makes the update ask for a restart (需重启游戏); the one input line
            // presses 確定, which quits, so the completion log never appears.
            string output = s.Play("", "\n");
            Assert.Contains("需重启游戏", output);
            Assert.Contains("GUI: [確定]", output);
            Assert.Contains("Application.Quit", output);
            Assert.DoesNotContain("热更结束", output);
        }
    }
}

public class ForceUpdateTests
{
    [Fact]
    public void Ios_opens_the_store_url_of_its_flag_and_android_waits_for_a_new_package()
    {
        using (Session s = new Session())
        {
            s.Server("0.1.20.0", "0.1.20.0");
            s.Write(Session.Cdn + "ios_0.1.20.0/version.txt", "0.1.20.0\n0.1.20.0");
            s.Write(Session.Cdn + "forceurlinfo/forceurlinfo.txt", "default http://store.example/app\nG_7_1 http://store.example/g\n");
            // On ios the one input line presses 前往更新, which must open the G_7_1 url from
            // forceurlinfo and not the default one.
            string output = s.Play("platform=ios", "\n");
            Assert.Contains("GUI: [前往更新]", output);
            Assert.Contains("Application.OpenURL: http://store.example/g", output);

            // The android run with no input shows 等待安裝新包 and opens no url.
            output = s.Play();
            Assert.Contains("GUI: 等待安裝新包", output);
            Assert.DoesNotContain("OpenURL", output);
        }
    }
}
