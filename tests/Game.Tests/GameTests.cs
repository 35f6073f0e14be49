/*
 * Full boss fights are played through scripted inputs in the host's Game scene. Each HUD or result
 * screen dump is sliced out with Screens and read with BossPercent and regexes. Every fight seeds
 * this build's progress plus optional extra prefs, such as wallet or purchased upgrades, through
 * Game. The step counts in the scripts are frame-exact: the comments name the frames where bullets
 * land. GameRuleTests instead calls the FP, settings-audio and hit-chain systems directly inside
 * the shared engine collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Game.Data;
using Game.Systems;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // J14-J17 from the host's Game scene (the player starts at (0, -3.5) under the boss at (0, 3.8), whose first phase
    // fires one aimed bullet every 1.2 s), then the rules the fight rests on.
    public sealed class GameTests
    {
        // This build's progress, with the Game scene's combat event (J18) already seen.
        private const string Build = HostRun.SameBuild + ",\"game.combat_event.viewed_ids\":\"combat_boss_hp_90\"";

        // Up to (0.28, 2.18) under the boss, bombing at frame 60, 148 and 237 while the iai charges and releases
        // (76 frames held) five times: the boss dies before the bombs' cover runs out.
        internal static readonly string[] BossKill =
        {
            "down Space", "down W", "down D", "wait 4", "up D", "wait 42", "down LeftShift", "wait 14", "press Z", "wait 8", "up W", "wait 53",
            "up LeftShift", "wait 1", "screen", "down LeftShift", "wait 26", "press Z", "wait 49", "up LeftShift", "wait 1",
            "down LeftShift", "wait 38", "press Z", "screen", "wait 37", "up LeftShift", "wait 1",
            "down LeftShift", "wait 76", "up LeftShift", "wait 1", "down LeftShift", "wait 76", "up LeftShift", "wait 80", "screen"
        };

        /// <summary>
        /// Extra prefs must begin with a comma because they are appended after Build. For example,
        /// ",\"game.wallet_fp\":100" yields {…,"game.wallet_fp":100}, while "" seeds Build alone.
        /// </summary>
        internal static HostRun Game(string prefs, params string[] script) => new HostRun().Seed("{" + Build + prefs + "}").Run("Game", script);

        /// <summary>
        /// Text before the first marker is dropped, and each piece is cut at its end marker. Each
        /// entry therefore begins with the rest of its header, for example " Game ---\nP3\n".
        /// </summary>
        internal static string[] Screens(HostRun run) => run.Output.Split("--- screen:").Skip(1).Select(s => s.Substring(0, s.IndexOf("--- end ---", StringComparison.Ordinal))).ToArray();

        /// <summary>
        /// If a screen shows no boss percentage, the group is empty and int.Parse throws a
        /// FormatException, which fails the test.
        /// </summary>
        internal static int BossPercent(string screen) => int.Parse(Regex.Match(screen, @"ボス (\d+)%").Groups[1].Value);

        [Fact]
        public void J14_MovingFocusingShootingAndBombingShowOnTheHudAndAHitEndsTheRun()
        {
            // Left into the wall (x -3.2, the synced play area's edge), focused right for 37 frames (x -1.23: still off
            // the boss), then 12 frames unfocused (x -0.03: under it again).
            HostRun run = Game("", "wait 1", "screen", "down Space", "down A", "wait 60", "up A", "wait 30", "screen",
                "down LeftShift", "down D", "wait 37", "up D", "up LeftShift", "wait 40", "screen",
                "down D", "wait 12", "up D", "wait 40", "screen", "press Z", "screen", "wait 300", "screen");
            string[] screens = Screens(run);

            // The screens follow the script's dumps. The start shows 3 bombs and a full boss.
            // Equal percentages across the wall push and the focused move show that no shots land
            // while off the boss. The drop after the unfocused move shows that they land once the
            // player is under it.
            Assert.Contains("ボム 3", screens[0]);
            Assert.Equal(100, BossPercent(screens[0]));
            Assert.Equal(BossPercent(screens[1]), BossPercent(screens[2]));
            Assert.True(BossPercent(screens[3]) < BossPercent(screens[2]));
            Assert.Matches(@"修練値 [1-9]\d*\n", screens[3]);
            Assert.Matches(@"連撃 [1-9]", screens[3]);
            // Z spent one bomb. The last dump, 300 frames later, shows the failed run with a
            // nonzero graze FP.
            Assert.Contains("ボム 2", screens[4]);
            Assert.Contains("ラン失敗", screens[5]);
            Assert.Matches(@"グレイズ修練値  [1-9]", screens[5]);
        }

        [Fact]
        public void J15_ReleasingAChargedIaiClearsTheBulletAheadAndStrikesTheBoss()
        {
            // Under the boss at frame 59, focus held from there, a side step after the frame-73 bullet; the frame-145
            // bullet is in the arc when focus is released at frame 152, else it lands at frame 168.
            string[] approach = { "down W", "down D", "wait 4", "up D", "wait 54", "up W", "down LeftShift", "wait 16", "down A", "wait 4", "up A", "wait 72" };
            // The approach never presses Space, so the only damage is the released iai: the boss
            // stays at 83% both right after the release and 30 frames later.
            HostRun released = Game("", approach.Concat(new[] { "up LeftShift", "wait 1", "screen", "wait 30", "screen" }).ToArray());
            HostRun held = Game("", approach.Concat(new[] { "wait 31", "screen" }).ToArray());

            Assert.Equal(83, BossPercent(Screens(released)[0]));
            Assert.Equal(83, BossPercent(Screens(released)[1]));
            // Keeping focus held lets the frame-145 bullet land at frame 168, ending the run with
            // zero boss-damage FP.
            Assert.Contains("ラン失敗", held.LastScreen);
            Assert.Contains("ボス攻撃修練値  0", held.LastScreen);
        }

        [Fact]
        public void J16_PhasesAdvanceByHpAndByTimeAndTheBossDeathClearsTheRun()
        {
            // BossKill's three dumps become the phase 2 screen, the phase 3 screen and the clear
            // result. The extra 20 frames and Return let the result route on to the clear event.
            HostRun kill = Game("", BossKill.Concat(new[] { "wait 20", "press Return", "wait 1" }).ToArray());
            // Never shooting, the player sweeps left and right until phase 1's 25 s are up.
            HostRun dodge = Game("", new[] { "down A", "wait 30", "up A" }
                .Concat(Enumerable.Repeat(new[] { "down D", "wait 60", "up D", "down A", "wait 60", "up A" }, 13).SelectMany(s => s))
                .Concat(new[] { "screen" }).ToArray());
            string[] screens = Screens(kill);

            Assert.Contains("フェーズ 2 (P2)", screens[0]);
            Assert.InRange(BossPercent(screens[0]), 46, 75);
            Assert.Contains("フェーズ 3 (P3)", screens[1]);
            Assert.StartsWith(" Game ---\nP3\n", screens[1]);
            Assert.InRange(BossPercent(screens[1]), 1, 45);
            Assert.Contains("ランクリア", screens[2]);
            Assert.Contains("スペル突破修練値  150", screens[2]);
            Assert.Contains("Event_clear_trg_after_result", kill.Output);
            // Clearing the run sets the archive's unlock-all flag.
            Assert.Equal("1", kill.Pref("game.event_archive.unlock_all"));
            Assert.Contains("フェーズ 2 (P2)", dodge.LastScreen);
            Assert.Contains("ボス 100%", dodge.LastScreen);
        }

        [Fact]
        public void J17_TheRunEndBanksItsFpShowsTheResultAndReturnRoutesOn()
        {
            // Standing still, the player is hit at frame 109 and dies once the bomb window passes.
            // The confirmed FP is added to the seeded 100, both on the result screen and in the
            // wallet pref, and the loop count ends at 1.
            HostRun run = Game(",\"game.wallet_fp\":100", "wait 130", "screen", "press Return", "wait 1");
            int confirmed = int.Parse(Regex.Match(run.Output, @"確定修練値  (\d+)").Groups[1].Value);

            Assert.Contains("ラン失敗", run.Output);
            Assert.True(confirmed > 0);
            Assert.Contains("所持修練値  100 -> " + (100 + confirmed), run.Output);
            Assert.Equal((100 + confirmed).ToString(), run.Pref("game.wallet_fp"));
            Assert.Contains("Event_defeat_generic_trg_after_result", run.Output);
            Assert.Equal("1", run.Pref("game.loop_count"));
        }

        [Fact]
        public void J17_APracticeRunEndsInItsPanelWhereRRetriesAndMGoesToMetaHub()
        {
            // Practice starts from MetaHub's button. R retries at full boss HP, the second
            // practice ends failed, and M goes to MetaHub. The wallet stays at the seeded 100, so
            // practice banks no FP.
            HostRun run = new HostRun().Seed("{" + Build + ",\"game.wallet_fp\":100}").Run("MetaHub", "wait 2", "click StartPracticeButton",
                "down Space", "wait 100", "press Z", "wait 120", "screen", "up Space", "press R", "wait 2", "screen", "wait 200", "screen", "press M", "wait 1");
            string[] screens = Screens(run);

            Assert.Contains("フェーズ練習クリア", screens[0]);
            Assert.Contains("[再挑戦 (R)]", screens[0]);
            Assert.Contains("ボス 100%", screens[1]);
            Assert.Contains("練習失敗", screens[2]);
            Assert.Matches(@"練習失敗[\s\S]*\[scene\] MetaHub", run.Output);
            Assert.Equal("100", run.Pref("game.wallet_fp"));
        }

        [Fact]
        public void J17_BoughtUpgradesAddABombShotPowerBitsAndARevive()
        {
            string[] script = { "down Space", "wait 100", "screen", "wait 20", "screen" };
            HostRun plain = Game("", script);
            // Both runs use the same script. The upgraded one starts with one more bomb and deals
            // more damage in 100 frames. Its bits absorb the frame-109 hit, so at the last dump it
            // is alive with its bomb unspent, while the plain run has failed.
            HostRun upgraded = Game(",\"game.meta.purchased_nodes\":\"bomb_plus_1|attack_plus_1|bit_plus_1|revive_plus_1\"", script);

            Assert.Contains("ボム 3", Screens(plain)[0]);
            Assert.Contains("ボム 4", Screens(upgraded)[0]);
            Assert.True(BossPercent(Screens(upgraded)[0]) < BossPercent(Screens(plain)[0]));
            Assert.Contains("ラン失敗", plain.LastScreen);
            Assert.Contains("ボム 4", upgraded.LastScreen);
        }

        [Fact]
        public void AHitWithABombInStockWaitsSixFramesForZ()
        {
            // Standing still, the first bullet reaches the player at frame 109.
            HostRun inTime = Game("", "wait 110", "press Z", "wait 30", "screen");
            // The Z press after waiting 110 frames falls inside the six frames after the frame-109
            // hit and spends a bomb. The one after 116 is too late, so the run ends.
            HostRun late = Game("", "wait 116", "press Z", "wait 30", "screen");

            Assert.Contains("ボム 2", inTime.LastScreen);
            Assert.Contains("ラン失敗", late.LastScreen);
        }

        [Fact]
        public void HitsTakeTheBitsFirstThenTheReviveWhichRestoresThemThenEndTheRun()
        {
            // Standing still, bullets land every 72 frames from frame 109: two bits, the revive, two bits again, then death.
            HostRun run = Game(",\"game.meta.purchased_nodes\":\"bit_plus_1|revive_plus_1\"", "wait 440", "screen", "wait 60", "screen");

            Assert.Contains("フェーズ 1 (P1)", Screens(run)[0]);
            Assert.Contains("ラン失敗", Screens(run)[1]);
        }

        [Fact]
        public void ABossStartBelowSeveralThresholdsAdvancesThroughThoseDamagePhasesAtOnce()
        {
            // The meikyo start, with practice phase 15 reached, opens the fight at 29%. That is
            // below the thresholds for phases 2 and 3, so the first frame already shows phase 3.
            HostRun run = Game(",\"game.meta.purchased_nodes\":\"meikyo\",\"game.practice.max_reached_phase\":15,\"game.meta.boss_start.meikyo_enabled\":1", "wait 1", "screen");

            Assert.Contains("フェーズ 3 (P3)", run.LastScreen);
            Assert.Contains("ボス 29%", run.LastScreen);
        }
    }

    /// <summary>
    /// These classes call the systems directly and share the engine collection, so they do not run
    /// at the same time as AfterResultEventTests.
    /// </summary>
    [Collection("engine")]
    public sealed class GameRuleTests
    {
        [Fact]
        public void TheResultSumsItsSourcesAndConfirmsTheTotalRoundedHalfToEven()
        {
            BalanceConfig balance = ScriptableObject.CreateInstance<BalanceConfig>();
            FPSystem fp = new FPSystem();
            fp.AddGraze(0.5f);
            fp.AddHitChain(1f);
            fp.AddBossDamage(-3f);
            fp.AddIaiClear(0.4f);
            fp.AddSpellBreak(0.6f);

            // The negative boss damage adds nothing: 0.5 + 1 + 0.4 + 0.6 = 2.5. At a carry rate of
            // 1, 2.5 rounds half to even to a confirmed 2.
            FPResult result = fp.BuildResult(balance, false, 1);

            Assert.Equal(2.5f, result.RunTotalFp, 4);
            Assert.Equal(1f, result.CarryRate);
            Assert.Equal(2, result.ConfirmedFp);
            fp.ResetRun();
            Assert.Equal(0f, fp.RunTotalFp);
        }

        [Fact]
        public void TheVoiceVolumeSettingScalesAVoiceOverItsWholeRange()
        {
            EngineCollection.FreshPrefs();
            // Each call sets the setting, plays a clip with a unique name and reads the volume of
            // the AudioSource holding that clip. An exact ratio of 2 between settings 0.5 and 1
            // shows linear scaling.
            float Volume(float setting)
            {
                GameSettingsState.SetVoiceVolume(setting);
                AudioClip clip = AudioClip.Create("voice " + setting, 44100, 1, 44100, false);
                SfxDirector.PlayVoice(new SfxPlaybackSpec { clip = clip });
                return UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(source => source.clip == clip).volume;
            }

            Assert.Equal(2f * Volume(0.5f), Volume(1f), 4);
        }

        [Fact]
        public void TheHitChainCountsOneHitPerCooldownAndBreaksWhenItsGraceRunsOut()
        {
            HitChainSystem chain = new HitChainSystem();
            chain.Initialize(ScriptableObject.CreateInstance<BalanceConfig>());
            // One frame passes before the first hit. A second hit in the same frame is refused by
            // the cooldown, and one four frames later counts.
            EngineLoop.Frame();

            Assert.True(chain.RegisterHit());
            Assert.False(chain.RegisterHit());
            for (int i = 0; i < 4; i++)
            {
                EngineLoop.Frame();
            }

            Assert.True(chain.RegisterHit());
            Assert.Equal(2, chain.ChainCount);
            // Ticking 1.2 keeps the chain, and a further 0.1 breaks it. With a default
            // BalanceConfig, the grace therefore ends after more than 1.2 and at most 1.3 of
            // ticked time.
            chain.Tick(1.2f);
            Assert.Equal(2, chain.ChainCount);
            chain.Tick(0.1f);
            Assert.Equal(0, chain.ChainCount);
        }
    }
}
