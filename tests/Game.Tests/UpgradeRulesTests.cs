/*
 * Buys a default-built UpgradeNodeData with 250 in the wallet. The 200 cost and the bomb_plus_1 id
 * come from that node's defaults, and a repeat or unaffordable purchase is refused.
 */
using Game.Data;
using Game.Systems;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    [Collection("engine")]
    public sealed class UpgradeRulesTests
    {
        [Fact]
        public void PurchaseDebitsTheWalletAndKeepsTheNodeAndRefusesWhatItCannotAfford()
        {
            EngineCollection.FreshPrefs();
            MetaUpgradeState.ResetForDebug();
            PlayerWalletSystem.SetFpForDebug(250);
            UpgradeNodeData node = ScriptableObject.CreateInstance<UpgradeNodeData>();

            Assert.True(MetaUpgradeState.TryPurchase(node));
            Assert.Equal(50, PlayerWalletSystem.CurrentFp);
            Assert.True(MetaUpgradeState.IsPurchased(node));
            Assert.Equal("bomb_plus_1", PlayerPrefs.GetString("game.meta.purchased_nodes", ""));
            Assert.False(MetaUpgradeState.TryPurchase(node));

            MetaUpgradeState.ResetForDebug();
            // Clearing purchases would allow buying the node again, but 50 is below its 200 cost,
            // so the wallet is left untouched.
            Assert.False(MetaUpgradeState.TryPurchase(node));
            Assert.Equal(50, PlayerWalletSystem.CurrentFp);
        }
    }
}
