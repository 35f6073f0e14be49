/*
 * Plays the built host's Game scene and checks what the player sees: the Boss HP dialogue, the day
 * banner, the play area, the BGM cues and the hitbox line counts. Each check reads the printed
 * screens, the cue lines or the saved prefs.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests
{
    // J18-J21 from the host's Game scene: the combat event of Resources/Bosses/BossData (Boss HP <= 90 %), the day
    // banner and the play area synced from the background, the BGM cues, the hitbox lines.
    public sealed class PresentationTests
    {
        /// <summary>
        /// Reads the hitbox line count a screen prints; the parse throws if the screen has no such
        /// line.
        /// </summary>
        private static int Lines(string screen) => int.Parse(Regex.Match(screen, @"lines drawn: (\d+)").Groups[1].Value);

        [Fact]
        public void J18_TheBossHpTriggerOpensTheDialogueWhichHoldsTheFightUntilItEndsAndNeverOpensAgain()
        {
            // Space is held so the boss takes damage, and by 100 frames the 90% trigger has fired.
            // The screen 30 frames later checks that the fight is held.
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + "}").Run("Game", "down Space", "wait 100", "screen", "wait 30", "screen",
                "press Z", "screen", "press Tab", "wait 30", "screen");
            // The same data folder is reused, so the viewed event id saved by the first run is
            // loaded and the dialogue does not open.
            HostRun again = new HostRun(run.DataDir).Run("Game", "down Space", "wait 100", "screen");
            string[] screens = GameTests.Screens(run);

            Assert.Contains("Boss\nYou drew first blood. Again.", screens[0]);
            Assert.Contains("ボス 90%", screens[0]);
            // The screen is identical after 30 frames while the dialogue is open, so the fight is
            // paused.
            Assert.Equal(screens[0], screens[1]);
            Assert.Contains("Swordswoman\nThen this loop ends differently.", screens[2]);
            Assert.DoesNotContain("Swordswoman", screens[3]);
            Assert.Contains("ボム 3", screens[3]);
            // Boss HP between 10% and 89% shows the fight went on once the dialogue closed.
            Assert.Matches(@"ボス [1-8]\d%", screens[3]);
            // The shown event is recorded by its id in the viewed list.
            Assert.Equal("combat_boss_hp_90", run.Pref("game.combat_event.viewed_ids"));
            Assert.DoesNotContain("First Blood", again.Output);
            Assert.Matches(@"ボス [1-8]\d%", again.LastScreen);
        }

        [Fact]
        public void J19_ThePlayAreaIsTheBackgroundSpritesAndTheEffectsRunWithoutErrors()
        {
            // The background is 6.4 units wide: from its left edge, 32 frames right (3.2 units) is under the boss.
            HostRun run = GameTests.Game("", "down Space", "down A", "wait 60", "up A", "wait 30", "screen",
                "down D", "wait 32", "up D", "wait 40", "screen", "press Z", "wait 200", "screen");
            string[] screens = GameTests.Screens(run);

            // HP falls between the two screens after the player moves 3.2 units from the left edge
            // to sit under the boss.
            Assert.True(GameTests.BossPercent(screens[1]) < GameTests.BossPercent(screens[0]));
            Assert.Contains("ラン失敗", screens[2]);
            Assert.DoesNotContain("[Exception]", run.Output);
        }

        [Fact]
        public void J19_ARunStartedFromMetaHubShowsItsDayThenTheBannerFades()
        {
            // No loop count is seeded, so the banner shows day 1.
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + "}").Run("MetaHub", "wait 2", "click 次のループへ", "wait 1", "screen", "wait 150", "screen");

            Assert.Contains("1日目", GameTests.Screens(run)[0]);
            // 150 frames later the banner is gone.
            Assert.DoesNotContain("1日目", run.LastScreen);
        }

        [Fact]
        public void J20_BgmCuesFollowThePhasesThenTheResult()
        {
            HostRun kill = GameTests.Game("", GameTests.BossKill);
            HostRun defeat = GameTests.Game("", "wait 130");
            // Keeps the letter and digit at the start of each cue name, in print order.
            string Cues(HostRun run) => string.Join(" ", Regex.Matches(run.Output, @"cue '(\w\d)").Select(m => m.Groups[1].Value));

            // A kill plays three boss cues and then E2, while a loss after 130 frames plays only
            // B1 and E1.
            Assert.Equal("B1 B2 B3 E2", Cues(kill));
            Assert.Equal("B1 E1", Cues(defeat));
        }

        [Fact]
        public void J21_EachFightFrameDrawsThePlayerTheEnemiesAndTheBulletsHitboxes()
        {
            // The player's and the boss's circles are 20 lines each, a bullet's cross 2.
            HostRun run = GameTests.Game("", "wait 1", "screen", "down Space", "wait 10", "screen", "up Space", "wait 200", "screen");
            string[] screens = GameTests.Screens(run);

            // 42 = 20 for the player + 20 for the boss + 2, which is one bullet's cross.
            Assert.Equal(42, Lines(screens[0]));
            Assert.True(Lines(screens[1]) > 42);
            // Above the 40 lines of the two circles, lines come in twos, one cross per bullet.
            Assert.Equal(0, (Lines(screens[1]) - 40) % 2);
            Assert.Contains("ラン失敗", screens[2]);
            // Once the run has failed, no hitbox lines are drawn.
            Assert.Equal(0, Lines(screens[2]));
        }
    }
}
