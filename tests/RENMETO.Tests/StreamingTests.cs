/*
 * Runs the example program end to end and checks its printed log. The first test only loads the
 * flight scene with no server and looks for the startup line and each addon in the object dump.
 * The second test moves the vessel away and checks that the nearby tile is fetched and built, and
 * is later removed.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>Streaming the city around the active vessel (jobs 1, 14, 15, 16, 17), from the start.</summary>
    public class StreamingTests
    {
        [Fact]
        public void TheFlightSceneLoadsAndItsAddonsRun()
        {
            using (var game = new Start(server: false))
            {
                string output = game.Run("scene flight", "wait 1", "objects", "quit");
                Assert.Contains("[RENMETO] Kerbal Civilization Project started build", output);
                foreach (string addon in new[] { "RENMETOAddon", "MarsEasterEgg", "EveCityLightsFade", "RENMETO_Streamer" })
                    Assert.Matches(new Regex("^" + addon + " at", RegexOptions.Multiline), output);
            }
        }

        [Fact]
        public void TilesAroundTheVesselAreFetchedBuiltAndUnloadedWhenFar()
        {
            using (var game = new Start())
            {
                string output = game.Run("vessel Earth 28.61 -80.81 120", "scene flight", "wait 10", "objects",
                    "vessel Earth 28.80 -80.81 120", "wait 8", "objects", "quit");
                // The counts are the server's ways in the vessel's tile, less the underground lot and the part.
                Assert.Contains("tile 2860_-8082_2000 data blds=15 roads=8 parking=2", output);
                Assert.Contains("tile 2860_-8082_2000 built LOD=0 blds=15 roads=8/8", output);
                Assert.Contains("POST /api/interpreter 200", game.Server.Requests);
                // Splitting at the last "objects" command separates the dump taken before the
                // vessel moved from the dump taken after it. The tile and at least one mesh child
                // must appear in the first dump and must be gone from the second.
                int split = output.LastIndexOf("> objects");
                Assert.Matches(new Regex(@"^tile_2860_-8082_2000 at .*\n  \S+ at .* mesh \d+ verts", RegexOptions.Multiline), output.Substring(0, split));
                Assert.DoesNotContain("tile_2860_-8082_2000", output.Substring(split));
            }
        }
    }
}
