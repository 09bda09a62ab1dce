/*
 * Drives whole game runs through Start and its local server to check the on-disk tile cache. A
 * tile fetched once is written under PluginData/Cache and rebuilt from there when the server is
 * gone. A failing Overpass endpoint is backed off and the OSM map API serves the tile instead.
 * Stale files still serve offline, and the folder is swept by age and trimmed by size.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>The tile data cache, back-off and fallbacks (job 2), from the start.</summary>
    public class CacheTests
    {
        /// <summary>
        /// Puts a vessel on Earth, enters flight and waits ten seconds so the tile under it is
        /// fetched and built; tests run this same script more than once against one game folder.
        /// </summary>
        static readonly string[] Streaming = { "vessel Earth 28.61 -80.81 120", "scene flight", "wait 10", "quit" };

        [Fact]
        public void FetchedTilesAreCachedOnDiskAndReusedOffline()
        {
            using (var game = new Start())
            {
                // The first run must reach the server so that the cache file exists before going
                // offline.
                game.Run(Streaming);
                Assert.True(File.Exists(game.PluginData("Cache/2860_-8082_2000_v4.json")));
                game.Server.Stop();
                // With the server stopped and removed, every network call in the second run fails,
                // so the identical built line can only come from the cached file.
                game.Server = null;
                string offline = game.Run(Streaming);
                Assert.Contains("tile 2860_-8082_2000 built LOD=0 blds=15", offline);
            }
        }

        [Theory]
        [InlineData(429, "overpass 429 Too Many Requests url=https://overpass.private.coffee/api/interpreter Retry-After=2 backing off")]
        [InlineData(500, "overpass error HTTP/1.1 500 Internal Server Error code 500")]
        public void AFailingOverpassServerIsBackedOffAndTheOsmApiServesTheTile(int status, string logged)
        {
            using (var game = new Start())
            {
                // Every POST to the interpreter now answers with this status, while the map API
                // still answers 200, as the request log assertions show.
                game.Server.InterpreterStatus = status;
                // One tile at a time, so the first tile tries every endpoint itself.
                string output = game.Run(new[] { "difficulty maxConcurrentLoads=1" }.Concat(Streaming).ToArray());
                Assert.Contains(logged, output);
                // Both endpoints must appear in the server log: the interpreter with the failing
                // status, then the map API serving the tile.
                Assert.Contains("POST /api/interpreter " + status, game.Server.Requests);
                Assert.Contains("GET /api/0.6/map 200", game.Server.Requests);
                Assert.Contains("OSM map fallback tile 2860_-8082_2000 blds=15", output);
                Assert.Contains("tile 2860_-8082_2000 built LOD=0 blds=15", output);
            }
        }

        [Fact]
        public void OfflineAStaleTileIsUsedAndMonthOldFilesAreSwept()
        {
            using (var game = new Start())
            {
                game.Run(Streaming);
                string tile = game.PluginData("Cache/2860_-8082_2000_v4.json");
                // Ten days old is past the fresh limit but still usable offline; the 31-day file
                // written beside it is old enough to be swept.
                File.SetLastWriteTime(tile, DateTime.Now.AddDays(-10));
                string old = game.PluginData("Cache/2700_-8000_2000_v4.json");
                File.WriteAllText(old, "{}");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
                game.Server.Stop();
                game.Server = null;
                string offline = game.Run(Streaming);
                // A ten-day-old file is past the fresh limit, so the network is tried first.
                Assert.Contains("overpass error Cannot resolve destination host", offline);
                Assert.Contains("tile 2860_-8082_2000 built LOD=0 blds=15", offline);
                // The sweep goes by file age alone, since the month-old file is removed even
                // though it holds only an empty object.
                Assert.False(File.Exists(old));
            }
        }

        [Fact]
        public void TheDiskCacheIsTrimmedOldestFirstToItsLimit()
        {
            using (var game = new Start(server: false))
            {
                Directory.CreateDirectory(game.PluginData("Cache"));
                // The limit is 1 MB against three 400000-byte files: 1200000 bytes is over it, and
                // dropping the oldest leaves 800000, which is under it.
                File.WriteAllText(game.PluginData("settings.cfg"), "RENMETOSettings\n{\n\tdiskCacheMb = 1\n}\n");
                for (int i = 0; i < 3; i++)
                {
                    string file = game.PluginData("Cache/270" + i + "_-8000_2000_v4.json");
                    File.WriteAllText(file, new string(' ', 400000));
                    // i=0 gets an age of three days and i=2 an age of one day, so 2700 is the
                    // oldest and must go while the newest, 2702, stays.
                    File.SetLastWriteTime(file, DateTime.Now.AddDays(-3 + i));
                }
                game.Run("scene flight", "wait 1", "quit");
                Assert.False(File.Exists(game.PluginData("Cache/2700_-8000_2000_v4.json")));
                Assert.True(File.Exists(game.PluginData("Cache/2702_-8000_2000_v4.json")));
            }
        }
    }
}
