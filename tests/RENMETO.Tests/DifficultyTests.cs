/*
 * Sets difficulty values through the game script and checks three things. The space-centre scene
 * writes them to settings.cfg, a loaded save's values win over later changes, and tile detail
 * falls with distance only while LOD is on.
 */
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>Difficulty settings and level of detail (jobs 3, 4), from the start.</summary>
    public class DifficultyTests
    {
        [Fact]
        public void TheSpaceCentreWatcherMirrorsChangedValuesToSettingsCfg()
        {
            using (var game = new Start(server: false))
            {
                // The 3.5-second wait gives the watcher time to notice the change and write it
                // out; maxConcurrentLoads is stored under the key maxLoads.
                game.Run("scene spacecentre", "wait 1", "difficulty tileCount=3 lodEnabled=False maxConcurrentLoads=4 lodStartDistance=900", "wait 3.5", "quit");
                Assert.Contains("tileCount = 3", game.Settings);
                Assert.Contains("lodEnabled = False", game.Settings);
                Assert.Contains("maxLoads = 4", game.Settings);
                Assert.Contains("lodStartDistance = 900", game.Settings);
            }
        }

        [Fact]
        public void ASavedGamesValuesDriveTheFlightScene()
        {
            using (var game = new Start(server: false))
            {
                string output = game.Run("difficulty tileCount=3", "savegame a.sfs", "difficulty tileCount=9",
                    "loadgame a.sfs", "vessel Earth 28.61 -80.81 120", "scene flight", "wait 2", "quit");
                // tiles=3 shows that the value from a.sfs replaced the later 9, and the assertions
                // expect nine tiles queued under it.
                Assert.Contains("tiles=3", output);
                Assert.Contains("queued 9 tiles", output);
            }
        }

        [Fact]
        public void DetailDropsWithDistanceFromTheLodStartDistanceAndNotWithLodOff()
        {
            using (var game = new Start())
            {
                string near = game.Run("difficulty lodStartDistance=500", "vessel Earth 28.61 -80.81 120", "scene flight", "wait 10", "quit");
                // With a 500 m start distance, the 2860 tile already drops to LOD 1 and the
                // farther 2862 tile drops to LOD 2.
                Assert.Contains("tile 2860_-8082_2000 built LOD=1", near);
                Assert.Contains("tile 2862_-8082_2000 built LOD=2", near);

                string off = game.Run("difficulty lodStartDistance=500 lodEnabled=False", "vessel Earth 28.61 -80.81 120", "scene flight", "wait 10", "quit");
                // At the same start distance with LOD off, both tiles are built at full detail,
                // LOD=0.
                Assert.Contains("tile 2860_-8082_2000 built LOD=0", off);
                Assert.Contains("tile 2862_-8082_2000 built LOD=0", off);
            }
        }
    }
}
