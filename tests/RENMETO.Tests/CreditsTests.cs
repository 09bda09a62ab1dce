/*
 * Runs the game through Start without a server to check the credits panel. It opens on a first
 * launch in any scene and stays single across scene reloads. It does not reopen on a later run and
 * answers only Alt+F9. Its don't-show-again button turns it off for good.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>The credits panel (job 9), from the start.</summary>
    public class CreditsTests
    {
        const string Panel = "[Window] Kerbal Civilization Project (RENMETO) - Credits & Attribution";

        [Theory]
        [InlineData("mainmenu")]
        [InlineData("spacecentre")]
        [InlineData("flight")]
        public void OnAFirstLaunchThePanelOpensOnce(string scene)
        {
            using (var game = new Start(server: false))
            {
                string first = game.Run("scene " + scene, "wait 0.5", "gui", "scene " + scene, "wait 0.5", "gui", "objects", "quit");
                // Splitting on the echoed gui command puts each gui dump in its own piece:
                // passes[1] is the first dump and passes[2] the second.
                string[] passes = first.Split("> gui");
                Assert.Contains(Panel, passes[1]);
                Assert.Contains("Kerbal Civilization Project uses OpenStreetMap data.", passes[1]);
                Assert.Contains(Panel, passes[2]);
                // Entering the scene twice must still leave a single credits object in the objects
                // listing.
                Assert.Single(Regex.Matches(first, "^RENMETO_Credits at", RegexOptions.Multiline));

                // A second run on the same folder counts as a later launch, so the panel stays
                // shut.
                string later = game.Run("scene " + scene, "wait 0.5", "gui", "quit");
                Assert.DoesNotContain(Panel, later);
            }
        }

        [Fact]
        public void AltF9TogglesThePanelAndDontShowAgainRemovesIt()
        {
            using (var game = new Start(server: false))
            {
                string output = game.Run("scene flight", "click Close", "gui", "key F9", "gui", "key LeftAlt F9", "gui",
                    "click Open OSM Copyright", "click Close (Don't show again)", "wait 0.5", "key LeftAlt F9", "gui", "quit");
                string[] passes = output.Split("> gui");
                Assert.DoesNotContain(Panel, passes[1]);
                // F9 alone does not reopen the closed panel; only Alt+F9, seen in passes[3], does.
                Assert.DoesNotContain(Panel, passes[2]);
                Assert.Contains(Panel, passes[3]);
                Assert.Contains("OpenURL: https://www.openstreetmap.org/copyright", output);
                Assert.DoesNotContain(Panel, passes[4]);
                // The don't-show-again choice outlasts the run because it is written to
                // PlayerPrefs.txt in the game folder.
                Assert.Contains("RENMETO_FirstLaunchDone", File.ReadAllText(Path.Combine(game.Folder, "PlayerPrefs.txt")));
            }
        }
    }
}
