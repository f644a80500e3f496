/*
 * Static helpers for the update: tab-separated file lists are parsed into items or a path-keyed
 * map, dotted versions are compared numerically, and file writes and deletes hand back the
 * exception instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class PluginsUtil
{
    //每行: 路径\t大小\tcrc32
    public static List<FilelistItemInfo> ParseFilelist(string txt)
    {
        List<FilelistItemInfo> list = new List<FilelistItemInfo>();
        // Carriage returns are dropped so CRLF lists parse like LF ones; empty lines, such as the
        // one after a trailing newline, are skipped.
        string[] lines = txt.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (0 == lines[i].Length)
                continue;
            // A non-empty line with fewer than three fields, or with a non-numeric size or crc,
            // throws instead of being skipped.
            string[] itemArray = lines[i].Split('\t');
            FilelistItemInfo item = new FilelistItemInfo();
            item._path = itemArray[0];
            item._size = int.Parse(itemArray[1]);
            item._crc32 = long.Parse(itemArray[2]);
            list.Add(item);
        }
        return list;
    }

    public static Dictionary<string, FilelistItemInfo> ParseFilelistMap(string txt, Dictionary<string, FilelistItemInfo> map = null)
    {
        if (null == map)
            map = new Dictionary<string, FilelistItemInfo>();
        List<FilelistItemInfo> list = ParseFilelist(txt);
        // Later entries win: a path that repeats in txt, or is already in the given map, ends up
        // with the last parsed item, so passing a map merges a list over it.
        for (int i = 0; i < list.Count; i++)
            map[list[i]._path] = list[i];
        return map;
    }

    public static long Get01Timestamp()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    //返回 -1: a < b, 0: a == b, 1: a > b
    public static int CompareVer(string a, string b)
    {
        string[] aArray = a.Split('.');
        string[] bArray = b.Split('.');
        for (int i = 0; i < Math.Max(aArray.Length, bArray.Length); i++)
        {
            int aNum = i < aArray.Length ? int.Parse(aArray[i]) : 0;
            int bNum = i < bArray.Length ? int.Parse(bArray[i]) : 0;
            if (aNum != bNum)
                return aNum < bNum ? -1 : 1;
        }
        return 0;
    }

    public static Exception WriteAllBytes(string path, byte[] bytes)
    {
        try
        {
            // Parent folders are created first; a bare file name gives an empty folder name,
            // CreateDirectory throws, and that exception is returned.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    public static Exception WriteAllText(string path, string txt)
    {
        return WriteAllBytes(path, Encoding.UTF8.GetBytes(txt));
    }

    public static Exception DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }
}
