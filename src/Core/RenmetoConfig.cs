/*
 * Keeps the mod's user settings in static fields that start at their defaults, and moves them
 * between those fields, settings.cfg and the runtime. Load reads the file through
 * DifficultySettingsFile and overwrites only the keys it finds. Save reads the same file again
 * first, so keys it does not own survive, then rewrites its own keys and every MODEL node. Apply
 * hands the cache sizes and the TLS flag to TileCache and OverpassClient. Per-landmark model paths
 * and scales live in two dictionaries that the setters keep sparse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RENMETO.Data;
using UnityEngine;

namespace RENMETO.Core
{
    /// <summary>
    /// The toolbar window's settings. They live in settings.cfg beside the difficulty values that
    /// DifficultySettingsFile writes; each writer keeps the keys the other owns.
    /// </summary>
    public static class RenmetoConfig
    {
        /// <summary>
        /// The three cache limits go to TileCache.Configure together in Apply; changing a field has
        /// no effect on the cache until Apply runs.
        /// </summary>
        public static int MemoryCacheTiles = 96;
        public static int ParsedCacheTiles = 40;
        public static int DiskCacheMb = 512;
        /// <summary>"auto", "en", or an entry of RenmetoLoc.SupportedLanguages.</summary>
        public static string Language = "auto";
        public static bool StrictTls = true;
        public static bool ExternalModels = true;
        public static bool TexturePack = true;

        /// <summary>
        /// Holds only ids with a non-empty path; SetModelOverride removes an entry rather than
        /// storing an empty one.
        /// </summary>
        private static readonly Dictionary<string, string> modelOverrides = new Dictionary<string, string>();
        /// <summary>
        /// Holds only scales other than exactly 1, because ModelScale reports 1 for any id that is
        /// absent.
        /// </summary>
        private static readonly Dictionary<string, float> modelScales = new Dictionary<string, float>();

        /// <summary>A missing file or key keeps the current value, which starts as the default.</summary>
        public static void Load()
        {
            try
            {
                string path = DifficultySettingsFile.FilePath;
                // With no file this returns before the Clear calls below, so models already set in
                // memory are kept.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                ConfigNode node = DifficultySettingsFile.ReadNode(path);
                MemoryCacheTiles = ReadInt(node, "memoryCacheTiles", MemoryCacheTiles);
                ParsedCacheTiles = ReadInt(node, "parsedCacheTiles", ParsedCacheTiles);
                DiskCacheMb = ReadInt(node, "diskCacheMb", DiskCacheMb);
                // Any text is taken as it stands and is not checked against
                // RenmetoLoc.SupportedLanguages; RenmetoLoc falls back to English for a code it
                // has no table for.
                Language = node.GetValue("language") ?? Language;
                StrictTls = ReadBool(node, "strictTls", StrictTls);
                ExternalModels = ReadBool(node, "externalModels", ExternalModels);
                TexturePack = ReadBool(node, "texturePack", TexturePack);
                // The dictionaries are cleared first, so a model whose node was removed from the
                // file does not linger in memory.
                modelOverrides.Clear();
                modelScales.Clear();
                foreach (ConfigNode model in node.GetNodes("MODEL"))
                {
                    string id = model.GetValue("id");
                    // A node without an id is skipped. A missing or empty path gives no override,
                    // and an unreadable scale leaves 1. For example, a node with id=x and
                    // scale=2.5 stores only a scale of 2.5.
                    if (string.IsNullOrEmpty(id)) continue;
                    SetModelOverride(id, model.GetValue("path"));
                    float scale;
                    if (float.TryParse(model.GetValue("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
                        SetModelScale(id, scale);
                }
            }
            catch (Exception e)
            {
                Debug.Log("[RENMETO] settings load fail " + e.Message);
            }
        }

        /// <summary>Writes every setting; the difficulty keys already in the file stay.</summary>
        public static void Save()
        {
            try
            {
                string path = DifficultySettingsFile.FilePath;
                if (string.IsNullOrEmpty(path)) return;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // Reading before writing keeps the difficulty keys the other writer owns. The true
                // argument creates a key that is not in the file yet.
                ConfigNode node = DifficultySettingsFile.ReadNode(path);
                node.SetValue("memoryCacheTiles", MemoryCacheTiles.ToString(CultureInfo.InvariantCulture), true);
                node.SetValue("parsedCacheTiles", ParsedCacheTiles.ToString(CultureInfo.InvariantCulture), true);
                node.SetValue("diskCacheMb", DiskCacheMb.ToString(CultureInfo.InvariantCulture), true);
                node.SetValue("language", string.IsNullOrEmpty(Language) ? "auto" : Language, true);
                // bool.ToString writes "True" or "False", and ReadBool's bool.TryParse accepts
                // these regardless of case.
                node.SetValue("strictTls", StrictTls.ToString(), true);
                node.SetValue("externalModels", ExternalModels.ToString(), true);
                node.SetValue("texturePack", TexturePack.ToString(), true);
                node.RemoveNodes("MODEL");
                // The sorted union gives a stable node order. It also gives a node to an id that
                // has only a path or only a scale, and that node always gets a scale line, 1 when
                // unset.
                var ids = new SortedSet<string>(modelOverrides.Keys);
                ids.UnionWith(modelScales.Keys);
                foreach (string id in ids)
                {
                    ConfigNode model = node.AddNode("MODEL");
                    model.SetValue("id", id, true);
                    string modelPath;
                    if (modelOverrides.TryGetValue(id, out modelPath)) model.SetValue("path", modelPath, true);
                    model.SetValue("scale", ModelScale(id).ToString(CultureInfo.InvariantCulture), true);
                }
                node.Save(path);
            }
            catch (Exception e)
            {
                Debug.Log("[RENMETO] settings save fail " + e.Message);
            }
        }

        /// <summary>Pushes the values into the runtime. The language is read live by RenmetoLoc.</summary>
        public static void Apply()
        {
            TileCache.Configure(MemoryCacheTiles, ParsedCacheTiles, DiskCacheMb);
            OverpassClient.StrictTls = StrictTls;
        }

        /// <summary>Null when the landmark has no override.</summary>
        public static string ModelOverride(string id)
        {
            string path;
            if (id != null && modelOverrides.TryGetValue(id, out path)) return path;
            return null;
        }

        /// <summary>Null and "" both clear the override.</summary>
        public static void SetModelOverride(string id, string path)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (string.IsNullOrEmpty(path)) modelOverrides.Remove(id);
            else modelOverrides[id] = path;
        }

        /// <summary>1 when unset.</summary>
        public static float ModelScale(string id)
        {
            float scale;
            if (id != null && modelScales.TryGetValue(id, out scale)) return scale;
            return 1f;
        }

        public static void SetModelScale(string id, float scale)
        {
            if (string.IsNullOrEmpty(id)) return;
            // The comparison is exact, so a scale of 1.0001 is stored and saved.
            if (scale == 1f) modelScales.Remove(id);
            else modelScales[id] = scale;
        }

        private static int ReadInt(ConfigNode node, string key, int fallback)
        {
            int value;
            // A missing key gives a null value, and int.TryParse returns false on null, so the
            // fallback, the current value, is kept.
            if (int.TryParse(node.GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return value;
            return fallback;
        }

        private static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            bool value;
            if (bool.TryParse(node.GetValue(key), out value)) return value;
            return fallback;
        }
    }
}
