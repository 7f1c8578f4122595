// Stand-in for the Unity engine: Resources (files below <data folder>/Resources), TextAsset, ResourceRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text { get { var b = m_Bytes; int o = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0; return Encoding.UTF8.GetString(b, o, b.Length - o); } }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class Resources
    {
        static readonly string[] s_Text = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly string[] s_Image = { ".png", ".jpg", ".jpeg" };
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
        static string Root => Path.Combine(Host.s_DataFolder, "Resources");
        static IEnumerable<string> Files(string path)
        {
            if (path == null) yield break; var rel = path.Replace('\\', '/').Trim('/'); var full = Path.Combine(Root, rel); var dir = Path.GetDirectoryName(full); var name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) yield break;
            foreach (var f in Directory.EnumerateFiles(dir).OrderBy(f => f, StringComparer.Ordinal)) if (Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta") && !f.EndsWith(".cs")) yield return f;
        }
        static Object FromFile(string file, Type type)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant(); string key = file + "|" + type.FullName;
            if (s_Cache.TryGetValue(key, out var cached) && cached) return cached;
            Object o = null; string name = Path.GetFileNameWithoutExtension(file);
            if (s_Text.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset))) o = new TextAsset(File.ReadAllBytes(file));
            else if (s_Image.Contains(ext))
            {
                if (!ImageSize(file, out int w, out int h)) return null;
                // An image comes back as a blank RGBA32 texture of the file's width and height
                // with none of its pixels, while Unity loads the image's actual content.
                if (type.IsAssignableFrom(typeof(Texture2D))) o = new Texture2D(w, h, TextureFormat.RGBA32, false);
                else if (type.IsAssignableFrom(typeof(Sprite))) { var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name }; o = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f)); }
            }
            if (o == null) return null; o.name = name; s_Cache[key] = o; return o;
        }
        internal static bool ImageSize(string file, out int w, out int h)
        {
            w = h = 0; byte[] b; try { b = File.ReadAllBytes(file); } catch (IOException) { return false; }
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') { w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19]; h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]; return true; }
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte m = b[i + 1]; int len = (b[i + 2] << 8) | b[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = (b[i + 5] << 8) | b[i + 6]; w = (b[i + 7] << 8) | b[i + 8]; return true; }
                    i += 2 + len;
                }
            }
            return false;
        }
        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance) { foreach (var f in Files(path)) { var o = FromFile(f, systemTypeInstance); if (o != null) return o; } return null; }
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var l = new List<Object>(); var dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').Trim('/'));
            if (Directory.Exists(dir)) foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) { var o = FromFile(f, systemTypeInstance); if (o != null) l.Add(o); }
            else { var o = Load(path, systemTypeInstance); if (o != null) l.Add(o); }
            return l.ToArray();
        }
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        /// <summary>
        /// The load finishes before the request is returned, so the request is already complete,
        /// unlike Unity, which loads in the background over later frames.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type) { var r = new ResourceRequest { m_Asset = Load(path, type) }; r.Complete(); return r; }
        public static void UnloadAsset(Object assetToUnload) { foreach (var k in s_Cache.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList()) s_Cache.Remove(k); }
        /// <summary>
        /// Nothing is released here, unlike Unity, which unloads assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            var key = "builtin:" + path + "|" + type.FullName; if (s_Cache.TryGetValue(key, out var c) && c) return c;
            // Every type except Font gives null in this stub, while Unity also serves other
            // built-in resources such as meshes; the Font made here holds no glyph data.
            if (type.FullName != "UnityEngine.Font") return null;
            var o = (Object)Activator.CreateInstance(type, true); o.name = Path.GetFileNameWithoutExtension(path); s_Cache[key] = o; return o;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>(true, FindObjectsSortMode.None);
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.FindAll(type, true, FindObjectsSortMode.None);
    }
}
