/*
 * Scripted host runs start at Boot or Title, sometimes with prefs seeded from a JSON object, and
 * each test checks the printed output, the last drawn screen or the stored prefs. Calling Run
 * again on the same HostRun keeps the prefs the first run wrote, which is how these tests check
 * that settings persist.
 */
using Xunit;

namespace Game.Tests
{
    public sealed class BootTitleTests
    {
        [Fact]
        public void BootPreloadsTitleAsksForItsMusicAndRoutesThere()
        {
            // Boot prints its prompt, then requests the title music cue and the Title scene by
            // itself: the script presses no key before the second screen dump.
            HostRun run = new HostRun().Run("Boot", "screen", "wait 30", "screen");

            Assert.Contains("Boot: Press Enter (or any key) to continue to Title", run.Output);
            Assert.Contains("cue 'A1TitleAndLoopEvent'", run.Output);
            Assert.Contains("[scene] Title", run.Output);
            Assert.Contains("LOOP SHOOTING FORGE", run.LastScreen);
        }

        [Fact]
        public void TitleStartOffersTheOpeningOnANewSaveAndMetaHubAfterALoop()
        {
            HostRun fresh = new HostRun().Run("Title", "screen", "press Return", "wait 2");
            Assert.Contains("[開始]", fresh.Output);
            Assert.Contains("Event_loop0_trg_after_title", fresh.Output);

            // A seed with this build's id and a loop count of 1 makes the same Start choice go to
            // MetaHub. The unseeded run above goes to the loop-0 opening event instead.
            HostRun looped = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.loop_count\":1}").Run("Title", "click 開始", "wait 2");
            Assert.Contains("[scene] MetaHub", looped.Output);
            Assert.DoesNotContain("Event_loop0", looped.Output);
        }

        [Fact]
        public void ANewBuildResetsProgressAndTheSameBuildKeepsItAndItsLanguage()
        {
            HostRun kept = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.loop_count\":3,\"game.settings.language\":1}").Run("Title", "wait 1", "screen");
            Assert.Equal("3", kept.Pref("game.loop_count"));
            Assert.Contains("Enter / Z / Space : Start Game", kept.LastScreen);

            // The seeded reset id "old" differs from the current build's, so loop count and wallet
            // are both zeroed. The run above seeds the same build, so it keeps loop count 3 and
            // language 1, and its title reads in English.
            HostRun reset = new HostRun().Seed("{\"game.player_build_progress_reset_guid\":\"old\",\"game.loop_count\":3,\"game.wallet_fp\":500}").Run("Title", "wait 1");
            Assert.Contains("reset progression", reset.Output);
            Assert.Equal("0", reset.Pref("game.loop_count"));
            Assert.Equal("0", reset.Pref("game.wallet_fp"));
        }

        [Fact]
        public void SettingsScreenChangesVolumeLanguageAndAKeyAndKeepsThem()
        {
            var run = new HostRun();
            // O opens settings on the first screen. The arrows and Return then change the BGM
            // volume and the language, and rebind the first key to K before Back returns to the
            // title.
            run.Run("Title", "press O", "wait 1", "screen", "press RightArrow", "press DownArrow", "press DownArrow", "press DownArrow",
                "press RightArrow", "press DownArrow", "press Return", "press K", "wait 1", "click Back", "wait 1", "screen");

            Assert.Contains("BGM", run.Output);
            Assert.Contains("[上移動 1: W]", run.Output);
            // The volume is stored as a float: 0.4f widened to double prints as
            // 0.4000000059604645, so the expected text has to match that value.
            Assert.Equal("0.4000000059604645", run.Pref("game.settings.bgm_volume"));
            Assert.Equal("1", run.Pref("game.settings.language"));
            // 107 is Unity's KeyCode value for K.
            Assert.Equal("107", run.Pref("game.settings.input.0"));
            Assert.Contains("[Start Game]", run.LastScreen);

            // This second run starts from the prefs the first one wrote. The English label and the
            // 40% show that the language, volume and key were kept.
            run.Run("Title", "press O", "wait 1", "screen");
            Assert.Contains("[Move Up 1: K]", run.LastScreen);
            Assert.Contains("40%", run.LastScreen);
        }

        [Fact]
        public void SettingsResetRestoresTheDefaultKeysAndEscapeCloses()
        {
            var run = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.settings.language\":1,\"game.settings.input.0\":107}");
            run.Run("Title", "press O", "wait 1", "screen", "click Reset Keys", "wait 1", "screen", "press Escape", "wait 1", "screen");

            // The K binding comes from the seed. W appears only after Reset Keys, and Escape then
            // closes settings onto the English title.
            Assert.Contains("[Move Up 1: K]", run.Output);
            Assert.Contains("[Move Up 1: W]", run.Output);
            Assert.Contains("[Start Game]", run.LastScreen);
        }
    }
}
