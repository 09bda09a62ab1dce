/*
 * Holds four tile-loading and detail settings as a KSP game-parameter node and keeps them in step
 * with a separate settings file. Reads go through the static getters, which clamp each numeric
 * value into its slider range. When no game is loaded, the getters check the file's write time at
 * most every 0.5 s and reload the static copy when it changes. Loading a game prefers the file
 * over the saved node, and saving writes both. After each write, MarkFileWritten records the new
 * write time so the poll does not re-read the file it just wrote.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RENMETO.Core
{
    /// <summary>
    /// RENMETO parameter node, mirrored to a settings file through DifficultySettingsFile. Static
    /// getters use the loaded game's node when one exists, otherwise the file-backed copy in the
    /// file* fields.
    /// </summary>
    public class DifficultySettings : GameParameters.CustomParameterNode
    {
        /// <summary>
        /// fileLoaded becomes true once the file copy has been filled or a load has been tried. The
        /// file* values that follow default to the same numbers as the instance fields.
        /// </summary>
        private static bool fileLoaded = false;
        private static float fileTileCount = 5f;
        private static bool fileLodEnabled = true;
        private static float fileLodStartDistance = 2500f;
        private static float fileMaxLoads = 2f;
        /// <summary>
        /// lastFileCheck throttles polling in local time. lastFileWrite is the UTC write time last
        /// seen, so a change in it marks an edit made elsewhere.
        /// </summary>
        private static DateTime lastFileCheck = DateTime.MinValue;
        private static DateTime lastFileWrite = DateTime.MinValue;

        [GameParameters.CustomFloatParameterUI("Tiles Across", toolTip = "Number of RENMETO tiles loaded across each side of the active area.", minValue = 1f, maxValue = 35f, stepCount = 17, displayFormat = "F0", addTextField = false, autoPersistance = true)]
        public float tileCount = 5f;

        [GameParameters.CustomFloatParameterUI("Concurrent Tiles", toolTip = "How many tiles load at the same time. Higher loads the city faster but can cause stutter. WARNING: Over 4 in Quarter scale may cause game crashes.", minValue = 1f, maxValue = 8f, stepCount = 7, displayFormat = "F0", addTextField = false, autoPersistance = true)]
        public float maxConcurrentLoads = 2f;

        [GameParameters.CustomParameterUI("Enable LOD", toolTip = "Reduce city detail with distance to improve performance.")]
        public bool lodEnabled = true;

        [GameParameters.CustomFloatParameterUI("LOD Start Distance", toolTip = "Distance from the active vessel where reduced city detail begins.", minValue = 500f, maxValue = 15000f, stepCount = 15, displayFormat = "F0", addTextField = false, autoPersistance = true)]
        public float lodStartDistance = 2500f;

        /// <summary>
        /// Rounds and then clamps to the slider range: 4.6 gives 5, and a hand-edited 40 gives 35.
        /// </summary>
        public static int TileCount
        {
            get
            {
                DifficultySettings current = Current();
                if (current != null) return Mathf.Clamp(Mathf.RoundToInt(current.tileCount), 1, 35);
                EnsureFileCache();
                return Mathf.Clamp(Mathf.RoundToInt(fileTileCount), 1, 35);
            }
        }

        /// <summary>
        /// Uses the same rounding and clamping, with a range of 1–8.
        /// </summary>
        public static int MaxConcurrentLoads
        {
            get
            {
                DifficultySettings current = Current();
                if (current != null) return Mathf.Clamp(Mathf.RoundToInt(current.maxConcurrentLoads), 1, 8);
                EnsureFileCache();
                return Mathf.Clamp(Mathf.RoundToInt(fileMaxLoads), 1, 8);
            }
        }

        public static bool LODEnabled
        {
            get
            {
                DifficultySettings current = Current();
                if (current != null) return current.lodEnabled;
                EnsureFileCache();
                return fileLodEnabled;
            }
        }

        /// <summary>
        /// Clamped to 500–15,000 but not rounded, so fractional distances pass through unchanged.
        /// </summary>
        public static float LODStartDistance
        {
            get
            {
                DifficultySettings current = Current();
                float distance = current == null ? 0f : current.lodStartDistance;
                if (current == null)
                {
                    EnsureFileCache();
                    distance = fileLodStartDistance;
                }
                return Mathf.Clamp(distance, 500f, 15000f);
            }
        }

        public override string Title { get { return "Game Difficulty"; } }
        public override string DisplaySection { get { return "RENMETO"; } }
        public override string Section { get { return "RENMETO"; } }
        public override int SectionOrder { get { return 0; } }
        /// <summary>
        /// Shows the section in every game mode.
        /// </summary>
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
        public override bool HasPresets { get { return false; } }

        /// <summary>
        /// When the file loads, both the instance and the static copy take its values; otherwise
        /// the field defaults stand. lastFileWrite is not set here, so the first poll afterwards
        /// reloads the file once. Exceptions are swallowed so that constructing the node never
        /// fails.
        /// </summary>
        public DifficultySettings()
        {
            try
            {
                float tiles;
                bool lod;
                float lodStart, loads;
                if (DifficultySettingsFile.Load(out tiles, out lod, out lodStart, out loads))
                {
                    tileCount = tiles;
                    lodEnabled = lod;
                    lodStartDistance = lodStart;
                    maxConcurrentLoads = loads;
                    fileTileCount = tiles;
                    fileLodEnabled = lod;
                    fileLodStartDistance = lodStart;
                    fileMaxLoads = loads;
                    fileLoaded = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reloads when the copy was never filled or when the file's write time differs from the
        /// last one seen. The write-time check runs at most every 0.5 s, and a missing file or a
        /// failed check leaves the current values in place.
        /// </summary>
        private static void EnsureFileCache()
        {
            bool reload = !fileLoaded;
            if ((DateTime.Now - lastFileCheck).TotalSeconds > 0.5)
            {
                lastFileCheck = DateTime.Now;
                try
                {
                    string path = DifficultySettingsFile.FilePath;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        DateTime written = File.GetLastWriteTimeUtc(path);
                        if (written != lastFileWrite)
                        {
                            reload = true;
                            lastFileWrite = written;
                        }
                    }
                }
                catch { }
            }
            if (reload)
            {
                // Set before loading so that a failed Load is not retried on every call; the old
                // values stay until the write time changes again.
                fileLoaded = true;
                float tiles;
                bool lod;
                float lodStart, loads;
                if (DifficultySettingsFile.Load(out tiles, out lod, out lodStart, out loads))
                {
                    fileTileCount = tiles;
                    fileLodEnabled = lod;
                    fileLodStartDistance = lodStart;
                    fileMaxLoads = loads;
                }
            }
        }

        /// <summary>
        /// Forces an immediate reload. If the write-time check is not due during this call, the
        /// cleared lastFileWrite makes the next check read the file once more.
        /// </summary>
        public static void ReloadFileCache()
        {
            fileLoaded = false;
            lastFileWrite = DateTime.MinValue;
            EnsureFileCache();
        }

        /// <summary>
        /// Records this process's own write so the next poll sees no change, and restarts the 0.5 s
        /// check interval.
        /// </summary>
        private static void MarkFileWritten()
        {
            try
            {
                string path = DifficultySettingsFile.FilePath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) lastFileWrite = File.GetLastWriteTimeUtc(path);
                lastFileCheck = DateTime.Now;
            }
            catch { }
        }

        /// <summary>
        /// Returns null when no game is loaded or the lookup throws; the getters then use the file
        /// copy.
        /// </summary>
        private static DifficultySettings Current()
        {
            try
            {
                if (HighLogic.CurrentGame != null) return HighLogic.CurrentGame.Parameters.CustomParams<DifficultySettings>();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The file wins over the saved node. When the file loads, node values are ignored and both
        /// copies take the file's values.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            float tiles = 5f;
            bool lod = true;
            float lodStart = 2500f;
            float loads = 2f;
            if (DifficultySettingsFile.Load(out tiles, out lod, out lodStart, out loads))
            {
                fileTileCount = tiles;
                fileLodEnabled = lod;
                fileLodStartDistance = lodStart;
                fileMaxLoads = loads;
                fileLoaded = true;
                tileCount = tiles;
                lodEnabled = lod;
                lodStartDistance = lodStart;
                maxConcurrentLoads = loads;
                MarkFileWritten();
                return;
            }
            // Reached only when the file cannot be loaded. Keys are parsed with the invariant
            // culture, so '2.5' reads the same in every locale, and missing or unparsable keys
            // keep the current field values. The result is then written to the file so that later
            // loads take the first branch. With a null node nothing changes.
            if (node != null)
            {
                string value = node.GetValue("tileCount");
                float number;
                if (!string.IsNullOrEmpty(value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) tileCount = number;
                value = node.GetValue("maxConcurrentLoads");
                if (!string.IsNullOrEmpty(value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) maxConcurrentLoads = number;
                value = node.GetValue("lodEnabled");
                bool flag;
                // bool.TryParse accepts the 'True' and 'False' strings that OnSave writes.
                if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out flag)) lodEnabled = flag;
                value = node.GetValue("lodStartDistance");
                if (!string.IsNullOrEmpty(value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) lodStartDistance = number;
                fileTileCount = tileCount;
                fileLodEnabled = lodEnabled;
                fileLodStartDistance = lodStartDistance;
                fileMaxLoads = maxConcurrentLoads;
                fileLoaded = true;
                DifficultySettingsFile.Save(tileCount, lodEnabled, lodStartDistance, maxConcurrentLoads);
                MarkFileWritten();
            }
        }

        /// <summary>
        /// Writes the values with the invariant culture, adding any keys that are absent. It then
        /// updates the static copy and the file in the same way as the fallback branch of OnLoad.
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            if (node != null)
            {
                node.SetValue("tileCount", tileCount.ToString(CultureInfo.InvariantCulture), true);
                node.SetValue("maxConcurrentLoads", maxConcurrentLoads.ToString(CultureInfo.InvariantCulture), true);
                node.SetValue("lodEnabled", lodEnabled.ToString(), true);
                node.SetValue("lodStartDistance", lodStartDistance.ToString(CultureInfo.InvariantCulture), true);
                fileTileCount = tileCount;
                fileLodEnabled = lodEnabled;
                fileLodStartDistance = lodStartDistance;
                fileMaxLoads = maxConcurrentLoads;
                fileLoaded = true;
                DifficultySettingsFile.Save(tileCount, lodEnabled, lodStartDistance, maxConcurrentLoads);
                MarkFileWritten();
            }
        }

        /// <summary>
        /// Only the LOD start distance depends on another setting, and it is usable only while LOD
        /// is enabled. Every other member, and a null member, is always allowed.
        /// </summary>
        public override bool Interactible(MemberInfo member, GameParameters parameters)
        {
            return member == null || member.Name != "lodStartDistance" || lodEnabled;
        }

        /// <summary>
        /// Applies the same rule as Interactible.
        /// </summary>
        public override bool Enabled(MemberInfo member, GameParameters parameters)
        {
            return member == null || member.Name != "lodStartDistance" || lodEnabled;
        }
    }
}
