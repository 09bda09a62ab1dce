/*
 * Runs the game through Start to check landmark models. Beagle 2 spawns at its Mars site with no
 * city streaming there, and is gone after returning to Earth. A model.obj under
 * PluginData/Models/beagle2 replaces the built-in mesh, scaled by its cfg scale times the window
 * scale. The landmarks window reports each model's status.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>Landmark models and Beagle 2 (jobs 7, 8, 15), from the start.</summary>
    public class LandmarkTests
    {
        /// <summary>
        /// A unit cube in OBJ text has eight shared vertices and twelve triangles; built with
        /// unshared corners it becomes the 36 vertices the tests expect.
        /// </summary>
        const string Cube = "v 0 0 0\nv 1 0 0\nv 1 0 1\nv 0 0 1\nv 0 1 0\nv 1 1 0\nv 1 1 1\nv 0 1 1\n" +
            "f 1 2 3\nf 1 3 4\nf 5 7 6\nf 5 8 7\nf 1 5 6\nf 1 6 2\nf 2 6 7\nf 2 7 3\nf 3 7 8\nf 3 8 4\nf 4 8 5\nf 4 5 1\n";

        [Fact]
        public void OnMarsBeagle2StandsAtItsSiteAndNoCityStreams()
        {
            using (var game = new Start())
            {
                string output = game.Run("vessel Mars 11.5265 90.4295 0", "scene flight", "wait 1.5", "objects",
                    "vessel Earth 28.61 -80.81 120", "wait 1", "objects", "quit");
                Assert.Contains("Beagle 2 spawned on Mars at 11.5265 N, 90.4295 E", output);
                // Everything before the switch back to Earth is the Mars part of the log.
                int back = output.IndexOf("> vessel Earth");
                string onMars = output.Substring(0, back);
                // The landmark must sit at its parent's origin, with -?0.0 allowing negative zero,
                // and carry a baked mesh child.
                Assert.Matches(new Regex(@"^  lm_beagle2 at \((-?0\.0, ){2}-?0\.0\)\n    baked_0 .* mesh \d+ verts", RegexOptions.Multiline), onMars);
                // No tile is queued on Mars, so no city streams there.
                Assert.DoesNotContain("queued", onMars);
                Assert.DoesNotContain("lm_beagle2", output.Substring(back));
            }
        }

        [Fact]
        public void APlayersModelReplacesTheBuiltInOneWithItsCfgAndWindowScale()
        {
            using (var game = new Start(server: false))
            {
                Directory.CreateDirectory(game.PluginData("Models/beagle2"));
                File.WriteAllText(game.PluginData("Models/beagle2/model.obj"), Cube);
                File.WriteAllText(game.PluginData("Models/beagle2/model.cfg"), "scale = 2\n");
                string output = game.Run("scene flight", "toolbar", "click Beagle 2", "click + 4", "click + 4", "click Apply",
                    "vessel Mars 11.5265 90.4295 0", "wait 1.5", "objects", "quit");
                Assert.Contains("MODEL", game.Settings);
                // The window scale is stored as 1.1, or as 1.0999 when the float prints that way;
                // multiplied by the cfg scale of 2 it gives the 2.20 in the log.
                Assert.Matches(@"scale = 1\.(1|0999)", game.Settings);
                Assert.Contains("beagle2 verts=36 scale=2.20", output);
                Assert.Matches(new Regex(@"^  lm_beagle2_ext at .* mesh 36 verts 12 tris", RegexOptions.Multiline), output);
            }
        }

        [Fact]
        public void TheWindowListsEachLandmarkWithItsModelStatus()
        {
            using (var game = new Start(server: false))
            {
                string output = game.Run("scene flight", "toolbar", "gui", "click Beagle 2", "text nothere.obj", "click Apply", "gui", "quit");
                string[] passes = output.Split("> gui");
                // With no file present the model is reported as built-in; after a path that does
                // not exist is typed and applied, it is reported as missing.
                Assert.Contains("[Button] Beagle 2\n  [Label] built-in", passes[1]);
                Assert.Contains("[Label] missing: nothere.obj", passes[2]);

                Directory.CreateDirectory(game.PluginData("Models/beagle2"));
                File.WriteAllText(game.PluginData("Models/beagle2/model.obj"), Cube);
                // Clear drops the typed path, so the model.obj in the beagle2 folder is picked up;
                // toggling External landmark models then turns external models off.
                output = game.Run("scene flight", "toolbar", "click Beagle 2", "click Clear", "gui", "click External landmark models", "gui", "quit");
                passes = output.Split("> gui");
                Assert.Contains("[Label] external: model.obj", passes[1]);
                Assert.Contains("[Label] external models off", passes[2]);
            }
        }
    }
}
