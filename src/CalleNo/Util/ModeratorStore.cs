using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CalleNo.Util
{
    /// <summary>
    /// Saved moderator rights, one "id&lt;TAB&gt;rights number" a line, in the same file form as
    /// BanListStore.
    /// </summary>
    internal static class ModeratorStore
    {
        const Rights All = Rights.Kick | Rights.Ban | Rights.Notes | Rights.Run | Rights.Admin;

        /// <summary>
        /// A missing file reads as empty. Lines whose id fails the check, or whose rights are not
        /// a whole number, are skipped.
        /// </summary>
        public static Dictionary<string, int> Read(string path, Func<string, bool> isValidId)
        {
            var entries = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var entry in BanListStore.Read(path, isValidId))
                if (int.TryParse(entry.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rights))
                    entries[entry.Key] = rights;
            return entries;
        }

        /// <summary>
        /// Replaces the file whole.
        /// </summary>
        public static void Write(string path, IReadOnlyDictionary<string, int> entries)
        {
            var lines = new List<string>(entries.Count);
            foreach (var entry in entries)
                lines.Add(entry.Key + "\t" + entry.Value.ToString(CultureInfo.InvariantCulture));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Admin carries every right; otherwise the rights stand as they are.
        /// </summary>
        public static Rights Effective(Rights rights) => (rights & Rights.Admin) != 0 ? All : rights;
    }
}
