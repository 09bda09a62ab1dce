using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RENMETO.Data
{
    /// <summary>
    /// Two memory layers (raw JSON and parsed tiles), each evicted first-in first-out by insertion
    /// order, plus a versioned JSON file store on disk.
    /// </summary>
    public static class TileCache
    {
        // Cache filenames derive from tile center coordinates plus requested size.
        // Bump this when parser/building semantics change so stale JSON is ignored.
        private const string CacheVersion = "v4";
        private const int MaxMemoryTiles = 96;
        private const int MaxParsedTiles = 40;
        private static string cacheRoot = null;
        private static readonly object memoryLock = new object();
        private static Dictionary<string, string> memory = new Dictionary<string, string>();
        private static Queue<string> memoryOrder = new Queue<string>();
        private static Dictionary<string, ParsedTile> parsedMemory = new Dictionary<string, ParsedTile>();
        private static Queue<string> parsedOrder = new Queue<string>();
        public static bool TryGetParsed(string tileId, out ParsedTile parsed)
        {
            parsed = null;
            try
            {
                if (!string.IsNullOrEmpty(tileId) && parsedMemory.TryGetValue(tileId, out parsed) && parsed != null) return true;
            }
            catch { }
            return false;
        }
        public static void PutParsed(string tileId, ParsedTile parsed)
        {
            if (string.IsNullOrEmpty(tileId) || parsed == null) return;
            try
            {
                // Only new ids are queued, so a repeated put replaces the value without a
                // duplicate queue entry or a change of eviction position.
                if (!parsedMemory.ContainsKey(tileId)) parsedOrder.Enqueue(tileId);
                parsedMemory[tileId] = parsed;
                while (parsedOrder.Count > MaxParsedTiles)
                {
                    string old = parsedOrder.Dequeue();
                    // The tile just stored is never evicted, even if its id comes off the queue.
                    if (old != tileId) parsedMemory.Remove(old);
                }
            }
            catch { }
        }
        public static void RemoveParsed(string tileId)
        {
            try { if (!string.IsNullOrEmpty(tileId)) parsedMemory.Remove(tileId); }
            catch { }
        }
        private static string GetRoot()
        {
            if (cacheRoot != null) return cacheRoot;
            string root = KSPUtil.ApplicationRootPath;
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "KSP");
            // Computed once and kept; if the game root is empty, this falls under the system temp
            // folder.
            cacheRoot = Path.Combine(root, "GameData/RENMETO/PluginData/Cache");
            try { Directory.CreateDirectory(cacheRoot); } catch { }
            return cacheRoot;
        }
        public static string TileId(double lat, double lon, double sizeM)
        {
            // Reduce cache churn from tiny controller drift.
            int latQuant = (int)Math.Floor(lat * 100.0);
            int lonQuant = (int)Math.Floor(lon * 100.0);
            // Truncated, so 1999.9 and 1999 share an id.
            int sizeQuant = (int)sizeM;
            return latQuant + "_" + lonQuant + "_" + sizeQuant;
        }
        public static bool TryGet(string tileId, out string json)
        {
            if (TryGetMemory(tileId, out json)) return true;
            return TryGet(tileId, out json, false);
        }
        public static bool TryGetMemory(string tileId, out string json)
        {
            lock (memoryLock)
                return memory.TryGetValue(tileId, out json) && !string.IsNullOrEmpty(json);
        }
        public static void PutMemory(string tileId, string json)
        {
            if (string.IsNullOrEmpty(tileId) || string.IsNullOrEmpty(json)) return;
            lock (memoryLock)
            {
                if (!memory.ContainsKey(tileId)) memoryOrder.Enqueue(tileId);
                memory[tileId] = json;
                // Cap is 96 JSON strings; the oldest inserted go first, no matter when they were
                // last read.
                while (memoryOrder.Count > MaxMemoryTiles)
                {
                    string old = memoryOrder.Dequeue();
                    if (old != tileId) memory.Remove(old);
                }
            }
        }
        /// <summary>
        /// Fallback order: current-version file of any age, then the _v2 file, then the unversioned
        /// file.
        /// </summary>
        public static bool TryGetStale(string tileId, out string json)
        {
            if (TryGetCurrentStale(tileId, out json)) return true;
            if (TryGetPrevious(tileId, out json)) return true;
            return TryGetLegacy(tileId, out json);
        }
        public static bool TryGetCurrentStale(string tileId, out string json)
        {
            return TryGet(tileId, out json, true);
        }

        private static bool TryGetPrevious(string tileId, out string json)
        {
            json = null;
            try
            {
                // Unlike the other readers, this one does not copy the result into memory.
                string previous = Path.Combine(GetRoot(), tileId + "_v2.json");
                if (!File.Exists(previous)) return false;
                json = File.ReadAllText(previous);
                return true;
            }
            catch (Exception e) { Debug.Log("[RENMETO] previous cache read fail " + e.Message); }
            return false;
        }
        private static bool TryGet(string tileId, out string json, bool allowStale)
        {
            json = null;
            try
            {
                string file = Path.Combine(GetRoot(), tileId + "_" + CacheVersion + ".json");
                if (File.Exists(file))
                {
                    FileInfo info = new FileInfo(file);
                    // Fresh means written less than 7 days ago, by local time.
                    if (allowStale || (DateTime.Now - info.LastWriteTime).TotalDays < 7)
                    {
                        json = File.ReadAllText(file);
                        PutMemory(tileId, json);
                        return true;
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache read fail " + e.Message); }
            return false;
        }

        private static bool TryGetLegacy(string tileId, out string json)
        {
            json = null;
            try
            {
                string file = Path.Combine(GetRoot(), tileId + ".json");
                if (File.Exists(file))
                {
                    json = File.ReadAllText(file);
                    PutMemory(tileId, json);
                    return true;
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] legacy cache read fail " + e.Message); }
            return false;
        }
        public static void Put(string tileId, string json)
        {
            PutMemory(tileId, json);
            try
            {
                string file = Path.Combine(GetRoot(), tileId + "_" + CacheVersion + ".json");
                // Writes to a temp file first so a failed write leaves the previous cache file
                // whole.
                string tmp = file + ".renmeto.tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(tmp, json);
                if (File.Exists(file))
                {
                    // File.Replace swaps in place; if it throws, the old file is deleted and the
                    // temp file moved in.
                    try { File.Replace(tmp, file, null); return; }
                    catch
                    {
                        File.Delete(file);
                        File.Move(tmp, file);
                        return;
                    }
                }
                File.Move(tmp, file);
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache write fail " + e.Message); }
        }
        public static void Invalidate(string tileId)
        {
            try
            {
                string file = Path.Combine(GetRoot(), tileId + "_" + CacheVersion + ".json");
                // Only the current-version and unversioned files are removed; a _v2 file stays and
                // can still be served as stale.
                string oldFile = Path.Combine(GetRoot(), tileId + ".json");
                if (File.Exists(file)) File.Delete(file);
                if (File.Exists(oldFile)) File.Delete(oldFile);
                lock (memoryLock) memory.Remove(tileId);
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache invalidate fail " + e.Message); }
        }
        public static void ClearOld()
        {
            try
            {
                var d = new DirectoryInfo(GetRoot());
                foreach (var f in d.GetFiles("*.json"))
                    if ((DateTime.Now - f.LastWriteTime).TotalDays > 30) f.Delete();
            }
            catch { }
        }
    }
}
