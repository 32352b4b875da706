// Stand-in for the Unity engine: Resources (TextAssets read from Host.ResourcesRoot) and TextAsset.
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public byte[] bytes => (byte[])m_Bytes.Clone();
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly string[] s_Extensions = { ".bytes", ".txt", ".json", "" };

        public static T Load<T>(string path) where T : Object
        {
            // Only TextAsset or Object can load here; other asset types give null, unlike Unity.
            // Each call also reads the file into a new TextAsset, where Unity returns the already
            // loaded asset.
            if (typeof(T) != typeof(TextAsset) && typeof(T) != typeof(Object)) return null;
            if (string.IsNullOrEmpty(path)) return null;
            string root = Host.ResourcesRoot;
            if (string.IsNullOrEmpty(root)) return null;
            foreach (var ext in s_Extensions)
            {
                string file = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar) + ext);
                if (!File.Exists(file)) continue;
                var ta = new TextAsset(File.ReadAllBytes(file)) { name = path.Substring(path.LastIndexOf('/') + 1) };
                return (T)(Object)ta;
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload) Host.DestroyNow(assetToUnload);
        }
    }
}
