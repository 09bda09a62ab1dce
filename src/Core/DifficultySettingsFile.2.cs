using System;
using System.Globalization;
using System.IO;

  namespace RENMETO.Core
  {
      /// <summary>Difficulty values stored in the plugin data folder.</summary>
      internal static class DifficultySettingsFile
      {
          public static string FilePath
          {
              get
              {
                  string root = KSPUtil.ApplicationRootPath;
                  // With no game root there is no path, so Save does nothing and Load returns
                  // defaults.
                  if (string.IsNullOrEmpty(root)) return null;
                  return Path.Combine(root, "GameData/RENMETO/PluginData/settings.cfg");
              }
          }

          public static void Save(float tileCount, bool lodEnabled, float lodStartDistance, float maxLoads)
          {
              try
              {
                  string path = FilePath;
                  if (string.IsNullOrEmpty(path)) return;
                  Directory.CreateDirectory(Path.GetDirectoryName(path));
                  ConfigNode node = new ConfigNode("RENMETOSettings");
                  // Floats go out in invariant culture so Load, which parses invariant, reads them
                  // back the same in any locale.
                  node.SetValue("tileCount", tileCount.ToString(CultureInfo.InvariantCulture), true);
                  node.SetValue("lodEnabled", lodEnabled.ToString(), true);
                  node.SetValue("lodStartDistance", lodStartDistance.ToString(CultureInfo.InvariantCulture), true);
                  node.SetValue("maxLoads", maxLoads.ToString(CultureInfo.InvariantCulture), true);
                  node.Save(path);
              }
              catch (Exception e) { UnityEngine.Debug.Log("[RENMETO] settings file save fail " + e.Message); }
          }

          public static bool Load(out float tileCount, out bool lodEnabled, out float lodStartDistance, out float maxLoads)
          {
              // Defaults are set before any early return, so out values are valid even when false
              // is returned.
              tileCount = 5f;
              lodEnabled = true;
              lodStartDistance = 2500f;
              maxLoads = 2f;
              try
              {
                  string path = FilePath;
                  if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                  ConfigNode node = ConfigNode.Load(path);
                  if (node == null) return false;
                  // Accepts the values wrapped in a RENMETOSettings node or at top level.
                  if (node.HasNode("RENMETOSettings")) node = node.GetNode("RENMETOSettings");
                  string raw = node.GetValue("tileCount");
                  float f;
                  // Each key falls back to its own default on its own if missing or unparseable.
                  if (!string.IsNullOrEmpty(raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                      tileCount = f;
                  raw = node.GetValue("lodEnabled");
                  bool b;
                  if (!string.IsNullOrEmpty(raw) && bool.TryParse(raw, out b)) lodEnabled = b;
                  raw = node.GetValue("lodStartDistance");
                  if (!string.IsNullOrEmpty(raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                      lodStartDistance = f;
                  raw = node.GetValue("maxLoads");
                  if (!string.IsNullOrEmpty(raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                      maxLoads = f;
                  return true;
              }
              catch { return false; }
          }
      }
  }
