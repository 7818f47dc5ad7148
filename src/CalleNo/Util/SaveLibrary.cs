using System;
using System.IO;
using System.Linq;

namespace CalleNo.Util
{
    /// <summary>
    /// Saved runs are folders under a root, each holding files named after the run. Backups and
    /// restores copy whole folders and never overwrite a run that is there.
    /// </summary>
    internal static class SaveLibrary
    {
        /// <summary>
        /// The run folders under root, sorted by name; none when root does not exist.
        /// </summary>
        public static string[] List(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return Array.Empty<string>();
            return Directory.GetDirectories(root).Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Copies the run <paramref name="name"/> from fromRoot into toRoot and returns the name it
        /// was stored under. A taken name gets a free one, e.g. "run" becomes "run_2", and files
        /// inside named after the run follow it ("run.es3" becomes "run_2.es3").
        /// </summary>
        public static string Copy(string fromRoot, string name, string toRoot)
        {
            string source = Path.Combine(fromRoot, name);
            if (!Directory.Exists(source)) throw new DirectoryNotFoundException("No saved run " + name + ".");
            Directory.CreateDirectory(toRoot);
            string stored = FreeName(toRoot, name);
            string target = Path.Combine(toRoot, stored);
            Directory.CreateDirectory(target);
            CopyFolder(source, target, name, stored);
            return stored;
        }

        static string FreeName(string root, string name)
        {
            string candidate = name;
            for (int n = 2; Directory.Exists(Path.Combine(root, candidate)) || File.Exists(Path.Combine(root, candidate)); n++)
                candidate = name + "_" + n;
            return candidate;
        }

        static void CopyFolder(string source, string target, string oldName, string newName)
        {
            foreach (string file in Directory.GetFiles(source))
            {
                string fileName = Path.GetFileName(file);
                if (newName != oldName && fileName.StartsWith(oldName, StringComparison.Ordinal))
                    fileName = newName + fileName.Substring(oldName.Length);
                // overwrite: false, so nothing already there is ever replaced.
                File.Copy(file, Path.Combine(target, fileName), false);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                string copy = Path.Combine(target, Path.GetFileName(folder));
                Directory.CreateDirectory(copy);
                CopyFolder(folder, copy, oldName, newName);
            }
        }
    }
}
