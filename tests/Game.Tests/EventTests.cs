/*
 * Scripted host runs play the story events through key presses, mouse clicks and toggles, and
 * check which scenes are requested and which event ids are recorded as viewed. Recollection and
 * defeat-event selection are driven from seeded prefs and from a partial boss-fight script
 * borrowed from GameTests. AfterResultEventTests instead drives the engine loop directly and calls
 * RunFlowController.ResolveAndLoadAfterResult on the host's scenes. That class shares the "engine"
 * collection with GameRuleTests, so xUnit runs them one after another rather than in parallel.
 */
using System.Linq;
using Example;
using Game.Controllers;
using Game.Systems;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public sealed class EventTests
    {
        /// <summary>
        /// The trailing newline makes the match exact: asking for "Event" does not match a "[scene]
        /// Event_loop0_trg_after_title" line.
        /// </summary>
        internal static bool Requested(string output, string scene) => output.Contains("[scene] " + scene + "\n");

        [Fact]
        public void AnEventShowsItsLinesTakesAChoiceTogglesItsPartsAndRoutesOn()
        {
            // Z advances a line, DownArrow then Return takes the second choice, and Space leaves
            // the event. The "Steel first" branch belongs to the first choice, so it must never
            // appear.
            HostRun keys = new HostRun().Run("Event_loop0_trg_after_title", "wait 1", "screen", "press Z", "wait 1", "screen",
                "press DownArrow", "press Return", "wait 1", "screen", "press Space");
            Assert.Contains("Day one. The forge wakes, and the loop begins.", keys.Output);
            Assert.Contains("Narrator [Center]", keys.Output);
            Assert.Contains("[Walk on quietly]", keys.Output);
            Assert.Contains("The gate opens. The fight lies ahead.", keys.LastScreen);
            Assert.DoesNotContain("Steel first", keys.Output);
            Assert.True(Requested(keys.Output, "Game"));
            // Playing the event through records its sequence id in the viewed list.
            Assert.Equal("seq_loop0_intro", keys.Pref("game.event_archive.viewed_ids"));

            // At half size, a click on the toggles in the corner leaves the line; one in the middle moves it on.
            HostRun clicks = new HostRun().Run("Event_loop0_trg_after_title", "resolution 960 540", "mouse 40 65", "press Mouse0", "wait 1", "screen",
                "mouse 480 270", "press Mouse0", "press Return", "wait 1", "screen", "click Info ON", "click Talk ON", "wait 1", "screen", "press Tab");
            // The corner click leaves the narrator line on screen. Return then takes the first
            // choice, which leads to the swordswoman's line.
            Assert.Contains("Narrator [Center]\nDay one.", clicks.Output);
            Assert.Contains("Swordswoman [Left]\nSteel first, questions later.", clicks.Output);
            // With both toggles off, no dialogue line is drawn and only the toggles and the skip
            // button remain. Tab then skips the event and still requests Game.
            Assert.Contains("[Info OFF]\n[Talk OFF]\n[Skip Event]\nlines drawn: 0\n--- end ---", clicks.LastScreen);
            Assert.True(Requested(clicks.Output, "Game"));
        }

        [Fact]
        public void ANewSavePlaysTheOpeningOnceThenGoesToGame()
        {
            var run = new HostRun();
            // On a new save, Return on Title requests the opening event, and four more Returns
            // play it through to Game.
            run.Run("Title", "press Return", "wait 1", "screen", "press Return", "press Return", "press Return", "press Return", "wait 1");
            Assert.Contains("[scene] Event_loop0_trg_after_title", run.Output);
            Assert.Contains("Day one. The forge wakes", run.LastScreen);
            Assert.True(Requested(run.Output, "Game"));

            // The second run on the same HostRun keeps the prefs the opening wrote, so Start now
            // leads to MetaHub and the opening is never requested again.
            run.Run("Title", "press Return", "wait 1");
            Assert.True(Requested(run.Output, "MetaHub"));
            Assert.DoesNotContain("Event_loop0", run.Output);
        }

        [Fact]
        public void RecollectionListsTheEventsAndPlaysOnlyUnlockedOnesBackToTitle()
        {
            // The seed unlocks only the opening. R opens recollection. DownArrow and Return on the
            // locked second entry load nothing, then UpArrow and Return play the opening, and Tab
            // returns to Title.
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.settings.language\":1,\"game.event_archive.viewed_ids\":\"seq_loop0_intro\"}")
                .Run("Title", "press R", "wait 1", "screen", "press DownArrow", "press Return", "wait 2", "press UpArrow", "press Return", "wait 1", "screen", "press Tab", "wait 1");

            Assert.Contains("> 1. Opening [Unlocked]", run.Output);
            Assert.Contains("2. Stage Clear [Locked]", run.Output);
            Assert.Contains("5. Defeat (60%) [Locked]", run.Output);
            Assert.Contains("--- screen: Event ---", run.Output);
            Assert.Contains("Day one. The forge wakes", run.LastScreen);
            // Substring(8) strips the eight-character "[scene] " prefix. The exact sequence Title,
            // Event, Title shows that the locked entry requested no scene.
            Assert.Equal(new[] { "Title", "Event", "Title" }, run.Output.Split('\n').Where(l => l.StartsWith("[scene] ")).Select(l => l.Substring(8)));
        }

        [Fact]
        public void ADefeatPastSixtyPercentLetsThePlayerPickOneOfTheThreeDefeatEvents()
        {
            // The boss is taken to a third of its HP, then the player stops and is shot down.
            string[] script = GameTests.BossKill.Take(28).Concat(new[] { "up Space", "wait 900", "press Return", "wait 2", "screen", "press DownArrow", "press DownArrow", "press Return", "wait 2", "screen" }).ToArray();
            HostRun pick = GameTests.Game("", script);
            // Take(32) keeps the 28 fight commands plus the four up to the result's Return, so the
            // skip run reaches the selection screen, and Tab then goes to MetaHub.
            HostRun skip = GameTests.Game("", script.Take(32).Concat(new[] { "press Tab", "wait 1" }).ToArray());

            Assert.Contains("[[Defeat] Generic]\n[[Defeat] 30%]\n[[Defeat] 60%]", pick.Output);
            Assert.Contains("[scene] Event_defeat_60_trg_after_result", pick.Output);
            Assert.Contains("That was too close.", pick.LastScreen);
            Assert.Contains("[scene] DefeatEventSelection", skip.Output);
            Assert.True(Requested(skip.Output, "MetaHub"));
        }

        [Fact]
        public void ASceneWithNothingHandedOverGoesToMetaHub()
        {
            // Loading either scene directly, with nothing handed to it, falls through to MetaHub.
            Assert.True(Requested(new HostRun().Run("Event", "wait 1").Output, "MetaHub"));
            Assert.True(Requested(new HostRun().Run("DefeatEventSelection", "wait 1").Output, "MetaHub"));
        }
    }

    // After a run: RunFlowController.ResolveAndLoadAfterResult, called as a run's end calls it, on the host's scenes.
    [Collection("engine")]
    public sealed class AfterResultEventTests
    {
        private static RunFlowController Flow() => UnityEngine.Object.FindFirstObjectByType<RunFlowController>();

        private static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// The screen is every string GUI drew, joined one per line.
        /// </summary>
        private static string Screen => string.Join("\n", GUI.DrawnText);

        /// <summary>
        /// Prefs, the event archive and the pending defeat selection are cleared before the engine
        /// starts, so Title and the flow controller begin from empty state rather than from an
        /// earlier test's.
        /// </summary>
        private static void StartAtTitle()
        {
            EngineCollection.FreshPrefs();
            EventArchiveSystem.ResetForDebug();
            DefeatEventSelectionRuntimeState.Clear();
            Scenes.RegisterAll();
            EngineLoop.Start(typeof(RunFlowController).Assembly, "Title");
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Frame();
            }
        }

        [Fact]
        public void OnlyTheEventsADefeatReachesAreOfferedAndAClearSkipsTheSelection()
        {
            StartAtTitle();
            // A defeat call with 0.3 offers the 30% event but not the 60% one. Two frames are
            // enough to load and draw the selection.
            Assert.True(Flow().ResolveAndLoadAfterResult(0.3f, 1, false));
            Frames(2);
            Assert.Contains("[[Defeat] 30%]", Screen);
            Assert.DoesNotContain("[[Defeat] 60%]", Screen);

            // With true as the last argument, the call goes straight to the clear event, with no
            // selection screen between.
            Assert.True(Flow().ResolveAndLoadAfterResult(0.9f, 4, true));
            Frames(2);
            Assert.Equal("Event_clear_trg_after_result", Scene);
        }
    }
}
