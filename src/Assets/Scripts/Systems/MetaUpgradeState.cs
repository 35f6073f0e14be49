/*
 * Keeps the set of purchased upgrade node ids, loaded lazily from PlayerPrefs as one
 * separator-joined string and saved after each change. A purchase needs the node not yet bought,
 * its listed prerequisites bought, a reached practice phase for two boss-start effect types, and
 * enough FP in PlayerWalletSystem. TryPurchase then spends the price and records the id.
 * GetTotalIntEffect sums effect values over bought nodes, rechecking the phase gate.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// ショップで購入済みのUpgradeノードを保持・永続化する静的ヘルパー。
    /// </summary>
    public static class MetaUpgradeState
    {
        private const string PurchasedNodesSaveKey = "game.meta.purchased_nodes";
        /// <summary>
        /// Node ids must not contain this character, since loading splits on it.
        /// </summary>
        private const char Separator = '|';

        private const int MusouRequiredReachedPhaseNumber = 7;
        private const int MeikyoRequiredReachedPhaseNumber = 15;

        private static bool loaded = false;
        private static System.Collections.Generic.HashSet<string> purchasedNodeIds;

        /// <summary>指定ノードが購入済みかを返す。</summary>
        public static bool IsPurchased(UpgradeNodeData node)
        {
            // A null node or an empty id never counts as bought.
            if (node == null || string.IsNullOrEmpty(node.NodeId))
            {
                return false;
            }

            EnsureLoaded();
            return purchasedNodeIds.Contains(node.NodeId);
        }

        /// <summary>指定ノードの前提ノードがすべて購入済みかを返す。</summary>
        public static bool HasAllPrerequisites(UpgradeNodeData node)
        {
            if (node == null)
            {
                return false;
            }

            EnsureLoaded();

            UpgradeNodeData[] prerequisites = node.Prerequisites;
            if (prerequisites != null && prerequisites.Length > 0)
            {
                for (int i = 0; i < prerequisites.Length; i++)
                {
                    UpgradeNodeData prerequisite = prerequisites[i];
                    // Null or id-less prerequisite entries are ignored rather than blocking.
                    if (prerequisite == null || string.IsNullOrEmpty(prerequisite.NodeId))
                    {
                        continue;
                    }

                    if (!purchasedNodeIds.Contains(prerequisite.NodeId))
                    {
                        return false;
                    }
                }
            }

            // Met prerequisites still fail here if the phase gate is not reached.
            return HasReachedRequiredPhase(node);
        }

        public static int GetRequiredReachedPhaseNumber(UpgradeNodeData node)
        {
            if (node == null)
            {
                return 0;
            }

            // Only these two effect types are gated; 0 means no phase requirement.
            switch (node.EffectType)
            {
                case UpgradeEffectType.BossStartAtBgmHighThreshold:
                    return MusouRequiredReachedPhaseNumber;
                case UpgradeEffectType.BossStartAtBgmLowThreshold:
                    return MeikyoRequiredReachedPhaseNumber;
                default:
                    return 0;
            }
        }

        public static bool HasReachedRequiredPhase(UpgradeNodeData node)
        {
            int required = GetRequiredReachedPhaseNumber(node);
            // For BossStartAtBgmHighThreshold the requirement is 7, so a best reached phase of 6
            // returns false and 7 returns true.
            return required <= 0 || PracticeProgressSystem.MaxReachedPhaseNumber >= required;
        }

        /// <summary>F残量と前提の両方を考慮して、購入可能かを判定する。</summary>
        public static bool CanPurchase(UpgradeNodeData node, out bool hasPrerequisites, out bool hasEnoughFp)
        {
            // Both outs start false so early returns report nothing met, and the FP check only
            // runs once prerequisites pass.
            hasPrerequisites = false;
            hasEnoughFp = false;

            if (node == null || string.IsNullOrEmpty(node.NodeId))
            {
                return false;
            }

            // 購入済みなら購入不能。
            if (IsPurchased(node))
            {
                return false;
            }

            hasPrerequisites = HasAllPrerequisites(node);
            if (!hasPrerequisites)
            {
                return false;
            }

            hasEnoughFp = PlayerWalletSystem.CurrentFp >= node.PriceFp;
            return hasEnoughFp;
        }

        /// <summary>購入処理を実行する。成功するとFが消費され永続化される。</summary>
        public static bool TryPurchase(UpgradeNodeData node)
        {
            if (node == null || string.IsNullOrEmpty(node.NodeId))
            {
                return false;
            }

            bool hasPrerequisites;
            bool hasEnoughFp;
            if (!CanPurchase(node, out hasPrerequisites, out hasEnoughFp))
            {
                return false;
            }

            // If spending fails the id is not recorded, so no node is marked bought without
            // payment.
            if (!PlayerWalletSystem.TrySpend(node.PriceFp))
            {
                return false;
            }

            EnsureLoaded();
            // The id is recorded and saved only after the spend succeeds.
            purchasedNodeIds.Add(node.NodeId);
            SavePurchasedNodeIds();
            return true;
        }

        /// <summary>
        /// 購入済みノード群から指定効果タイプのIntEffectValueを合算して返す。
        /// </summary>
        public static int GetTotalIntEffect(UpgradeDatabase database, UpgradeEffectType effectType)
        {
            if (database == null || effectType == UpgradeEffectType.None)
            {
                return 0;
            }

            EnsureLoaded();

            int total = 0;
            UpgradeNodeData[] nodes = database.Nodes;
            if (nodes == null)
            {
                return 0;
            }

            for (int i = 0; i < nodes.Length; i++)
            {
                UpgradeNodeData node = nodes[i];
                if (node == null || node.EffectType != effectType)
                {
                    continue;
                }

                // Ids not in the purchased set contribute nothing, even if the database holds the
                // node.
                if (string.IsNullOrEmpty(node.NodeId) || !purchasedNodeIds.Contains(node.NodeId))
                {
                    continue;
                }

                // The phase gate is checked again here, so a bought gated node adds nothing while
                // the reached phase is below its requirement.
                if (!HasReachedRequiredPhase(node))
                {
                    continue;
                }

                // Two bought nodes of this type with values 1 and 2 give 3.
                total += node.EffectIntValue;
            }

            return total;
        }

        public static void ResetForDebug()
        {
            EnsureLoaded();
            purchasedNodeIds.Clear();
            SavePurchasedNodeIds();
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            // Loaded once; later PlayerPrefs changes to this key from elsewhere are not reread.
            purchasedNodeIds = new System.Collections.Generic.HashSet<string>();

            string saved = PlayerPrefs.GetString(PurchasedNodesSaveKey, string.Empty);
            if (!string.IsNullOrEmpty(saved))
            {
                string[] tokens = saved.Split(Separator);
                for (int i = 0; i < tokens.Length; i++)
                {
                    string token = tokens[i];
                    // Empty tokens, such as those from a leading or trailing separator, are
                    // skipped.
                    if (!string.IsNullOrEmpty(token))
                    {
                        purchasedNodeIds.Add(token);
                    }
                }
            }

            loaded = true;
        }

        private static void SavePurchasedNodeIds()
        {
            if (purchasedNodeIds == null || purchasedNodeIds.Count == 0)
            {
                // An empty set is stored as an empty string rather than deleting the key.
                PlayerPrefs.SetString(PurchasedNodesSaveKey, string.Empty);
                PlayerPrefs.Save();
                return;
            }

            string[] ids = new string[purchasedNodeIds.Count];
            // Order follows HashSet enumeration, not purchase order, which loading does not depend
            // on.
            purchasedNodeIds.CopyTo(ids);
            string serialized = string.Join(Separator.ToString(), ids);
            PlayerPrefs.SetString(PurchasedNodesSaveKey, serialized);
            PlayerPrefs.Save();
        }
    }
}
