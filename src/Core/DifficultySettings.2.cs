using System;
using System.Reflection;
using UnityEngine;

namespace RENMETO.Core
{
    /// <summary>
    /// Difficulty-menu settings for tile streaming and detail, mirrored to a settings file. Static
    /// fields cache the file so the static getters work with or without a loaded game.
    /// </summary>
    public class DifficultySettings : GameParameters.CustomParameterNode
    {
        [GameParameters.CustomFloatParameterUI(
            "Tiles Across",
            toolTip = "Number of RENMETO tiles loaded across each side of the active area.",
            minValue = 1f,
            maxValue = 35f,
            stepCount = 17,
            displayFormat = "F0",
            addTextField = false,
            autoPersistance = true)]
        public float tileCount = 5f;

        /// <summary>
        /// Read back clamped to 1..8 by MaxConcurrentLoads, whatever the file or node holds.
        /// </summary>
        [GameParameters.CustomFloatParameterUI(
            "Concurrent Tiles",
            toolTip = "How many tiles load at the same time. Higher loads the city faster but can cause stutter. WARNING: Over 4 in Quarter scale may cause game crashes.",
            minValue = 1f,
            maxValue = 8f,
            stepCount = 7,
            displayFormat = "F0",
            addTextField = false,
            autoPersistance = true)]
        public float maxConcurrentLoads = 2f;

        [GameParameters.CustomParameterUI(
            "Enable LOD",
            toolTip = "Reduce city detail with distance to improve performance.")]
        public bool lodEnabled = true;

        [GameParameters.CustomFloatParameterUI(
            "LOD Start Distance",
            toolTip = "Distance from the active vessel where reduced city detail begins.",
            minValue = 500f,
            maxValue = 15000f,
            stepCount = 15,
            displayFormat = "F0",
            addTextField = false,
            autoPersistance = true)]
        public float lodStartDistance = 2500f;

        /// <summary>
        /// Shared file cache. Once fileHasData is set, the getters stop consulting the game
        /// parameters at all.
        /// </summary>
        private static bool fileLoaded = false;
        private static bool fileHasData = false;
        private static float fileTileCount = 5f;
        private static bool fileLodEnabled = true;
        private static float fileLodStartDistance = 2500f;
        private static float fileMaxLoads = 2f;
        private static DateTime lastFileCheck = DateTime.MinValue;
        private static DateTime lastFileWrite = DateTime.MinValue;

        /// <summary>
        /// Seeds both the instance fields and the static cache from the file, so a fresh node
        /// starts with the file's values. Any failure is swallowed and the field initialisers
        /// stand.
        /// </summary>
        public DifficultySettings()
        {
            try {
                float t;
                bool e;
                float d;
                float m;
                if (DifficultySettingsFile.Load(out t, out e, out d, out m)) {
                    tileCount = t;
                    lodEnabled = e;
                    lodStartDistance = d;
                    maxConcurrentLoads = m;
                    fileTileCount = t;
                    fileLodEnabled = e;
                    fileLodStartDistance = d;
                    fileMaxLoads = m;
                    fileLoaded = true;
                    fileHasData = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// File values win over the game's parameters. The result is rounded and clamped to 1..35,
        /// so 4.6 gives 5 and 40 gives 35.
        /// </summary>
        public static int TileCount {
            get {
                EnsureFileCache();
                if (fileHasData) {
                    return Mathf.Clamp(Mathf.RoundToInt(fileTileCount), 1, 35);
                }
                // Reached only before any file data has been read, for example when the file is
                // missing.
                try {
                    if (HighLogic.CurrentGame != null) {
                        var cp = HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>();
                        if (cp != null) return Mathf.Clamp(Mathf.RoundToInt(cp.tileCount), 1, 35);
                    }
                } catch { }
                return Mathf.Clamp(Mathf.RoundToInt(fileTileCount), 1, 35);
            }
        }

        /// <summary>
        /// Same precedence as TileCount, clamped to 1..8.
        /// </summary>
        public static int MaxConcurrentLoads {
            get {
                EnsureFileCache();
                if (fileHasData) {
                    return Mathf.Clamp(Mathf.RoundToInt(fileMaxLoads), 1, 8);
                }
                try {
                    if (HighLogic.CurrentGame != null) {
                        var cp = HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>();
                        if (cp != null) return Mathf.Clamp(Mathf.RoundToInt(cp.maxConcurrentLoads), 1, 8);
                    }
                } catch { }
                return Mathf.Clamp(Mathf.RoundToInt(fileMaxLoads), 1, 8);
            }
        }

        /// <summary>
        /// Throttles the file-timestamp check to once every half second. A reload happens on first
        /// use, or when the UTC write time differs from the one last seen. A failed Load leaves the
        /// previous cache in place.
        /// </summary>
        private static void EnsureFileCache()
        {
            bool reload = !fileLoaded;
            if ((DateTime.Now - lastFileCheck).TotalSeconds > 0.5) {
                lastFileCheck = DateTime.Now;
                try {
                    string path = DifficultySettingsFile.FilePath;
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) {
                        DateTime wt = System.IO.File.GetLastWriteTimeUtc(path);
                        if (wt != lastFileWrite) { reload = true; lastFileWrite = wt; }
                    }
                } catch { }
            }
            if (!reload) return;

            // Set before Load so a missing or bad file is not retried on every call. Only a
            // timestamp change triggers another attempt.
            fileLoaded = true;
            float t;
            bool e;
            float d;
            float m;
            if (DifficultySettingsFile.Load(out t, out e, out d, out m)) {
                fileTileCount = t;
                fileLodEnabled = e;
                fileLodStartDistance = d;
                fileMaxLoads = m;
                fileHasData = true;
            }
        }

        /// <summary>
        /// Forgets the cached write time so the next check always reloads.
        /// </summary>
        public static void ReloadFileCache()
        {
            fileLoaded = false;
            lastFileWrite = DateTime.MinValue;
            EnsureFileCache();
        }

        /// <summary>
        /// Records the write time of a file this class just saved, so EnsureFileCache does not
        /// treat its own write as an outside change.
        /// </summary>
        private static void MarkFileWritten()
        {
            try {
                string path = DifficultySettingsFile.FilePath;
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) {
                    lastFileWrite = System.IO.File.GetLastWriteTimeUtc(path);
                }
                lastFileCheck = DateTime.Now;
            } catch { }
        }

        public static bool LODEnabled {
            get {
                EnsureFileCache();
                if (fileHasData) return fileLodEnabled;
                var p = Current();
                if (p != null) return p.lodEnabled;
                return fileLodEnabled;
            }
        }

        public static float LODStartDistance {
            get {
                EnsureFileCache();
                // Current() is called twice here. Each call can return a different object or null,
                // which is why the null check guards the second call.
                float d = fileHasData ? fileLodStartDistance : (Current() != null ? Current().lodStartDistance : fileLodStartDistance);
                if (d < 500f) d = 500f;
                if (d > 15000f) d = 15000f;
                return Mathf.Clamp(d, 500f, 15000f);
            }
        }

        private static DifficultySettings Current()
        {
            try {
                if (HighLogic.CurrentGame != null)
                    return HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>();
            } catch { }
            return null;
        }

        public override string Title { get { return "Game Difficulty"; } }
        public override string DisplaySection { get { return "RENMETO"; } }
        public override string Section { get { return "RENMETO"; } }
        public override int SectionOrder { get { return 0; } }
        public override GameParameters.GameMode GameMode {
            get { return GameParameters.GameMode.ANY; }
        }
        public override bool HasPresets { get { return false; } }

        /// <summary>
        /// The settings file takes precedence over the save-game node. Node values are used, and
        /// written out to the file, only when the file cannot be loaded.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // Prefer the settings file over the node data.
            float tileCountFile = 5f;
            bool lodEnabledFile = true;
            float lodStartDistanceFile = 2500f;
            float maxLoadsFile = 2f;
            if (DifficultySettingsFile.Load(out tileCountFile, out lodEnabledFile, out lodStartDistanceFile, out maxLoadsFile)) {
                fileTileCount = tileCountFile;
                fileLodEnabled = lodEnabledFile;
                fileLodStartDistance = lodStartDistanceFile;
                fileMaxLoads = maxLoadsFile;
                fileLoaded = true;
                fileHasData = true;

                tileCount = tileCountFile;
                lodEnabled = lodEnabledFile;
                lodStartDistance = lodStartDistanceFile;
                maxConcurrentLoads = maxLoadsFile;
                MarkFileWritten();
                return;
            }

            // With no file and no node, the fields keep their current values and the cache is left
            // untouched.
            if (node == null) return;
            string value;
            float parsed;
            value = node.GetValue("tileCount");
            // Invariant culture matches the format OnSave writes, so a comma-decimal locale still
            // parses "2500.5". An unparsable or absent key keeps the current value.
            if (!string.IsNullOrEmpty(value) && float.TryParse(value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed))
                tileCount = parsed;
            value = node.GetValue("maxConcurrentLoads");
            if (!string.IsNullOrEmpty(value) && float.TryParse(value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed))
                maxConcurrentLoads = parsed;
            value = node.GetValue("lodEnabled");
            bool boolValue;
            if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out boolValue))
                lodEnabled = boolValue;
            value = node.GetValue("lodStartDistance");
            if (!string.IsNullOrEmpty(value) && float.TryParse(value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out parsed))
                lodStartDistance = parsed;

            // The node values become the new file contents, so later getters and sessions see
            // them.
            fileTileCount = tileCount;
            fileLodEnabled = lodEnabled;
            fileLodStartDistance = lodStartDistance;
            fileMaxLoads = maxConcurrentLoads;
            fileLoaded = true;
            fileHasData = true;
            DifficultySettingsFile.Save(tileCount, lodEnabled, lodStartDistance, maxConcurrentLoads);
            MarkFileWritten();
        }

        /// <summary>
        /// Writes the values to the node and also pushes them to the file and cache, keeping all
        /// three in step.
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            if (node == null) return;
            node.SetValue("tileCount", tileCount.ToString(
                System.Globalization.CultureInfo.InvariantCulture), true);
            node.SetValue("maxConcurrentLoads", maxConcurrentLoads.ToString(
                System.Globalization.CultureInfo.InvariantCulture), true);
            node.SetValue("lodEnabled", lodEnabled.ToString(), true);
            node.SetValue("lodStartDistance", lodStartDistance.ToString(
                System.Globalization.CultureInfo.InvariantCulture), true);
            fileTileCount = tileCount;
            fileLodEnabled = lodEnabled;
            fileLodStartDistance = lodStartDistance;
            fileMaxLoads = maxConcurrentLoads;
            fileLoaded = true;
            fileHasData = true;
            DifficultySettingsFile.Save(tileCount, lodEnabled, lodStartDistance, maxConcurrentLoads);
            MarkFileWritten();
        }

        /// <summary>
        /// The start-distance slider is editable only while LOD is on.
        /// </summary>
        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            if (member != null && member.Name == "lodStartDistance")
                return lodEnabled;
            return true;
        }

        public override bool Enabled(MemberInfo member, GameParameters parameters)
        {
            if (member != null && member.Name == "lodStartDistance")
                return lodEnabled;
            return true;
        }
    }
}
