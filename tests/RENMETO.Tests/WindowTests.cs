/*
 * Drives the toolbar window through script commands such as click and gui, then checks the printed
 * controls and the saved settings.cfg. Each test runs the program more than once on the same
 * folder, so a later run shows what an earlier run saved.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RENMETO.Tests
{
    /// <summary>The toolbar window: settings, language and reload (jobs 5, 6), from the start.</summary>
    public class WindowTests
    {
        [Fact]
        public void ChangedSettingsAreSavedReadBackAndSurviveADifficultySave()
        {
            using (var game = new Start(server: false))
            {
                game.Run("scene flight", "toolbar", "click +", "click Strict TLS (system CAs only)", "quit");
                // The clicks from the first run must already be written to settings.cfg by the
                // time the process quits.
                Assert.Contains("memoryCacheTiles = 104", game.Settings);
                Assert.Contains("strictTls = False", game.Settings);

                // This run changes tileCount through the difficulty command in the space centre
                // and waits 3.5 seconds before flight. The memoryCacheTiles and strictTls values
                // saved earlier must still be in the file afterwards and shown in the window.
                string output = game.Run("scene spacecentre", "difficulty tileCount=3", "wait 3.5",
                    "scene flight", "toolbar", "gui", "quit");
                Assert.Contains("tileCount = 3", game.Settings);
                Assert.Contains("memoryCacheTiles = 104", game.Settings);
                Assert.Contains("[Label] Memory tiles: 104", output);
                Assert.Contains("[Toggle] Strict TLS (system CAs only) = False", output);
            }
        }

        [Fact]
        public void TheLanguageButtonCyclesAutoEnglishChineseAndIsSaved()
        {
            using (var game = new Start(server: false))
            {
                string output = game.Run("scene flight", "toolbar", "gui", "click >", "gui", "click >", "gui", "quit");
                // Splitting on "> gui" makes passes[1] to passes[3] the three successive window
                // dumps, while passes[0] holds the text before the first dump.
                string[] passes = output.Split("> gui");
                Assert.Contains("[Label] Language: auto (en)", passes[1]);
                Assert.Contains("[Label] Language: en", passes[2]);
                Assert.Contains("[Label] 语言: zh-cn", passes[3]);
                Assert.Contains("[Button] 保存", passes[3]);
                Assert.Contains("[Label] 数据 © OpenStreetMap 贡献者。", passes[3]);
                Assert.Contains("language = zh-cn", game.Settings);

                // The language was saved as zh-cn, so one more ">" click wraps back to auto, and
                // auto is what gets saved.
                output = game.Run("scene flight", "toolbar", "click >", "gui", "quit");
                Assert.Contains("[Label] Language: auto (en)", output);
                Assert.Contains("language = auto", game.Settings);
            }
        }

        [Fact]
        public void ReloadRequeuesTheLoadedTiles()
        {
            using (var game = new Start())
            {
                string output = game.Run("vessel Earth 28.61 -80.81 120", "scene flight", "wait 10", "toolbar",
                    "click Reload and re-cache tiles", "wait 9", "quit");
                // The queued count must be a positive integer with no leading zero.
                Assert.Matches(@"reload queued [1-9]\d* tiles", output);
                string after = output.Substring(output.IndexOf("reload queued"));
                Assert.Contains("tile 2860_-8082_2000 built", after);
                // A reloaded tile that comes back empty waits out its back-off before the next fetch.
                var empty = Regex.Matches(after, @"tile (\S+) data blds=0 ").Select(m => m.Groups[1].Value).ToList();
                Assert.NotEmpty(empty);
                // No tile may show up twice among the empty-data lines after the reload, so no
                // empty tile is refetched within this run's nine-second wait.
                Assert.Equal(empty.Distinct().Count(), empty.Count);
            }
        }
    }
}
