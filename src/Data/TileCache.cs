/*
 * Caches raw tile JSON, keyed by the strings TileId builds, in two bounded in-memory LRU maps and
 * a disk folder. Each LRU pairs a value dictionary with a linked list ordered oldest-first and a
 * node dictionary for O(1) moves, each under its own lock; Touch moves a key to the tail and Trim
 * evicts from the head. TryGet accepts only current-format files under seven days old, while
 * TryGetStale falls back to older copies of any age; current-format and unsuffixed hits are copied
 * into memory. Every 64th Put schedules a size sweep on the thread pool, and ClearOld removes
 * files older than 30 days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace RENMETO.Data
{
    // =====================================================================
    // TileCache - three tiers, fastest first.
    //
    //   1. MEMORY   in-process LRU of the raw JSON, plus a separate LRU of
    //               parsed tiles. Answers repeat requests with no disk touch.
    //   2. DISK     one file per tile, keyed by (lat,lon,size), under the
    //               game's PluginData folder. Trimmed to a size limit and
    //               swept of files older than 30 days.
    //   3. NETWORK  Overpass. The caller decides whether to even attempt this.
    // =====================================================================
    public static class TileCache
    {
        // Suffix of the current on-disk format. Older files (_v2 and unsuffixed)
        // are still read as stale fallbacks and self-clean via ClearOld (30d).
        private const string CacheVersion = "v4";
        /// <summary>
        /// These are defaults until Configure clamps new values in. A disk limit of 0 turns off
        /// both size sweeps.
        /// </summary>
        private static int maxMemoryTiles = 96;
        private static int maxParsedTiles = 40;
        private static int maxDiskMb = 512;
        /// <summary>
        /// Resolved once by GetRoot and then reused for the life of the process.
        /// </summary>
        private static string cacheRoot = null;
        private static readonly object memoryLock = new object();
        private static readonly object parsedLock = new object();
        /// <summary>
        /// The three raw-JSON structures change together under memoryLock, so a key is in memory
        /// exactly when it has a list node; the parsed structures below keep the same rule under
        /// parsedLock.
        /// </summary>
        private static readonly Dictionary<string, string> memory = new Dictionary<string, string>();
        private static readonly Dictionary<string, LinkedListNode<string>> memoryNodes = new Dictionary<string, LinkedListNode<string>>();
        private static readonly LinkedList<string> memoryLru = new LinkedList<string>();
        private static readonly Dictionary<string, ParsedTile> parsedMemory = new Dictionary<string, ParsedTile>();
        private static readonly Dictionary<string, LinkedListNode<string>> parsedNodes = new Dictionary<string, LinkedListNode<string>>();
        private static readonly LinkedList<string> parsedLru = new LinkedList<string>();
        /// <summary>
        /// Counts Put calls toward the next disk sweep.
        /// </summary>
        private static int putSinceSweep = 0;

        /// <summary>
        /// Falls back to a KSP folder in the system temp path when the application root is empty. A
        /// failed directory creation is ignored here.
        /// </summary>
        private static string GetRoot()
        {
            if (cacheRoot != null) return cacheRoot;
            string root = KSPUtil.ApplicationRootPath;
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "KSP");
            cacheRoot = Path.Combine(root, "GameData/RENMETO/PluginData/Cache");
            try { Directory.CreateDirectory(cacheRoot); } catch { }
            return cacheRoot;
        }

        /// <summary>
        /// Clamps the memory tier to 8–512 entries and the parsed tier to 4–256, and floors the
        /// disk limit at 0; for example, (1000, 2, -5) gives 512, 4 and 0. Both memory tiers are
        /// trimmed at once so a lower cap takes effect immediately, while the disk limit applies at
        /// the next sweep.
        /// </summary>
        public static void Configure(int memoryTiles, int parsedTiles, int diskCacheMb)
        {
            maxMemoryTiles = Math.Max(8, Math.Min(512, memoryTiles));
            maxParsedTiles = Math.Max(4, Math.Min(256, parsedTiles));
            maxDiskMb = Math.Max(0, diskCacheMb);
            try
            {
                lock (memoryLock) TrimMemoryUnlocked();
                lock (parsedLock) TrimParsedUnlocked();
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache configure fail " + e.Message); }
        }

        public static int GetMemoryTiles()
        {
            return maxMemoryTiles;
        }

        public static int GetParsedTiles()
        {
            return maxParsedTiles;
        }

        public static int GetDiskLimitMb()
        {
            return maxDiskMb;
        }

        /// <summary>
        /// An empty id, a missing entry or any exception gives false. A hit becomes the most
        /// recently used parsed tile.
        /// </summary>
        public static bool TryGetParsed(string tileId, out ParsedTile parsed)
        {
            parsed = null;
            try
            {
                lock (parsedLock)
                {
                    if (!string.IsNullOrEmpty(tileId) && parsedMemory.TryGetValue(tileId, out parsed) && parsed != null)
                    {
                        TouchParsedUnlocked(tileId);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Replacing an existing id refreshes its recency, and the oldest entries beyond
        /// maxParsedTiles are dropped.
        /// </summary>
        public static void PutParsed(string tileId, ParsedTile parsed)
        {
            if (string.IsNullOrEmpty(tileId) || parsed == null) return;
            try
            {
                lock (parsedLock)
                {
                    parsedMemory[tileId] = parsed;
                    TouchParsedUnlocked(tileId);
                    TrimParsedUnlocked();
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes only the parsed entry; the raw JSON in memory and on disk stays.
        /// </summary>
        public static void RemoveParsed(string tileId)
        {
            try
            {
                if (string.IsNullOrEmpty(tileId)) return;
                lock (parsedLock)
                {
                    parsedMemory.Remove(tileId);
                    LinkedListNode<string> node;
                    if (parsedNodes.TryGetValue(tileId, out node))
                    {
                        parsedLru.Remove(node);
                        parsedNodes.Remove(tileId);
                    }
                }
            }
            catch { }
        }

        // Quantise to 0.01 deg (~1.1 km N/S) so requests within the same cell share a
        // cache entry. Anything finer makes every nudge across a boundary a fresh
        // Overpass pull and the cache never warms up.
        public static string TileId(double lat, double lon, double sizeM)
        {
            // Floor keeps negative coordinates in their own cells, and the size is truncated. For
            // example, (28.5321, -80.6605, 2000.7) gives 2853, -8067 and 2000, producing
            // '2853_-8067_2000'. Without Floor, -0.005 and 0.005 would share cell 0.
            int latKey = (int)Math.Floor(lat * 100.0);
            int lonKey = (int)Math.Floor(lon * 100.0);
            return latKey.ToString() +
                "_" +
                lonKey.ToString() +
                "_" +
                ((int)sizeM).ToString();
        }

        /// <summary>
        /// Checks memory first, then a current-format disk file younger than seven days. No stale
        /// or older-format copy is used here.
        /// </summary>
        public static bool TryGet(string tileId, out string json)
        {
            if (TryGetMemory(tileId, out json)) return true;
            return TryGet(tileId, out json, false);
        }

        /// <summary>
        /// An entry holding an empty string counts as a miss, and a hit refreshes its recency.
        /// </summary>
        public static bool TryGetMemory(string tileId, out string json)
        {
            lock (memoryLock)
            {
                bool found = memory.TryGetValue(tileId, out json) && !string.IsNullOrEmpty(json);
                if (found) TouchMemoryUnlocked(tileId);
                return found;
            }
        }

        /// <summary>
        /// Empty ids and empty JSON are ignored, which keeps empty text out of the memory tier.
        /// </summary>
        public static void PutMemory(string tileId, string json)
        {
            if (string.IsNullOrEmpty(tileId) || string.IsNullOrEmpty(json)) return;
            lock (memoryLock)
            {
                memory[tileId] = json;
                TouchMemoryUnlocked(tileId);
                TrimMemoryUnlocked();
            }
        }

        // Offline fallback: serve an expired copy rather than nothing.
        public static bool TryGetStale(string tileId, out string json)
        {
            if (TryGetCurrentStale(tileId, out json)) return true;   // current-version file, any age
            if (TryGetPrevious(tileId, out json)) return true;        // v2 file from last release
            return TryGetLegacy(tileId, out json);                    // oldest format
        }

        /// <summary>
        /// Reads the current-format file regardless of age and promotes it to memory on a hit.
        /// </summary>
        public static bool TryGetCurrentStale(string tileId, out string json)
        {
            return TryGet(tileId, out json, true);
        }

        /// <summary>
        /// Reads the _v2 file at any age. Unlike the other disk reads, a hit here is not copied
        /// into memory.
        /// </summary>
        private static bool TryGetPrevious(string tileId, out string json)
        {
            json = null;
            try
            {
                string path = Path.Combine(GetRoot(), tileId + "_v2.json");
                if (!File.Exists(path)) return false;
                json = File.ReadAllText(path);
                return true;
            }
            catch (Exception e) { Debug.Log("[RENMETO] previous cache read fail " + e.Message); }
            return false;
        }

        /// <summary>
        /// When allowStale is false, the last write must be less than seven days ago in local time.
        /// A hit is also placed in memory, so the next TryGet is answered there.
        /// </summary>
        private static bool TryGet(string tileId, out string json, bool allowStale)
        {
            json = null;
            try
            {
                string path = Path.Combine(GetRoot(), tileId + "_" + CacheVersion + ".json");
                if (File.Exists(path))
                {
                    FileInfo info = new FileInfo(path);
                    if (allowStale || (DateTime.Now - info.LastWriteTime).TotalDays < 7.0)
                    {
                        json = File.ReadAllText(path);
                        PutMemory(tileId, json);
                        return true;
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache read fail " + e.Message); }
            return false;
        }

        /// <summary>
        /// Reads the unsuffixed file at any age and copies it into memory on a hit.
        /// </summary>
        private static bool TryGetLegacy(string tileId, out string json)
        {
            json = null;
            try
            {
                string legacyPath = Path.Combine(GetRoot(), tileId + ".json");
                if (File.Exists(legacyPath))
                {
                    json = File.ReadAllText(legacyPath);
                    PutMemory(tileId, json);
                    return true;
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] legacy cache read fail " + e.Message); }

            return false;
        }

        // Atomic write: the JSON goes to a temp file first and then replaces the
        // cached file, so a crash mid-write never leaves a truncated cache entry.
        public static void Put(string tileId, string json)
        {
            // Memory is updated before the disk write, so the tile is still served from memory if
            // the write fails. The sweep counter advances on every call.
            PutMemory(tileId, json);
            MaybeSweepDisk();

            try
            {
                string path = Path.Combine(GetRoot(), tileId + "_" + CacheVersion + ".json");
                string tmp = path + ".renmeto.tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(tmp, json);
                if (File.Exists(path))
                {
                    // File.Replace with no backup swaps the files in one step. If it throws, the
                    // old file is deleted and the temp file is moved into place.
                    try { File.Replace(tmp, path, null); }
                    catch { File.Delete(path); File.Move(tmp, path); }
                }
                else File.Move(tmp, path);
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache write fail " + e.Message); }
        }

        /// <summary>
        /// Deletes the current-format and unsuffixed files and the raw memory entry. The _v2 file
        /// and any parsed tile remain, so TryGetStale and TryGetParsed can still answer;
        /// RemoveParsed clears the parsed tile.
        /// </summary>
        public static void Invalidate(string tileId)
        {
            try
            {
                string path = Path.Combine(GetRoot(), tileId + "_" + CacheVersion + ".json");
                string legacyPath = Path.Combine(GetRoot(), tileId + ".json");
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(legacyPath)) File.Delete(legacyPath);
                lock (memoryLock)
                {
                    memory.Remove(tileId);
                    LinkedListNode<string> node;
                    if (memoryNodes.TryGetValue(tileId, out node))
                    {
                        memoryLru.Remove(node);
                        memoryNodes.Remove(tileId);
                    }
                }
            }
            catch (Exception e) { Debug.Log("[RENMETO] cache invalidate fail " + e.Message); }
        }

        /// <summary>
        /// Moves the key to the tail, the most recent end, creating its node if needed. Callers
        /// hold memoryLock.
        /// </summary>
        private static void TouchMemoryUnlocked(string tileId)
        {
            LinkedListNode<string> node;
            if (memoryNodes.TryGetValue(tileId, out node)) memoryLru.Remove(node);
            memoryNodes[tileId] = memoryLru.AddLast(tileId);
        }

        /// <summary>
        /// Evicts from the head, the least recent end, until the count is within the cap.
        /// </summary>
        private static void TrimMemoryUnlocked()
        {
            while (memoryLru.Count > maxMemoryTiles)
            {
                LinkedListNode<string> node = memoryLru.First;
                if (node == null) break;
                string key = node.Value;
                memoryLru.RemoveFirst();
                memoryNodes.Remove(key);
                memory.Remove(key);
            }
        }

        /// <summary>
        /// Same tail move for the parsed tier; callers hold parsedLock.
        /// </summary>
        private static void TouchParsedUnlocked(string tileId)
        {
            LinkedListNode<string> node;
            if (parsedNodes.TryGetValue(tileId, out node)) parsedLru.Remove(node);
            parsedNodes[tileId] = parsedLru.AddLast(tileId);
        }

        private static void TrimParsedUnlocked()
        {
            while (parsedLru.Count > maxParsedTiles)
            {
                LinkedListNode<string> node = parsedLru.First;
                if (node == null) break;
                string key = node.Value;
                parsedLru.RemoveFirst();
                parsedNodes.Remove(key);
                parsedMemory.Remove(key);
            }
        }

        /// <summary>
        /// Totals every *.json file, older formats included. If the total is under the limit and
        /// aggressive is false, it returns. Otherwise it deletes the oldest-written files first
        /// until the total is at most 85% of the limit. For example, a 512 MB limit gives a 435.2
        /// MB target, so a 600 MB folder loses its oldest files until it reaches that target or
        /// less.
        /// </summary>
        public static void EnforceDiskLimit(bool aggressive)
        {
            if (maxDiskMb <= 0) return;
            try
            {
                DirectoryInfo dir = new DirectoryInfo(GetRoot());
                FileInfo[] files = dir.GetFiles("*.json");
                long limit = (long)maxDiskMb * 1024L * 1024L;
                long total = 0;
                foreach (FileInfo file in files) total += file.Length;
                if (total <= limit && !aggressive) return;
                Array.Sort(files, delegate (FileInfo a, FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
                long target = (long)(limit * 0.85);
                foreach (FileInfo file in files)
                {
                    if (total <= target && !aggressive) break;
                    try
                    {
                        long len = file.Length;
                        file.Delete();
                        total -= len;
                    }
                    catch { }
                    // aggressive only guarantees that the first, oldest file is deleted. It is
                    // cleared after one pass, even when the delete fails, so below the target the
                    // loop then stops.
                    aggressive = false;
                }
                Debug.Log("[RENMETO] disk cache trimmed to " + (total / 1048576L) + " MB / " + files.Length + " files scanned");
            }
            catch (Exception e) { Debug.Log("[RENMETO] disk cache sweep fail " + e.Message); }
        }

        /// <summary>
        /// Every 64th call queues EnforceDiskLimit(false) on the thread pool and resets the count,
        /// while calls 1–63 return at once. Nothing is counted or queued when the disk limit is 0.
        /// </summary>
        private static void MaybeSweepDisk()
        {
            if (maxDiskMb <= 0) return;
            putSinceSweep++;
            if (putSinceSweep < 64) return;
            putSinceSweep = 0;
            ThreadPool.QueueUserWorkItem(delegate { EnforceDiskLimit(false); });
        }

        public static void ClearOld()
        {
            try
            {
                // If the folder cannot be listed, the sweep ends without logging.
                DirectoryInfo dir = new DirectoryInfo(GetRoot());
                FileInfo[] files = dir.GetFiles("*.json");
                foreach (FileInfo file in files)
                {
                    // Local write time, over every format, including _v2 and unsuffixed files.
                    // This is how old formats leave the disk.
                    // A file that cannot be deleted is skipped so the rest are still swept.
                    if ((DateTime.Now - file.LastWriteTime).TotalDays > 30) try { file.Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the 30-day sweep before the size trim on a thread-pool thread, so expired files are
        /// already gone when the size total is taken.
        /// </summary>
        public static void ClearOldAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                ClearOld();
                EnforceDiskLimit(false);
            });
        }
    }
}
