// Stand-in for the Unity engine's PlayerPrefs: integer preferences kept in memory and, when
// StandInPrefs.FilePath is set, in a text file of "key=value" lines so they last across runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        public static bool HasKey(string key)
        {
            return StandInPrefs.Values.ContainsKey(key);
        }

        public static void SetInt(string key, int value)
        {
            StandInPrefs.Values[key] = value;
        }

        /// <summary>Writes the preferences to StandInPrefs.FilePath (nothing when it is null).</summary>
        public static void Save()
        {
            StandInPrefs.Write();
        }
    }

    /// <summary>Stand-in only: where PlayerPrefs live.</summary>
    public static class StandInPrefs
    {
        private static string filePath;
        private static Dictionary<string, int> values;

        /// <summary>The preferences file (for example in the game folder); null keeps them in memory only.
        /// Setting it makes the next PlayerPrefs call read that file.</summary>
        public static string FilePath
        {
            get { return filePath; }
            set
            {
                filePath = value;
                values = null;
            }
        }

        /// <summary>Forgets the values in memory, as a new run of the game would; the file, if any, is read
        /// again at the next PlayerPrefs call and is not changed.</summary>
        public static void Reset()
        {
            values = null;
        }

        internal static Dictionary<string, int> Values
        {
            get
            {
                if (values == null) values = Read();
                return values;
            }
        }

        private static Dictionary<string, int> Read()
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return result;
            foreach (string line in File.ReadAllLines(filePath, Encoding.UTF8))
            {
                int eq = line.LastIndexOf('=');
                if (eq <= 0) continue;
                int value;
                if (int.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    result[line.Substring(0, eq)] = value;
            }
            return result;
        }

        internal static void Write()
        {
            if (string.IsNullOrEmpty(filePath)) return;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in Values)
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
