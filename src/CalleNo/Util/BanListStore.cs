using System;
using System.Collections.Generic;
using System.IO;

namespace CalleNo.Util
{
    /// <summary>
    /// An id-to-text list kept as a tab-separated file, one "id&lt;TAB&gt;text" a line. Bans and
    /// private notes both use it.
    /// </summary>
    internal static class BanListStore
    {
        /// <summary>
        /// A missing file reads as empty. Lines without a tab, or whose id fails the check, are
        /// skipped; a repeated id keeps its last text.
        /// </summary>
        public static Dictionary<string, string> Read(string path, Func<string, bool> isValidId)
        {
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path)) return entries;
            foreach (string line in File.ReadLines(path))
            {
                int tab = line.IndexOf('\t');
                if (tab < 0) continue;
                string id = line.Substring(0, tab);
                if (!isValidId(id)) continue;
                entries[id] = line.Substring(tab + 1);
            }
            return entries;
        }

        /// <summary>
        /// Replaces the file whole. Tabs and line breaks inside a text become spaces, so every
        /// entry stays one line.
        /// </summary>
        public static void Write(string path, IReadOnlyDictionary<string, string> entries)
        {
            var lines = new List<string>(entries.Count);
            foreach (var entry in entries)
                lines.Add(entry.Key + "\t" + Flatten(entry.Value));
            File.WriteAllLines(path, lines);
        }

        static string Flatten(string text) =>
            (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
