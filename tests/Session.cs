/*
 * A test fixture that builds the CDN's files and a package's data in a fresh temporary folder,
 * then runs a CDN process and the example under dotnet and collects what the example prints.
 * Server and Package write the inputs to disk, and Play starts the processes over whatever is
 * there by then, so it has to come after them. Write, Read and Delete resolve their paths against
 * Root, and Dispose removes the whole tree. File lists are zip archives holding one text entry of
 * tab-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Plays the game from the example (Unity's player) against the CDN stand-in, with the CDN's files, the
// package's data and the persistent folder in a folder made for each test.
public sealed class Session : IDisposable
{
    /// <summary>
    /// This is relative to Root, and Play serves Root/cdn unless cdnRoot is given, so the
    /// host-named folder sits inside the served tree.
    /// </summary>
    public const string Cdn = "cdn/cdnres-hk.example/";
    public readonly string Root = Directory.CreateTempSubdirectory("hotupdate").FullName;
    public string Output;

    public void Write(string path, byte[] bytes)
    {
        path = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    public void Write(string path, string text)
    {
        Write(path, Encoding.UTF8.GetBytes(text));
    }

    public string Read(string path)
    {
        path = Path.Combine(Root, path);
        // Returns null instead of throwing when the file is absent, so a test can check that
        // nothing was written.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Delete(string path)
    {
        File.Delete(Path.Combine(Root, path));
    }

    public static byte[] Bundle(string name, string text)
    {
        MemoryStream stream = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written into the
        // stream; the single entry is named NAME.txt.
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name + ".txt").Open()))
            writer.Write(text);
        return stream.ToArray();
    }

    // A file list line: path, size and crc32 of the content
    public static string Line(string path, string content)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        // The size is counted in UTF-8 bytes, not characters: for example, content "é" gives size
        // 2.
        return string.Format("{0}\t{1}\t{2}", path, bytes.Length, Crc32.HashToUInt32(bytes));
    }

    // Review and version info that point every package at VER, and android_VER's version.txt, lists and
    // files (path, content, path, content...).
    public void Server(string ver, string leastVer, params string[] files)
    {
        Write(Cdn + "reviewinfo/reviewinfo.txt", "default,android_default 0.0.0.0");
        Write(Cdn + "versioninfo/versioninfo.txt", "default " + ver);
        string dir = Cdn + "android_" + ver + "/";
        Write(dir + "version.txt", ver + "\n" + leastVer);
        List<string> lines = new List<string>();
        // FILES must come in pairs, since an odd count makes files[i + 1] throw on the last step.
        for (int i = 0; i < files.Length; i += 2)
        {
            Write(dir + files[i], files[i + 1]);
            lines.Add(Line(files[i], files[i + 1]));
        }
        // Both lists get identical content.
        Write(dir + "filelist", Bundle("filelist", string.Join("\n", lines)));
        Write(dir + "fullfilelist", Bundle("fullfilelist", string.Join("\n", lines)));
    }

    // A package of its own: its resource version and streaming file lists; returns the example's argument.
    public string Package(string version, string filelist, string fullfilelist)
    {
        Write("data/Resources/version.txt", version);
        Write("data/StreamingAssets/filelist", Bundle("filelist", filelist));
        Write("data/StreamingAssets/fullfilelist", Bundle("fullfilelist", fullfilelist));
        return "data=" + Path.Combine(Root, "data");
    }

    // Runs the example with ARGS over the defaults, each line of INPUT pressing a button; returns its output.
    public string Play(string args = "", string input = "", string cdnRoot = null)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        string defaults = "platform=android version=0.1.15.0 gameId=G platformId=7 persistent=" + Path.Combine(Root, "persistent");
        // The key is the text before the first '=', and later options overwrite earlier ones, so
        // ARGS replace defaults with the same key; values cannot contain spaces.
        foreach (string option in (defaults + " " + args).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            options[option.Split('=')[0]] = option;

        // Binding to port 0 makes the system choose a free loopback port, which is then released
        // for the CDN process to use.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string certificate = Path.Combine(Root, "cdn.pem");
        using (Process cdn = Start(new[] { "Cdn.dll", cdnRoot ?? Path.Combine(Root, "cdn"), port.ToString(), certificate }, null, null))
        {
            // Waits for the CDN's first output line before starting the game, so the server is
            // listening.
            cdn.StandardOutput.ReadLine();
            List<string> example = new List<string>(options.Values);
            example.Insert(0, "example.dll");
            using (Process game = Start(example, "http://127.0.0.1:" + port, certificate))
            {
                game.StandardInput.Write(input);
                game.StandardInput.Close();
                // Reading stderr asynchronously while stdout is read to its end keeps either pipe
                // from filling and stalling the child; Output is stdout followed by stderr.
                System.Threading.Tasks.Task<string> error = game.StandardError.ReadToEndAsync();
                Output = game.StandardOutput.ReadToEnd() + error.Result;
                // Fails the test if the example is still running after 60 seconds.
                Assert.True(game.WaitForExit(60000));
            }
            // Kills the CDN and any child processes it started.
            cdn.Kill(true);
        }
        return Output;
    }

    private static Process Start(IEnumerable<string> args, string proxy, string certificate)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", args);
        info.WorkingDirectory = AppContext.BaseDirectory;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        // Dropping no_proxy makes the proxy apply to every host; the game then reaches the CDN
        // through https_proxy and accepts its certificate through SSL_CERT_FILE.
        info.Environment.Remove("no_proxy");
        info.Environment.Remove("NO_PROXY");
        if (null != proxy)
        {
            info.Environment["https_proxy"] = proxy;
            info.Environment["SSL_CERT_FILE"] = certificate;
        }
        return Process.Start(info);
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}
