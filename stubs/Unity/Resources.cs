// Stand-in for the Unity engine: UnityEngine.Resources and TextAsset. Assets are read from the
// "Resources" folder beside the program (the build copies src/Resources there).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>The folder Resources.Load reads from.</summary>
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The asset at <paramref name="path"/> (relative to Resources, no extension); null when absent
        /// or of a type the stand-in does not load.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Root, path);
            if (typeof(T) == typeof(TextAsset))
                return (FirstOf(file, ".txt", ".json") is string f ? new TextAsset(File.ReadAllText(f)) { name = Path.GetFileName(path) } : null) as T;
            if (typeof(T) == typeof(Font))
                return (FirstOf(file, ".ttf", ".otf") is string f ? new Font(Path.GetFileName(path)) : null) as T;
            // other asset types (Sprite, Texture2D, AudioClip): art and sound stay absent, so null
            return null;
        }

        /// <summary>The first of file+ext that exists, else null.</summary>
        static string FirstOf(string file, params string[] exts)
        {
            foreach (string e in exts) if (File.Exists(file + e)) return file + e;
            return null;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
        public override string ToString() => text;
    }
}
