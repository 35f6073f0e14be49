/*
 * Checks the MetaHub upgrade shop in two ways. MetaHubJobTests drive the built host through
 * HostRun with seeded PlayerPrefs, then assert on the printed screens and the prefs it saved.
 * MetaHubPurchaseRuleTests call MetaUpgradeState, PlayerWalletSystem and PracticeProgressSystem in
 * process, against the shipped upgrade database. The in-process class joins the "engine"
 * collection, so its cases run one at a time, and each starts from Fresh, which clears prefs and
 * each system's static state and then sets the wallet. Every host case seeds the SameBuild reset
 * guid, so the saved progress it seeds is kept on launch.
 */
using Game.Controllers;
using Game.Data;
using Game.Systems;
using Game.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // J9-J13 from the host's MetaHub scene, then the purchase rules on the shipped upgrade database.
    public sealed class MetaHubJobTests
    {
        [Fact]
        public void J9_ShopBuysByKeyAndButtonAndRefusesLockedOrUnaffordableNodes()
        {
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.wallet_fp\":600,\"game.loop_count\":2}")
                .Run("MetaHub", "wait 2", "screen", "press Alpha3", "press Alpha1", "click NodeButton_2", "press Alpha3", "wait 1", "screen");

            Assert.Contains("[3] Revive+ I  (500 修練値)  -  前提未達", run.Output);
            Assert.Contains("所持修練値: 100", run.LastScreen);
            Assert.Contains("ループ数: 2", run.LastScreen);
            Assert.Contains("[1] Bomb+ I  (200 修練値)  -  購入済み", run.LastScreen);
            Assert.Contains("[3] Revive+ I  (500 修練値)  -  修練値不足", run.LastScreen);
            // Splitting on the failure message yields one more piece than there are matches, so
            // the two refused Alpha3 presses give three pieces.
            Assert.Equal(2, run.Output.Split("MetaHub: Purchase failed for node 'Revive+ I'.").Length - 1);
            Assert.Equal("bomb_plus_1|attack_plus_1", run.Pref("game.meta.purchased_nodes"));
            Assert.Equal("100", run.Pref("game.wallet_fp"));
        }

        [Fact]
        public void J10_StartRequestsTheGameSceneAndBackLoadsTitle()
        {
            // Both runs start from the same saved loop count, but each gets its own temporary data
            // folder.
            string seed = "{" + HostRun.SameBuild + ",\"game.loop_count\":1}";
            HostRun start = new HostRun().Seed(seed).Run("MetaHub", "wait 2", "click 次のループへ", "wait 2", "screen");
            HostRun back = new HostRun().Seed(seed).Run("MetaHub", "wait 2", "click BackToTitleButton");

            Assert.Contains("[scene] Game", start.Output);
            // A seeded loop count of 1 shows day 2 in the Game scene, while J19, which seeds no
            // loop count, shows day 1.
            Assert.Contains("2日目", start.LastScreen);
            Assert.Contains("[scene] Title", back.Output);
        }

        [Fact]
        public void J11_PracticeSelectorPicksAReachedPhaseAndStartsIt()
        {
            // A max reached phase of 3 lets the selector offer "3. P3". The first screen checks
            // the selector caption after the pick, and the last screen checks the phase the Game
            // scene started in.
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.practice.max_reached_phase\":3}")
                .Run("MetaHub", "wait 2", "click PracticePhaseSelector", "click 3. P3", "wait 1", "screen", "click StartPracticeButton", "wait 2", "screen");

            Assert.Contains("3. P3 v", run.Output);
            Assert.Contains("[scene] Game", run.Output);
            Assert.Contains("フェーズ 3 (P3)", run.LastScreen);
        }

        [Fact]
        public void J12_BossStartTogglesShowOnceBoughtAndReachedAndKeepTheirState()
        {
            // Both boss-start nodes are already bought and phase 15 is reached, so both toggles
            // show, and only the 無想 one is clicked.
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.practice.max_reached_phase\":15,\"game.meta.purchased_nodes\":\"musou|meikyo\"}")
                .Run("MetaHub", "wait 2", "click MusouToggleButton", "wait 1", "screen");
            // There is no Seed here: the second run reuses the first run's data folder, so it
            // loads the playerprefs.json the first run saved and must show the toggle still on.
            HostRun again = new HostRun(run.DataDir).Run("MetaHub", "wait 2", "screen");

            Assert.Contains("無想 ON", run.LastScreen);
            Assert.Contains("明鏡 OFF", run.LastScreen);
            // The toggle state is saved as 1 under its own key, and Pref returns the JsonElement's
            // text form.
            Assert.Equal("1", run.Pref("game.meta.boss_start.musou_enabled"));
            Assert.Contains("無想 ON", again.LastScreen);
        }

        [Fact]
        public void J13_DebugKeysEditLoopAndWalletAndResetProgress()
        {
            // The run starts from loop 1 and 500 in the wallet with one node bought. The F-key
            // presses before the first screen should net loop count 2 and wallet 400, and F8 then
            // clears loop, wallet and purchases.
            HostRun run = new HostRun().Seed("{" + HostRun.SameBuild + ",\"game.wallet_fp\":500,\"game.loop_count\":1,\"game.meta.purchased_nodes\":\"bomb_plus_1\"}")
                .Run("MetaHub", "wait 2", "press F2", "press F2", "press F1", "press F4", "press F3", "press F3", "wait 1", "screen", "press F8", "wait 1", "screen");

            // These are checked against the whole output, because the last screen is taken after
            // the F8 reset.
            Assert.Contains("ループ数: 2", run.Output);
            Assert.Contains("所持修練値: 400", run.Output);
            Assert.Contains("ループ数: 0", run.LastScreen);
            Assert.Contains("所持修練値: 0", run.LastScreen);
            // After the reset the purchased list is saved as an empty string rather than dropped
            // from the prefs.
            Assert.Equal("", run.Pref("game.meta.purchased_nodes"));
        }
    }

    [Collection("engine")]
    public sealed class MetaHubPurchaseRuleTests
    {
        /// <summary>
        /// Loads the shipped database on every call and scans it in order. It returns null for an
        /// unknown id, which makes the calling assertions fail.
        /// </summary>
        private static UpgradeNodeData Node(string id)
        {
            foreach (UpgradeNodeData node in Resources.Load<UpgradeDatabase>("Upgrades/UpgradeDatabase").Nodes)
            {
                if (node.NodeId == id)
                {
                    return node;
                }
            }

            return null;
        }

        private static void Fresh(int wallet)
        {
            // Prefs are cleared first, then the in-memory state of each system, and the wallet is
            // set last to the amount the case needs.
            EngineCollection.FreshPrefs();
            MetaUpgradeState.ResetForDebug();
            PracticeProgressSystem.ResetForDebug();
            PlayerWalletSystem.SetFpForDebug(wallet);
        }

        [Fact]
        public void ANodeWaitsForItsPrerequisite()
        {
            Fresh(1000);
            UpgradeNodeData revive = Node("revive_plus_1");

            // With 1000 in the wallet the state text still reports the missing prerequisite, so
            // the prerequisite check wins over affordability.
            Assert.Equal(UiTextCatalog.StateLockedPrerequisite, MetaHubFlowEntry.BuildNodeStateText(revive, 1000));
            Assert.False(MetaUpgradeState.TryPurchase(revive));
            Assert.True(MetaUpgradeState.TryPurchase(Node("bomb_plus_1")));
            // Once bomb_plus_1 is owned, revive goes through: 1000 - 200 - 500 leaves 300.
            Assert.True(MetaUpgradeState.TryPurchase(revive));
            Assert.Equal(300, PlayerWalletSystem.CurrentFp);
        }

        [Fact]
        public void ABossStartNodeNeedsItsPhaseReachedToBeBoughtAndToCount()
        {
            Fresh(1000);
            UpgradeNodeData musou = Node("musou");
            UpgradeDatabase database = Resources.Load<UpgradeDatabase>("Upgrades/UpgradeDatabase");

            // The state text names phase 7 even though the wallet could pay, so the reached phase
            // is checked as well as the price.
            Assert.Equal(UiTextCatalog.StateLockedReachPhase(7), MetaHubFlowEntry.BuildNodeStateText(musou, 1000));
            Assert.False(MetaUpgradeState.TryPurchase(musou));
            PracticeProgressSystem.RegisterReachedPhase(7);
            Assert.True(MetaUpgradeState.TryPurchase(musou));
            // Once bought and reached, musou adds 1 to the BossStartAtBgmHighThreshold total.
            Assert.Equal(1, MetaUpgradeState.GetTotalIntEffect(database, UpgradeEffectType.BossStartAtBgmHighThreshold));

            PracticeProgressSystem.ResetForDebug();
            // Clearing practice progress leaves musou purchased but drops its effect to 0, so the
            // effect is only counted while phase 7 stays reached.
            Assert.Equal(0, MetaUpgradeState.GetTotalIntEffect(database, UpgradeEffectType.BossStartAtBgmHighThreshold));
        }

        [Fact]
        public void TheWalletMustHoldTheWholePrice()
        {
            Fresh(199);
            UpgradeNodeData bomb = Node("bomb_plus_1");

            Assert.Equal(UiTextCatalog.StateNeedFp, MetaHubFlowEntry.BuildNodeStateText(bomb, PlayerWalletSystem.CurrentFp));
            Assert.False(MetaUpgradeState.TryPurchase(bomb));
            PlayerWalletSystem.AddForDebug(1);
            Assert.Equal(UiTextCatalog.StateBuyable, MetaHubFlowEntry.BuildNodeStateText(bomb, PlayerWalletSystem.CurrentFp));
            // Holding exactly the price is enough: 200 - 200 leaves 0.
            Assert.True(MetaUpgradeState.TryPurchase(bomb));
            Assert.Equal(0, PlayerWalletSystem.CurrentFp);
        }
    }
}
