// Stand-in for Unity's asset bundles and resources: a bundle is a zip archive whose entries are its
// assets, named by the entry's file name without extension; every asset is a TextAsset.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Every bundle asset is a zip entry read as text.
    /// </summary>
    public class TextAsset : Object
    {
        public string text { get; private set; }

        public TextAsset(string text)
        {
            this.text = text;
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, TextAsset> _assets = new Dictionary<string, TextAsset>();

        internal AssetBundle(byte[] bytes)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (StreamReader reader = new StreamReader(entry.Open()))
                        _assets[Path.GetFileNameWithoutExtension(entry.Name)] = new TextAsset(reader.ReadToEnd());
                }
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            return new AssetBundle(File.ReadAllBytes(path));
        }

        public Object LoadAsset(string name)
        {
            TextAsset asset;
            _assets.TryGetValue(name, out asset);
            return asset;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name) as T;
        }

        /// <summary>
        /// Only the table is cleared: TextAssets already returned stay usable even with true,
        /// whereas Unity then destroys the loaded objects.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            _assets.Clear();
        }
    }

    public static class Resources
    {
        // The TextAsset of Resources/name.* under Application.dataPath, or null.
        public static Object Load(string path)
        {
            string folder = Application.dataPath + "/Resources";
            if (!Directory.Exists(folder))
                return null;
            string[] files = Directory.GetFiles(folder, path + ".*");
            if (0 == files.Length)
                return null;
            return new TextAsset(File.ReadAllText(files[0]));
        }
    }
}
