/*
 * Reads and writes four streaming values (tile count, LOD switch, LOD start distance and
 * concurrent loads) in a config file under GameData/RENMETO/PluginData. Save merges these values
 * into the file's existing RENMETOSettings node, so other keys stored there survive. Load sets
 * defaults first and then overrides each key that parses. Numbers are written and parsed with the
 * invariant culture, so a comma-decimal locale reads back the same text it wrote. Neither method
 * throws: Save logs failures and Load returns false.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RENMETO.Core
{
    internal static class DifficultySettingsFile
    {
        public static string FilePath
        {
            get
            {
                // Null when the game root is unknown; both callers treat a null or empty path as
                // nothing to read or write.
                var root = KSPUtil.ApplicationRootPath;
                if (string.IsNullOrEmpty(root))
                {
                    return null;
                }

                return Path.Combine(root, "GameData/RENMETO/PluginData/settings.cfg");
            }
        }

        public static void Save(float tileCount, bool lodEnabled, float lodStartDistance,
            float maxLoads)
        {
            try
            {
                var targetPath = FilePath;
                if (string.IsNullOrEmpty(targetPath)) return;
                // Creates the PluginData folder on the first save; without it the write would fail
                // and only be logged.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                // The file's own node is updated, so the window's settings stored beside these
                // keys survive a difficulty save.
                var cfg = ReadNode(targetPath);
                cfg.SetValue("tileCount", tileCount.ToString(CultureInfo.InvariantCulture), true);
                // bool.ToString writes True or False, which bool.TryParse in Load accepts because
                // it ignores case.
                cfg.SetValue("lodEnabled", lodEnabled.ToString(), true);
                cfg.SetValue("lodStartDistance", lodStartDistance.ToString(CultureInfo.InvariantCulture), true);
                cfg.SetValue("maxLoads", maxLoads.ToString(CultureInfo.InvariantCulture), true);
                cfg.Save(targetPath);
            }
            catch (Exception e)
            {
                Debug.Log("[RENMETO] settings file save fail " + e.Message);
            }
        }

        /// <summary>The RENMETOSettings node of the file, or a new one when there is none.</summary>
        internal static ConfigNode ReadNode(string path)
        {
            var node = File.Exists(path) ? ConfigNode.Load(path) : null;
            // A missing file, or a null from ConfigNode.Load, gives a fresh empty node, so only
            // these four keys get written. A file without that child returns the loaded root
            // itself, so its values are edited in place.
            if (node == null) return new ConfigNode("RENMETOSettings");
            return node.HasNode("RENMETOSettings") ? node.GetNode("RENMETOSettings") : node;
        }

        public static bool Load(out float tileCount, out bool lodEnabled, out float lodStartDistance,
            out float maxLoads)
        {
            // Defaults are set before anything can fail, so callers get these values even on a
            // false return. For example, a missing file leaves tileCount at 5 and maxLoads at 2.
            tileCount = 5f;
            lodEnabled = true;
            lodStartDistance = 2500f;
            maxLoads = 2f;
            try
            {
                var targetPath = FilePath;
                if (string.IsNullOrEmpty(targetPath) || !File.Exists(targetPath)) return false;
                var node = ConfigNode.Load(targetPath);
                if (node == null) return false;
                // Values come from a RENMETOSettings child when one exists, otherwise from the loaded
                // node itself.
                if (node.HasNode("RENMETOSettings")) node = node.GetNode("RENMETOSettings");
                var value = node.GetValue("tileCount");
                float parsed;
                // Each key falls back on its own: a missing or unparsable tileCount keeps 5 while
                // the other keys still load.
                if (!string.IsNullOrEmpty(value)
                    && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    tileCount = parsed;
                value = node.GetValue("lodEnabled");
                bool b;
                if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out b)) lodEnabled = b;
                value = node.GetValue("lodStartDistance");
                if (!string.IsNullOrEmpty(value)
                    && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    lodStartDistance = parsed;
                value = node.GetValue("maxLoads");
                if (!string.IsNullOrEmpty(value)
                    && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    maxLoads = parsed;
                return true;
            }
            catch
            {
                // On an exception, keys already parsed keep their values and the rest keep their
                // defaults.
                return false;
            }
        }
    }
}
