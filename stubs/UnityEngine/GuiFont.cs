// Stand-in for the Unity engine: Font (the families installed on this machine, read from the font files' name tables).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class Font : Object
    {
        static string[] s_Installed;

        public int fontSize { get; private set; }
        public Font() { }
        public Font(string name) { this.name = name; }

        /// <summary>Font families installed on this machine (from .ttf/.otf/.ttc files in the usual font folders).</summary>
        public static string[] GetOSInstalledFontNames()
        {
            if (s_Installed == null)
            {
                var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dir in FontFolders())
                {
                    try
                    {
                        if (!Directory.Exists(dir)) continue;
                        foreach (var file in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                        {
                            string ext = Path.GetExtension(file).ToLowerInvariant();
                            if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                            string family = ReadFamily(file);
                            if (!string.IsNullOrWhiteSpace(family)) names.Add(family.Trim());
                        }
                    }
                    catch (Exception) { }
                }
                s_Installed = new string[names.Count];
                names.CopyTo(s_Installed);
            }
            return (string[])s_Installed.Clone();
        }

        /// <summary>A font of an installed family (null when the family is not installed).</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            if (string.IsNullOrEmpty(fontname) || Array.IndexOf(GetOSInstalledFontNames(), fontname) < 0 &&
                !Array.Exists(GetOSInstalledFontNames(), n => string.Equals(n, fontname, StringComparison.OrdinalIgnoreCase)))
                return null;
            return new Font(fontname) { fontSize = size };
        }

        static IEnumerable<string> FontFolders()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            if (!string.IsNullOrEmpty(home))
            {
                yield return Path.Combine(home, ".fonts");
                yield return Path.Combine(home, ".local", "share", "fonts");
                yield return Path.Combine(home, "Library", "Fonts");
            }
            yield return "/Library/Fonts";
            yield return "/System/Library/Fonts";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(windows)) yield return windows;
        }

        /// <summary>The family name (name id 1) from the first font in an OpenType/TrueType file.</summary>
        static string ReadFamily(string file)
        {
            using var stream = File.OpenRead(file);
            using var r = new BinaryReader(stream);
            uint U32() { var b = r.ReadBytes(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
            ushort U16() { var b = r.ReadBytes(2); return (ushort)(b[0] << 8 | b[1]); }
            long start = 0;
            uint tag = U32();
            if (tag == 0x74746366) { U32(); U32(); start = U32(); stream.Position = start; U32(); } // 'ttcf': first font
            int tables = U16();
            stream.Position = start + 12;
            for (int i = 0; i < tables; i++)
            {
                uint t = U32(); U32(); uint offset = U32(); U32();
                if (t != 0x6E616D65) continue; // 'name'
                stream.Position = offset;
                U16(); int count = U16(); int strings = U16();
                string fallback = null;
                for (int k = 0; k < count; k++)
                {
                    int platform = U16(); U16(); int language = U16(); int id = U16(); int length = U16(); int at = U16();
                    if (id != 1) continue;
                    long keep = stream.Position;
                    stream.Position = offset + strings + at;
                    byte[] bytes = r.ReadBytes(length);
                    stream.Position = keep;
                    if (platform == 3 || platform == 0)
                    {
                        string s = Encoding.BigEndianUnicode.GetString(bytes);
                        if (platform == 0 || language == 0x409) return s;
                        fallback ??= s;
                    }
                    else if (platform == 1) fallback ??= Encoding.ASCII.GetString(bytes);
                }
                return fallback;
            }
            return null;
        }
    }
}
