/*
 * Drives the built host through the title, result, preview, screenshot and camera scenes, then
 * reads the printed "view" dumps; the regex helpers at the end parse the sprite lines in those
 * dumps into positions and alphas. DanmakuPreviewRuleTests instead run the engine loop in process.
 * StartPreview loads the DanmakuPreview scene, hands its runner a new BossData and returns that
 * BossData's private phases array, so each case edits phases[2] and then steps frames with
 * EngineLoop.Frame. Those cases sit in the "engine" collection because they share the engine's
 * static state.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using Game.Controllers;
using Game.Data;
using Game.Systems;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public sealed class MiscTests
    {
        /// <summary>
        /// This is the BGM cue line the title scene prints, which the test expects to appear
        /// between the first and second views.
        /// </summary>
        private const string TitleCue = "cue 'A1TitleAndLoopEvent'";

        [Fact]
        public void TitleLayersRevealInTurnBobAndFollowThePointerAndTheBgmComesWithTheActors()
        {
            // No seed is given, so the title starts from empty prefs. The frame waits place four
            // views across the reveal, and the pointer then moves to x 1920 and x 0 before the
            // last two views.
            HostRun run = new HostRun().Run("Title", "mouse 960 540", "wait 30", "view", "wait 45", "view", "wait 10", "view",
                "wait 150", "view", "mouse 1920 540", "wait 30", "view", "mouse 0 540", "wait 30", "view");
            // Splitting on the "> view" echo leaves the text before the first view in views[0].
            // views[1] to views[6] are then the six dumps in order, each with whatever was printed
            // before the next view.
            string[] views = Regex.Split(run.Output, "> view");

            Assert.InRange(Alpha(views[1], "Background"), 0.1f, 0.9f);
            Assert.Equal(0f, Alpha(views[1], "Boss"));
            Assert.DoesNotContain(TitleCue, views[1]);
            // The cue is printed during the 45 frames between the first and second views.
            Assert.Contains(TitleCue, views[2]);
            // The boss layer has started to show while the enemy layer is still hidden, so the
            // layers reveal one after another.
            Assert.True(Alpha(views[3], "Boss") > 0f && Alpha(views[3], "Enemy") == 0f);
            Assert.Equal(1f, Alpha(views[4], "Danmaku"));
            // Axis 2 is the y capture, so the Danmaku layer has moved vertically between the first
            // and fourth views.
            Assert.NotEqual(Position(views[1], "Danmaku", 2), Position(views[4], "Danmaku", 2));
            // Axis 1 is the x capture: the layer passes 0.3 with the pointer at x 1920 and passes
            // -0.3 with it at x 0.
            Assert.True(Position(views[5], "Danmaku", 1) > 0.3f && Position(views[6], "Danmaku", 1) < -0.3f);
            // With the pointer to the right, Background stays left of Danmaku, so the two layers
            // do not shift together.
            Assert.True(Position(views[5], "Background", 1) < Position(views[5], "Danmaku", 1));
        }

        [Fact]
        public void ResultShowsTheRunsPendingResultAndRoutesOnOrGoesToMetaHubWithNothingPending()
        {
            // With no pending result, the Result scene routes straight on to MetaHub.
            HostRun empty = new HostRun().Run("Result", "wait 2");
            Assert.Contains("[scene] MetaHub", empty.Output);

            // A run is played for 1500 frames before Result is loaded, so a result is pending, and
            // Return then routes on to the event scene.
            HostRun run = GameTests.Game("", "wait 1500", "load Result", "wait 2", "screen", "press Return", "wait 2");
            // A confirmed value of 1 takes the wallet from 0 to 1.
            Assert.Contains("確定修練値: 1   所持修練値: 0 -> 1", run.LastScreen);
            Assert.Contains("[scene] Event_defeat_generic_trg_after_result", run.Output);
        }

        [Fact]
        public void DanmakuPreviewShowsTheBossAndItsPhaseBullets()
        {
            HostRun run = new HostRun().Run("DanmakuPreview", "wait 120", "view");
            // LastIndexOf picks the final dump; if no view was printed it returns -1 and Substring
            // throws.
            string view = run.Output.Substring(run.Output.LastIndexOf("--- view:"));

            // After 120 frames the boss sprite is at (0, 3.8) and fully opaque.
            Assert.Contains("sprite Enemy(Clone) at (0.000, 3.800) alpha 1.000", view);
            // A grouped line counts the bullet sprites, and any count of one or more digits
            // passes.
            Assert.Matches(@"sprites EnemyBullet\(Clone\) x\d+", view);
            Assert.DoesNotContain("[Warning] DanmakuPreviewRunner", run.Output);
        }

        [Fact]
        public void F12SavesAScreenshotAndOneCaptureIsKeptAcrossScenes()
        {
            // Game is loaded twice in one data folder and F12 is pressed once in each load, the
            // second time with LeftShift held down.
            HostRun run = new HostRun().Run("Game", "wait 2", "press F12", "load Game", "wait 2", "down LeftShift", "press F12");

            // Screenshots land under the run's data folder in Screenshots/Gameplay, and exactly
            // two files means one per press.
            string[] files = Directory.GetFiles(Path.Combine(run.DataDir, "Screenshots", "Gameplay"), "MiniLoopShootingForge_*.png");
            Assert.Equal(2, files.Length);
            Assert.Equal(2, Regex.Matches(run.Output, "GameplayScreenshotCapture: saved ").Count);
        }

        [Fact]
        public void TheGameCameraLetterboxesTo16By9AndTheWindowKeepsItsMinimumSize()
        {
            // 800x400 is below the minimum window size, 1920x1200 is taller than 16:9 and
            // 2560x1080 is wider.
            HostRun run = new HostRun().Run("Game", "resolution 800 400", "view", "resolution 1920 1200", "view", "resolution 2560 1080", "view");
            string[] views = Regex.Split(run.Output, "> view");

            // The too-small window is raised to 960x540.
            Assert.Contains("960x540", views[1]);
            // At 1920x1200, 16:9 at full width is 1080 high, and 1080/1200 = 0.9 of the height,
            // which leaves 0.05 above and below.
            Assert.Contains("camera Main Camera rect (0.000, 0.050, 1.000, 0.900)", views[2]);
            // At 2560x1080, 16:9 at full height is 1920 wide, and 1920/2560 = 0.75 of the width,
            // which leaves 0.125 on each side.
            Assert.Contains("camera Main Camera rect (0.125, 0.000, 0.750, 1.000)", views[3]);
            // The side bars of the pillarboxed view get a camera of their own.
            Assert.Contains("camera LetterboxBackfillCamera", views[3]);
        }

        /// <summary>
        /// Finds the first sprite line for the name and captures its x, y and alpha as groups 1 to
        /// 3.
        /// </summary>
        private static Match Sprite(string view, string name) => Regex.Match(view, $@"sprite {name} at \(([-\d.]+), ([-\d.]+)\) alpha ([\d.]+)");

        private static float Alpha(string view, string name) => Value(Sprite(view, name), 3);

        private static float Position(string view, string name, int axis) => Value(Sprite(view, name), axis);

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator. A failed match leaves the group
        /// empty, so float.Parse throws and the test fails.
        /// </summary>
        private static float Value(Match match, int group) => float.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
    }

    // The host's preview scene with its runner handed a fresh BossData; each case sets up the third phase, the one it previews.
    [Collection("engine")]
    public sealed class DanmakuPreviewRuleTests
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private static DanmakuPreviewRunner StartPreview(out BossData.PhaseData[] phases)
        {
            EngineCollection.FreshPrefs();
            Scenes.RegisterAll();
            EngineLoop.Start(typeof(RunFlowController).Assembly, "DanmakuPreview");
            DanmakuPreviewRunner runner = Object.FindFirstObjectByType<DanmakuPreviewRunner>();
            BossData boss = ScriptableObject.CreateInstance<BossData>();
            // The private array is read by reflection and is the same array object the new
            // BossData holds, so writes through phases change the boss the runner plays.
            phases = (BossData.PhaseData[])typeof(BossData).GetField("phases", Private).GetValue(boss);
            Scenes.Set(runner, "bossData", boss);
            return runner;
        }

        /// <summary>
        /// Counts the pool's active enemies in the requested mode: true for the boss, false for
        /// mobs.
        /// </summary>
        private static EnemyController[] Enemies(bool boss) => Object.FindFirstObjectByType<EnemyPool>().ActiveEnemies.Where(enemy => enemy.IsActive && enemy.IsBossMode == boss).ToArray();

        [Fact]
        public void APhaseWithTimedMobSpawnsSpawnsItsMobsInThePreview()
        {
            StartPreview(out BossData.PhaseData[] phases);
            phases[2].enableMobPhase = true;
            phases[2].mobEnableTimedSpawns = true;
            // Mobs spawn one every 0.1 s, up to 3 in all, and each uses the single fixed-position
            // setting.
            phases[2].mobSpawnIntervalSeconds = 0.1f;
            phases[2].mobMaxSpawnCount = 3;
            phases[2].mobTimedSpawnSettings = new[] { new BossData.MobSpawnSetting { enabled = true, useFixedPosition = true, fixedPosition = new Vector2(0f, 2f), hp = 10f } };
            for (int i = 0; i < 30; i++)
            {
                EngineLoop.Frame();
            }

            // Exactly three non-boss enemies are active, matching the spawn cap.
            Assert.Equal(3, Enemies(false).Length);
        }

        [Fact]
        public void AnEffectStrikeHitsWhereItsVisualsHitOffsetIsDrawn()
        {
            DanmakuPreviewRunner runner = StartPreview(out BossData.PhaseData[] phases);
            FieldInfo mode = typeof(DanmakuPreviewRunner).GetField("previewMode", Private);
            // The enum type is read from the field itself, so the mode is set by name through
            // Enum.Parse.
            mode.SetValue(runner, System.Enum.Parse(mode.FieldType, "SinglePattern"));
            Scenes.Set(runner, "singlePattern", BossData.BossAttackPattern.EffectStrike);
            BulletVisualProfile visual = ScriptableObject.CreateInstance<BulletVisualProfile>();
            Sprite sprite = Scenes.BlankSprite(16, 16, 16f);
            Scenes.Set(visual, "sprite", sprite);
            // The profile places the hit area 1 unit to the right of where the sprite is drawn.
            Scenes.Set(visual, "hitOffset", new Vector2(1f, 0f));
            phases[2].attackElements[0].mainPattern.visual = visual;

            // Up to the first frame the strike is active, and where its sprite is drawn then.
            Vector2 center = Vector2.zero;
            // center stays zero until the strike is found, which also ends the loop, and at most
            // 300 frames are stepped.
            for (int i = 0; i < 300 && center == Vector2.zero; i++)
            {
                EngineLoop.Frame();
                SpriteRenderer drawn = Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(renderer => renderer.enabled && renderer.sprite == sprite);
                // A 1.5 radius around the drawn sprite also reaches a hit area offset by 1, so
                // this marks the first frame the strike is live while its sprite is shown.
                if (drawn != null && Enemies(true)[0].IntersectsActiveEffectStrike(drawn.transform.position, 1.5f))
                {
                    center = drawn.transform.position;
                }
            }

            // With a 0.01 radius, the hit area is found at center plus the offset and not at the
            // mirrored point, so the offset is applied in its own direction.
            Assert.True(Enemies(true)[0].IntersectsActiveEffectStrike(center + new Vector2(1f, 0f), 0.01f));
            Assert.False(Enemies(true)[0].IntersectsActiveEffectStrike(center - new Vector2(1f, 0f), 0.01f));
        }
    }
}
