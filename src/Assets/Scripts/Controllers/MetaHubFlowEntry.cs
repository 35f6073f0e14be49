/*
 * Runs the between-runs hub screen. It reads shared static progress (wallet, purchased upgrades,
 * unlock toggles, practice unlocks) and the loop count held by a RunFlowController, and exposes
 * them as properties for the UI. It also turns button presses into scene loads. Each frame, Update
 * handles digit-key upgrade purchases and, when debug edit is on, function keys that change the
 * loop count or wallet or reset all progress. Purchase keys and the OnGUI readout both build their
 * rows with BuildVisibleNodeIndexList, so the row labelled N on screen is the node that key N
 * buys. Once a scene load starts, the loading flag blocks all further input and button actions.
 */
using Game.Data;
using Game.Systems;
using UnityEngine;

namespace Game.Controllers
{
    public sealed class MetaHubFlowEntry : MonoBehaviour
    {
        /// <summary>
        /// Filled in lazily by ResolveFlowController when left empty in the Inspector; every
        /// loop-count read and scene load goes through that resolver.
        /// </summary>
        [SerializeField] private RunFlowController runFlowController;
        /// <summary>
        /// When null, the node-listing and purchase methods behave as if there are no nodes.
        /// </summary>
        [SerializeField] private Game.Data.UpgradeDatabase upgradeDatabase;
        /// <summary>
        /// Optional. When null or phaseless, the practice phase count depends only on
        /// PracticeProgressSystem and labels fall back to a generic phase text.
        /// </summary>
        [SerializeField] private BossData bossData;
        /// <summary>
        /// Only turns on the OnGUI text readout; it does not affect debug key handling.
        /// </summary>
        [SerializeField] private bool showDebugHint = false;

        [Header("Debug Edit")]
        [SerializeField] private bool enableDebugEdit = true;
        [SerializeField] private KeyCode loopMinusKey = KeyCode.F1;
        [SerializeField] private KeyCode loopPlusKey = KeyCode.F2;
        [SerializeField] private KeyCode walletMinusKey = KeyCode.F3;
        [SerializeField] private KeyCode walletPlusKey = KeyCode.F4;
        [SerializeField] private KeyCode resetDebugProgressKey = KeyCode.F8;
        /// <summary>
        /// Min(1) guards only the Inspector. Update and OnGUI also apply Mathf.Max(1, step), so a
        /// zero step still moves by 1.
        /// </summary>
        [SerializeField, Min(1)] private int loopEditStep = 1;
        [SerializeField, Min(1)] private int walletEditStep = 100;

        /// <summary>
        /// Set true only when TryLoadSceneById reports success and never cleared here, so the hub
        /// stays inert until the scene is replaced.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Upgrade effects are stored as integer hundredths; for example, 25 units of
        /// IaiChargeTimeReduction become 0.25 seconds.
        /// </summary>
        private const float UpgradeUnitScale = 0.01f;
        /// <summary>
        /// Reused by Update and OnGUI so neither allocates per frame; its capacity of 9 matches the
        /// nine digit purchase keys.
        /// </summary>
        private readonly System.Collections.Generic.List<int> visibleNodeIndices = new(9);
        /// <summary>
        /// Starts at 0 and changes only through SetSelectedPracticePhaseIndex.
        /// OnStartPracticePressed clamps it again because the unlocked count can shrink after a
        /// reset.
        /// </summary>
        private int selectedPracticePhaseIndex;

        public UpgradeDatabase UpgradeDatabase => upgradeDatabase;
        public int WalletFp => PlayerWalletSystem.CurrentFp;
        public int LoopCount
        {
            get
            {
                RunFlowController flow = ResolveFlowController();
                // Reads as 0 when no RunFlowController exists in the scene.
                return flow != null ? flow.LoopCount : 0;
            }
        }
        public int BombBonus => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BombInitialCountAdd);
        public int AttackPowerStacks => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.PlayerShotDamageAddStack);
        public int InstantReviveBonus => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.InstantReviveStockAdd);
        public int PlayerBitCount => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.PlayerBitCountAdd);
        public int IaiChargeReductionUnits => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.IaiChargeTimeReduction);
        public int IaiClearRadiusAddUnits => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.IaiClearRadiusAdd);
        public float IaiChargeReductionSeconds => IaiChargeReductionUnits * UpgradeUnitScale;
        public float IaiClearRadiusAdd => IaiClearRadiusAddUnits * UpgradeUnitScale;
        /// <summary>
        /// An unlock counts as owned once the summed effect of its type is positive.
        /// </summary>
        public bool IsKihakuUnlocked => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.KihakuUnlock) > 0;
        /// <summary>
        /// Needs both the unlock and the runtime toggle, so a toggle left on has no effect after
        /// the unlock is reset.
        /// </summary>
        public bool IsKihakuEnabled => IsKihakuUnlocked && KihakuRuntimeState.IsEnabled;
        public bool IsMusouUnlocked => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BossStartAtBgmHighThreshold) > 0;
        public bool IsMeikyoUnlocked => MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BossStartAtBgmLowThreshold) > 0;
        public bool IsMusouEnabled => IsMusouUnlocked && BossStartModifierRuntimeState.MusouEnabled;
        public bool IsMeikyoEnabled => IsMeikyoUnlocked && BossStartModifierRuntimeState.MeikyoEnabled;
        public int SelectedPracticePhaseIndex => selectedPracticePhaseIndex;
        public int PracticePhaseCount
        {
            get
            {
                // Max selectable index plus one, capped by the boss phase count and floored at 1.
                // For example, an index of 4 gives 5, a 3-phase boss caps it to 3, and an index of
                // -1 gives 0, raised to 1.
                int unlockedCount = PracticeProgressSystem.MaxSelectablePhaseIndex + 1;
                if (bossData != null && bossData.PhaseCount > 0)
                {
                    unlockedCount = Mathf.Min(unlockedCount, bossData.PhaseCount);
                }

                return Mathf.Max(1, unlockedCount);
            }
        }

        private void Update()
        {
            // Runs before the loading check, so the window size is still enforced while a scene is
            // loading.
            LogicalScreenUtility.EnforceMinimumWindowSize();
            if (loading)
            {
                return;
            }

            // Purchases are handled even when debug edit is disabled.
            TickUpgradePurchaseInput();
            if (!enableDebugEdit)
            {
                return;
            }

            if (Input.GetKeyDown(loopMinusKey) || Input.GetKeyDown(loopPlusKey))
            {
                // If both keys of a pair go down in the same frame, the plus key wins.
                TryAdjustLoopCount(Input.GetKeyDown(loopPlusKey) ? Mathf.Max(1, loopEditStep) : -Mathf.Max(1, loopEditStep));
            }

            if (Input.GetKeyDown(walletMinusKey) || Input.GetKeyDown(walletPlusKey))
            {
                AdjustWalletForDebug(Input.GetKeyDown(walletPlusKey) ? Mathf.Max(1, walletEditStep) : -Mathf.Max(1, walletEditStep));
            }

            if (Input.GetKeyDown(resetDebugProgressKey))
            {
                ResetDebugProgress();
            }
        }

        public void OnStartRunPressed()
        {
            if (loading)
            {
                return;
            }

            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                Debug.LogWarning("MetaHubFlowEntry: RunFlowController not found.");
                return;
            }

            // The banner is queued for the coming loop before the load and cleared if the load
            // fails, so a stale banner cannot show up later.
            RunDayBannerRuntimeState.SetPending(flow.LoopCount + 1);
            loading = flow.TryLoadSceneById(FlowSceneId.Game);
            if (!loading)
            {
                RunDayBannerRuntimeState.Clear();
                Debug.LogWarning("MetaHubFlowEntry: Could not load Game scene.");
            }
        }

        public void OnStartPracticePressed()
        {
            if (loading)
            {
                return;
            }

            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                Debug.LogWarning("MetaHubFlowEntry: RunFlowController not found.");
                return;
            }

            // Clamped again in case progress shrank since selection. The run banner is cleared so
            // a practice run does not show a day banner.
            PracticeRunRuntimeState.SetPending(Mathf.Clamp(selectedPracticePhaseIndex, 0, PracticePhaseCount - 1));
            RunDayBannerRuntimeState.Clear();

            loading = flow.TryLoadSceneById(FlowSceneId.Game);
            if (!loading)
            {
                PracticeRunRuntimeState.Clear();
                Debug.LogWarning("MetaHubFlowEntry: Could not load Game scene for Practice.");
            }
        }

        public void OnBackToTitlePressed()
        {
            if (loading)
            {
                return;
            }

            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                Debug.LogWarning("MetaHubFlowEntry: RunFlowController not found.");
                return;
            }

            loading = flow.TryLoadSceneById(FlowSceneId.Title);
            if (!loading)
            {
                Debug.LogWarning("MetaHubFlowEntry: Could not load Title scene.");
            }
        }

        /// <summary>
        /// Returns true whenever a controller is found, whether or not SetLoopCount actually
        /// changed the value; delta may be negative.
        /// </summary>
        public bool TryAdjustLoopCount(int delta)
        {
            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                return false;
            }

            flow.SetLoopCount(flow.LoopCount + delta);
            return true;
        }

        public void SetLoopCountForDebug(int value)
        {
            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                return;
            }

            flow.SetLoopCount(value);
        }

        public void AdjustWalletForDebug(int delta)
        {
            PlayerWalletSystem.AddForDebug(delta);
        }

        public void SetWalletForDebug(int value)
        {
            PlayerWalletSystem.SetFpForDebug(value);
        }

        /// <summary>
        /// Loop-count reset is skipped when no controller is found, but every static progress store
        /// listed below is still reset.
        /// </summary>
        public void ResetDebugProgress()
        {
            RunFlowController flow = ResolveFlowController();
            if (flow != null)
            {
                flow.ResetLoopCountForDebug();
            }

            PlayerWalletSystem.ResetForDebug();
            EventArchiveSystem.ResetForDebug();
            CombatEventArchiveSystem.ResetForDebug();
            MetaUpgradeState.ResetForDebug();
            KihakuRuntimeState.ResetForDebug();
            PracticeProgressSystem.ResetForDebug();
            BossStartModifierRuntimeState.ResetForDebug();
        }

        /// <summary>
        /// When locked, forces the toggle off instead of flipping it, clearing any enabled state
        /// left over from before a reset.
        /// </summary>
        public void ToggleKihakuEnabled()
        {
            if (!IsKihakuUnlocked)
            {
                KihakuRuntimeState.SetEnabled(false);
                return;
            }

            KihakuRuntimeState.SetEnabled(!KihakuRuntimeState.IsEnabled);
        }

        public void ToggleMusouEnabled()
        {
            if (!IsMusouUnlocked)
            {
                BossStartModifierRuntimeState.SetMusouEnabled(false);
                return;
            }

            BossStartModifierRuntimeState.SetMusouEnabled(!BossStartModifierRuntimeState.MusouEnabled);
        }

        public void ToggleMeikyoEnabled()
        {
            if (!IsMeikyoUnlocked)
            {
                BossStartModifierRuntimeState.SetMeikyoEnabled(false);
                return;
            }

            BossStartModifierRuntimeState.SetMeikyoEnabled(!BossStartModifierRuntimeState.MeikyoEnabled);
        }

        public void SetSelectedPracticePhaseIndex(int phaseIndex)
        {
            // Clamped to the unlocked range; for example, 7 with 3 unlocked phases stores 2.
            selectedPracticePhaseIndex = Mathf.Clamp(phaseIndex, 0, PracticePhaseCount - 1);
        }

        /// <summary>
        /// With boss data the label reads "2. Name". Without it, the label is the generic phase
        /// text plus the number. A blank phase name still keeps the "2. " prefix before the generic
        /// text.
        /// </summary>
        public string GetPracticePhaseLabel(int phaseIndex)
        {
            int clamped = Mathf.Clamp(phaseIndex, 0, PracticePhaseCount - 1);
            if (bossData == null || bossData.PhaseCount <= 0)
            {
                return Game.UI.UiTextCatalog.Phase + " " + (clamped + 1);
            }

            BossData.PhaseData phase = bossData.GetPhase(clamped);
            string name = phase.ResolveDisplayName();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = Game.UI.UiTextCatalog.Phase + " " + (clamped + 1);
            }

            return (clamped + 1) + ". " + name;
        }

        /// <summary>
        /// A successful lookup is cached. A failed one leaves the field null, so the scene is
        /// searched again on the next call.
        /// </summary>
        private RunFlowController ResolveFlowController()
        {
            if (runFlowController != null)
            {
                return runFlowController;
            }

            runFlowController = FindFirstObjectByType<RunFlowController>();
            return runFlowController;
        }

        /// <summary>
        /// Draws the debug readout with immediate-mode GUI. It recomputes the upgrade totals
        /// directly instead of through the public properties, but uses the same effect types and
        /// unit scale.
        /// </summary>
        private void OnGUI()
        {
            if (!showDebugHint)
            {
                return;
            }

            RunFlowController flow = ResolveFlowController();
            int loopCount = flow != null ? flow.LoopCount : 0;
            int wallet = PlayerWalletSystem.CurrentFp;
            int bombBonus = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BombInitialCountAdd);
            int attackStacks = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.PlayerShotDamageAddStack);
            int revive = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.InstantReviveStockAdd);
            int bits = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.PlayerBitCountAdd);
            float iaiChargeReduction = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.IaiChargeTimeReduction) * UpgradeUnitScale;
            float iaiRadiusAdd = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.IaiClearRadiusAdd) * UpgradeUnitScale;

            GUI.Label(new Rect(20f, 20f, 640f, 24f), Game.UI.UiTextCatalog.UpgradeShopTitle + ": " + Game.UI.UiTextCatalog.StartNextLoop);
            GUI.Label(new Rect(20f, 48f, 640f, 24f), string.Format("{0}: {1}   {2}: {3}", Game.UI.UiTextCatalog.WalletLabel, wallet, Game.UI.UiTextCatalog.LoopCountLabel, loopCount));
            GUI.Label(new Rect(20f, 76f, 700f, 24f), string.Format("{0}: +{1}", Game.UI.UiTextCatalog.BombBonus, bombBonus));
            // Attack bonus is shown as stacks times 0.1; for example, 3 stacks read "+0.3 (stacks
            // 3)".
            GUI.Label(new Rect(20f, 100f, 980f, 24f), string.Format("{0}: +{1:0.0}  (stacks {2})  {3}: +{4}  {5}: {6}  {7}: {8} -{9:0.00}s  {10} +{11:0.00}", Game.UI.UiTextCatalog.AttackAdd, attackStacks * 0.1f, attackStacks, Game.UI.UiTextCatalog.Revive, revive, Game.UI.UiTextCatalog.Bits, bits, Game.UI.UiTextCatalog.IaiBase, Game.UI.UiTextCatalog.Charge, iaiChargeReduction, Game.UI.UiTextCatalog.Radius, iaiRadiusAdd));
            GUI.Label(new Rect(20f, 124f, 980f, 24f), Game.UI.UiTextCatalog.BossStart + ": 無想 " + (IsMusouEnabled ? Game.UI.UiTextCatalog.On : (IsMusouUnlocked ? Game.UI.UiTextCatalog.Off : Game.UI.UiTextCatalog.Locked)) + "  明鏡 " + (IsMeikyoEnabled ? Game.UI.UiTextCatalog.On : (IsMeikyoUnlocked ? Game.UI.UiTextCatalog.Off : Game.UI.UiTextCatalog.Locked)));
            GUI.Label(new Rect(20f, 148f, 980f, 24f), string.Format("{0}: {1}  {2}={3}", Game.UI.UiTextCatalog.Practice, GetPracticePhaseLabel(selectedPracticePhaseIndex), Game.UI.UiTextCatalog.Unlocked, PracticePhaseCount));

            if (enableDebugEdit)
            {
                GUI.Label(
                    new Rect(20f, 172f, 980f, 24f),
                    $"Debug Edit  {Game.UI.UiTextCatalog.LoopCountLabel}: {loopMinusKey}/{loopPlusKey} (+/-{Mathf.Max(1, loopEditStep)})  {Game.UI.UiTextCatalog.TrainingPointShort}: {walletMinusKey}/{walletPlusKey} (+/-{Mathf.Max(1, walletEditStep)})");
            }

            UpgradeNodeData[] nodes = upgradeDatabase != null ? upgradeDatabase.Nodes : null;
            if (nodes == null)
            {
                GUI.Label(new Rect(20f, 176f, 700f, 24f), Game.UI.UiTextCatalog.NoUpgradeDatabase);
                return;
            }

            // Uses the same list as TickUpgradePurchaseInput, so the displayed number row + 1 is
            // the digit that buys that node.
            BuildVisibleNodeIndexList(visibleNodeIndices, 9);
            int visibleCount = visibleNodeIndices.Count;
            for (int row = 0; row < visibleCount; row++)
            {
                int index = visibleNodeIndices[row];
                // Rows whose index falls outside the node array are skipped, leaving a gap rather
                // than shifting later rows up.
                UpgradeNodeData node = index >= 0 && index < nodes.Length ? nodes[index] : null;
                if (node == null)
                {
                    continue;
                }

                string stateText = BuildNodeStateText(node, wallet);
                GUI.Label(new Rect(20f, 176f + (row * 26f), 900f, 24f), $"[{row + 1}] {node.ResolvedDisplayName} ({node.PriceFp} {Game.UI.UiTextCatalog.TrainingPointShort}) - {stateText}");
            }
        }

        /// <summary>
        /// Handles at most one purchase per frame: the first row whose key is down gets one
        /// attempt, and the method returns whether it succeeds or fails.
        /// </summary>
        private void TickUpgradePurchaseInput()
        {
            if (loading)
            {
                return;
            }

            UpgradeNodeData[] nodes = upgradeDatabase != null ? upgradeDatabase.Nodes : null;
            if (nodes == null)
            {
                return;
            }

            BuildVisibleNodeIndexList(visibleNodeIndices, 9);
            int visibleCount = visibleNodeIndices.Count;
            for (int row = 0; row < visibleCount; row++)
            {
                if (!IsPurchaseKeyPressed(row))
                {
                    continue;
                }

                int index = visibleNodeIndices[row];
                if (TryPurchaseNodeByIndex(index))
                {
                    return;
                }

                UpgradeNodeData node = index >= 0 && index < nodes.Length ? nodes[index] : null;
                Debug.Log($"MetaHub: Purchase failed for node '{(node != null ? node.ResolvedDisplayName : "null")}'.");
                return;
            }
        }

        /// <summary>
        /// Builds the row list in two passes. The first pass counts nodes per effect type, ignoring
        /// null and KihakuUnlock nodes. In the second pass, a type with one node is listed at its
        /// own index. A type with several nodes collapses into one row, placed where its first node
        /// sits and filled by ResolveVisibleStackNodeIndex. For example, nodes [bomb, attack,
        /// attack, revive] give [0, chosen attack index, 3]. Listing stops at maxCount.
        /// </summary>
        public void BuildVisibleNodeIndexList(System.Collections.Generic.List<int> output, int maxCount = 9)
        {
            if (output == null)
            {
                return;
            }

            output.Clear();
            UpgradeNodeData[] nodes = upgradeDatabase != null ? upgradeDatabase.Nodes : null;
            if (nodes == null || nodes.Length == 0)
            {
                return;
            }

            // Sized to 32 slots. Effect values outside that range are never counted, so their
            // nodes are each listed separately as unstacked.
            int[] effectTypeCounts = new int[32];
            for (int i = 0; i < nodes.Length; i++)
            {
                UpgradeNodeData node = nodes[i];
                if (node == null || node.EffectType == UpgradeEffectType.KihakuUnlock)
                {
                    continue;
                }

                int effectIndex = (int)node.EffectType;
                if (effectIndex >= 0 && effectIndex < effectTypeCounts.Length)
                {
                    effectTypeCounts[effectIndex]++;
                }
            }

            bool[] queuedEffectTypes = new bool[effectTypeCounts.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                if (output.Count >= maxCount)
                {
                    return;
                }

                UpgradeNodeData node = nodes[i];
                if (node == null || node.EffectType == UpgradeEffectType.KihakuUnlock)
                {
                    continue;
                }

                int effectIndex = (int)node.EffectType;
                bool isStackedType = effectIndex >= 0 &&
                                     effectIndex < effectTypeCounts.Length &&
                                     effectTypeCounts[effectIndex] > 1;
                if (!isStackedType)
                {
                    output.Add(i);
                    continue;
                }

                // Later nodes of an already-queued stacked type are skipped, keeping one row per
                // stacked type.
                if (queuedEffectTypes[effectIndex])
                {
                    continue;
                }

                queuedEffectTypes[effectIndex] = true;
                int stackIndex = ResolveVisibleStackNodeIndex(nodes, effectIndex, i);
                if (stackIndex >= 0)
                {
                    output.Add(stackIndex);
                }
            }
        }

        /// <summary>
        /// Picks which tier of a stacked effect to show. The first unpurchased node with
        /// prerequisites met comes first, then the last purchased node, then the first matching
        /// node, then fallbackIndex. For example, with attack nodes at 1, 2 and 5, where 1 is
        /// bought and 2 has its prerequisites met, it returns 2; if all three are bought, it
        /// returns 5.
        /// </summary>
        private static int ResolveVisibleStackNodeIndex(UpgradeNodeData[] nodes, int effectTypeIndex, int fallbackIndex)
        {
            int firstPurchasable = -1;
            int lastPurchased = -1;
            int firstMatching = -1;

            for (int i = 0; i < nodes.Length; i++)
            {
                UpgradeNodeData node = nodes[i];
                if (node == null || (int)node.EffectType != effectTypeIndex)
                {
                    continue;
                }

                if (firstMatching < 0)
                {
                    firstMatching = i;
                }

                if (MetaUpgradeState.IsPurchased(node))
                {
                    lastPurchased = i;
                }
                else if (firstPurchasable < 0 && MetaUpgradeState.HasAllPrerequisites(node))
                {
                    firstPurchasable = i;
                }
            }

            if (firstPurchasable >= 0)
            {
                return firstPurchasable;
            }

            if (lastPurchased >= 0)
            {
                return lastPurchased;
            }

            return firstMatching >= 0 ? firstMatching : fallbackIndex;
        }

        /// <summary>
        /// A missing database or an out-of-range index returns false without calling
        /// MetaUpgradeState.
        /// </summary>
        public bool TryPurchaseNodeByIndex(int index)
        {
            UpgradeNodeData[] nodes = upgradeDatabase != null ? upgradeDatabase.Nodes : null;
            if (nodes == null || index < 0 || index >= nodes.Length)
            {
                return false;
            }

            return MetaUpgradeState.TryPurchase(nodes[index]);
        }

        public int GetNodeCount()
        {
            UpgradeNodeData[] nodes = upgradeDatabase != null ? upgradeDatabase.Nodes : null;
            return nodes != null ? nodes.Length : 0;
        }

        public UpgradeNodeData GetNode(int index)
        {
            UpgradeNodeData[] nodes = upgradeDatabase != null ? upgradeDatabase.Nodes : null;
            if (nodes == null || index < 0 || index >= nodes.Length)
            {
                return null;
            }

            return nodes[index];
        }

        /// <summary>
        /// Row 0 to 8 map to digit keys 1 to 9, on either the main row or the keypad; any other row
        /// never fires.
        /// </summary>
        private static bool IsPurchaseKeyPressed(int index)
        {
            return index switch
            {
                0 => Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1),
                1 => Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2),
                2 => Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3),
                3 => Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4),
                4 => Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5),
                5 => Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6),
                6 => Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7),
                7 => Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8),
                8 => Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9),
                _ => false
            };
        }

        /// <summary>
        /// Checks states in a fixed priority: invalid, purchased, locked, short of funds, buyable.
        /// A locked node reports the phase to reach only when it has a positive phase requirement
        /// not yet met; otherwise it reports a generic prerequisite lock. It is static so any UI
        /// can pass its own wallet value.
        /// </summary>
        public static string BuildNodeStateText(UpgradeNodeData node, int wallet)
        {
            if (node == null)
            {
                return Game.UI.UiTextCatalog.StateInvalid;
            }

            if (MetaUpgradeState.IsPurchased(node))
            {
                return Game.UI.UiTextCatalog.StatePurchased;
            }

            if (!MetaUpgradeState.HasAllPrerequisites(node))
            {
                int requiredPhaseNumber = MetaUpgradeState.GetRequiredReachedPhaseNumber(node);
                if (requiredPhaseNumber > 0 && !MetaUpgradeState.HasReachedRequiredPhase(node))
                {
                    return Game.UI.UiTextCatalog.StateLockedReachPhase(requiredPhaseNumber);
                }

                return Game.UI.UiTextCatalog.StateLockedPrerequisite;
            }

            if (wallet < node.PriceFp)
            {
                return Game.UI.UiTextCatalog.StateNeedFp;
            }

            return Game.UI.UiTextCatalog.StateBuyable;
        }
    }
}
