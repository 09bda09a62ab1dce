/*
 * Checks how the built city reacts to its surroundings: solar flux, altitude, a texture pack, a
 * scale config, the runway area, a floating-origin shift and leaving the scene. Most tests start
 * with the Streamed commands, which place the vessel, enter flight and wait for tiles, and then
 * add their own commands through Script. The tests that need map data start a Server, and the
 * altitude test runs without one.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>What the city does with the world around it (jobs 10-14, 16, 17), from the start.</summary>
    public class WorldTests
    {
        const string Streamed = "vessel Earth 28.61 -80.81 120\nscene flight\nwait 10";

        /// <summary>
        /// The prefix and the extra commands are joined with newlines and then split again. For
        /// example, Script("quit") gives four lines: the three from Streamed followed by quit.
        /// </summary>
        static string[] Script(params string[] more) { return (Streamed + "\n" + string.Join("\n", more)).Split('\n'); }

        [Fact]
        public void NightLightsFollowTheVesselsSolarFlux()
        {
            using (var game = new Start())
            {
                string output = game.Run(Script("objects", "flux 20", "wait 3", "objects", "quit"));
                // Nothing printed before the flux command may mention emission. After it, some
                // baked object must report an emission value between 0.1 and 0.9.
                int night = output.IndexOf("> flux 20");
                Assert.DoesNotContain("emission", output.Substring(0, night));
                Assert.Matches(@"baked_\d+ at .*emission \(0\.[1-9]", output.Substring(night));

                // A city built after nightfall lights its windows too.
                output = game.Run("vessel Earth 28.61 -80.81 120", "flux 20", "scene flight", "wait 10", "objects", "quit");
                // Here the flux is set before the flight scene loads, so the pattern also accepts
                // an emission value of 1 or more.
                Assert.Matches(@"baked_\d+ at .*emission \((0\.[1-9]|1\.)", output);
            }
        }

        [Fact]
        public void EveCityLightsFadeWithAltitude()
        {
            using (var game = new Start(server: false))
            {
                // The same position is dumped at 2000 m and at 8500 m. The overlay opacity is
                // expected to be 0.00 at the lower altitude and 0.50 at the higher one.
                string output = game.Run("vessel Earth 28.61 -80.81 2000", "scene flight", "eve", "wait 1", "objects",
                    "vessel Earth 28.61 -80.81 8500", "wait 1", "objects", "quit");
                Assert.Contains("[EVE/TerrainCityLight color (1.00, 1.00, 1.00) opacity 0.00]", output);
                Assert.Contains("[EVE/TerrainCityLight color (1.00, 1.00, 1.00) opacity 0.50]", output);
            }
        }

        [Fact]
        public void TexturePackImagesReplaceTheDrawnFacades()
        {
            using (var game = new Start())
            {
                Directory.CreateDirectory(game.PluginData("Textures"));
                // The pack image is placed in PluginData/Textures before the run. The dump must
                // report a 3x2 texture on a baked object and no normal map anywhere.
                File.WriteAllBytes(game.PluginData("Textures/facade.png"), Convert.FromBase64String(
                    "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGM4kWIEQQxwFgBVoAg1rtvKGQAAAABJRU5ErkJggg=="));
                string output = game.Run(Script("objects", "quit"));
                Assert.Matches(@"baked_\d+ at .* texture 3x2\]", output);
                Assert.DoesNotContain("normal map", output);

                // Overwriting settings.cfg with texturePack = False switches the pack off, so the
                // same image must not be used in the next run.
                File.WriteAllText(game.PluginData("settings.cfg"), "RENMETOSettings\n{\n\ttexturePack = False\n}\n");
                output = game.Run(Script("objects", "quit"));
                Assert.DoesNotContain("texture 3x2", output);
            }
        }

        [Fact]
        public void TheSolConfigsScaleShrinksTheTiles()
        {
            using (var game = new Start())
            {
                Directory.CreateDirectory(Path.Combine(game.Folder, "GameData/Sol-Configs"));
                File.WriteAllText(Path.Combine(game.Folder, "GameData/Sol-Configs/Sol-Configuration.cfg"),
                    "SOL\n{\n\tSystemScale = Quarter // a quarter of real size\n}\n");
                string output = game.Run(Script("quit"));
                // The log must show the Quarter scale as a factor of 0.250.
                Assert.Contains("scale=Quarterx0.250", output);
                // A tile's 2000 scaled metres span four times the degrees, so one tile holds the area.
                Assert.Contains("queued 1 tiles at 28.6100,-80.8100 load=2000m", output);
                Assert.Contains("tile 2859_-8085_2000 built LOD=0 blds=17", output);
            }
        }

        [Fact]
        public void TheKscRunwayIsKeptClear()
        {
            using (var game = new Start())
            {
                string output = game.Run("vessel Earth 28.5320733 -80.66050991 80", "scene flight", "wait 9", "objects", "quit");
                // The runway tile's data still contains buildings and a road, yet no mesh is built
                // and no tile object appears in the dump.
                Assert.Contains("tile 2853_-8066_2000 data blds=2 roads=1", output);
                Assert.Contains("tile 2853_-8066_2000 built no meshes", output);
                Assert.DoesNotMatch(new Regex("^tile_2853", RegexOptions.Multiline), output);
            }
        }

        [Fact]
        public void TilesStayAnchoredThroughAFloatingOriginShift()
        {
            using (var game = new Start())
            {
                // The tile's printed position must be exactly the same before and after a shift of
                // 100 along x.
                string output = game.Run(Script("objects", "shift 100 0 0", "wait 1", "objects", "quit"));
                var before = Regex.Match(output, @"^tile_2860_-8082_2000 at \(.*\)$", RegexOptions.Multiline);
                var after = Regex.Match(output.Substring(output.IndexOf("> shift")), @"^tile_2860_-8082_2000 at \(.*\)$", RegexOptions.Multiline);
                Assert.True(before.Success && after.Success, output);
                Assert.Equal(before.Value, after.Value);
            }
        }

        [Fact]
        public void LeavingTheFlightSceneRemovesTheCity()
        {
            using (var game = new Start())
            {
                // After switching to the space centre, the dump must contain no tile objects and
                // neither the streamer nor the addon.
                string output = game.Run(Script("scene spacecentre", "objects", "quit"));
                string after = output.Substring(output.IndexOf("> scene spacecentre"));
                Assert.DoesNotContain("tile_", after);
                Assert.DoesNotContain("RENMETO_Streamer", after);
                Assert.DoesNotContain("RENMETOAddon", after);
            }
        }
    }
}
