/*
 * Builds the whole meta-hub upgrade screen in code at startup and keeps it in sync with a
 * MetaHubFlowEntry, which holds the wallet, loop count, upgrade nodes, practice phases and
 * boss-start toggles. Start resolves the flow entry, makes sure exactly one EventSystem exists,
 * builds the canvas and widgets, then does a first refresh. Update then runs popup input and a
 * full refresh every frame, so labels, row states and selection follow the flow entry without
 * explicit change events. Button callbacks forward actions to the flow entry and refresh at once.
 * The practice-phase popup is a hand-built scrolling list whose option buttons are rebuilt only
 * when the phase labels change.
 */
using System.Collections.Generic;
using Game.Controllers;
using Game.Data;
using Game.Systems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.UI
{
    /// <summary>
    /// MonoBehaviour that owns every widget it creates. The private widget fields stay null until
    /// BuildUi runs, and Update uses walletText being null as the sign that nothing was built.
    /// </summary>
    public sealed class MetaHubRuntimeUI : MonoBehaviour
    {
        /// <summary>
        /// When false, Start does nothing, so no UI is built and Update returns early every frame.
        /// </summary>
        [SerializeField] private bool buildOnStart = true;
        /// <summary>
        /// Optional inspector reference. If it is left empty, Start searches the scene for the
        /// first MetaHubFlowEntry.
        /// </summary>
        [SerializeField] private MetaHubFlowEntry flowEntry;
        private Text walletText;
        private Text loopText;
        private Text bombBonusText;
        private Text debugHintText;
        private Text descriptionTitleText;
        private Text descriptionText;
        private Button practiceSelectorButton;
        private Text practiceSelectorText;
        private GameObject practicePopupObject;
        private RectTransform practicePopupContent;
        private Button startRunButton;
        private Button backToTitleButton;
        private Button musouToggleButton;
        private Text musouToggleLabel;
        private Button meikyoToggleButton;
        private Text meikyoToggleLabel;
        /// <summary>
        /// One entry per fixed upgrade row, created once in BuildUi. Each row's nodeIndex is
        /// rewritten on every refresh, and -1 marks a row that is currently hidden.
        /// </summary>
        private readonly List<NodeRow> nodeRows = new List<NodeRow>();
        /// <summary>
        /// Reused each refresh as the output buffer for BuildVisibleNodeIndexList. The capacity of
        /// 9 matches the row count used in BuildUi and RefreshAll.
        /// </summary>
        private readonly List<int> visibleNodeIndices = new List<int>(9);
        /// <summary>
        /// Cached copy of the labels the popup buttons were last built from.
        /// RefreshPracticeDropdown compares it against the flow entry to decide whether the popup
        /// has to be rebuilt.
        /// </summary>
        private readonly List<string> practicePhaseOptions = new List<string>(32);
        private readonly List<Button> practiceOptionButtons = new List<Button>(32);
        private readonly List<Text> practiceOptionLabels = new List<Text>(32);
        /// <summary>
        /// Index of the popup option that last had focus, or -1 when none is being tracked.
        /// TickPracticePopupInput uses it to scroll only when focus moves to a different option.
        /// </summary>
        private int lastPracticePopupFocusIndex = -1;

        /// <summary>
        /// Order matters here. The flow entry must be resolved before BuildUi, because button
        /// listeners are bound directly to its methods. EnsureEventSystem runs before the first
        /// RefreshAll so that default selection has an EventSystem to work with.
        /// </summary>
        private void Start()
        {
            if (!buildOnStart)
            {
                return;
            }

            // Fallback lookup used only when no reference was assigned in the inspector.
            if (flowEntry == null)
            {
                flowEntry = FindFirstObjectByType<MetaHubFlowEntry>();
            }

            if (flowEntry == null)
            {
                Debug.LogWarning("MetaHubRuntimeUI: MetaHubFlowEntry not found.");
                return;
            }

            // Without an EventSystem, clicks, keyboard or gamepad navigation, and
            // SetSelectedGameObject would all do nothing.
            EnsureEventSystem();
            BuildUi();
            RefreshAll();
        }

        /// <summary>
        /// Every frame: popup input is handled first, then all labels and row states are rebuilt
        /// from the flow entry. This per-frame refresh is the only way the screen sees changes made
        /// elsewhere.
        /// </summary>
        private void Update()
        {
            if (flowEntry == null || walletText == null)
            {
                return;
            }

            // Runs before RefreshAll so that focus corrections made by the popup are already in
            // place when option colors are recomputed in the same frame.
            TickPracticePopupInput();
            RefreshAll();
        }

        /// <summary>
        /// Creates the full widget hierarchy once. Every element is anchored to the top-left of its
        /// parent with a top-left pivot, so the position vectors are offsets measured down and
        /// right from the panel's top-left corner, in reference-resolution units.
        /// </summary>
        private void BuildUi()
        {
            Font runtimeFont = ResolveRuntimeFont();

            // Screen-space overlay canvas. GraphicRaycaster is needed so pointer events reach the
            // buttons and the hover triggers.
            GameObject canvasObject = new GameObject("MetaHubCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales by height alone. Against the 1080 reference, a 2160-tall
            // screen doubles every size whatever its width, so on narrow aspect ratios the
            // right-hand column can extend past the panel.
            scaler.matchWidthOrHeight = 1f;

            GameObject backdrop = CreateUiObject("Backdrop", canvasObject.transform);
            Image backdropImage = backdrop.AddComponent<Image>();
            backdropImage.color = new Color(0.015f, 0.02f, 0.03f, 1f);
            RectTransform backdropRect = backdrop.GetComponent<RectTransform>();
            backdropRect.anchorMin = new Vector2(0f, 0f);
            backdropRect.anchorMax = new Vector2(1f, 1f);
            backdropRect.offsetMin = Vector2.zero;
            backdropRect.offsetMax = Vector2.zero;

            GameObject panel = CreateUiObject("Panel", canvasObject.transform);
            Image panelImage = panel.AddComponent<Image>();
            panelImage.color = new Color(0.04f, 0.07f, 0.1f, 1f);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.05f, 0.07f);
            panelRect.anchorMax = new Vector2(0.95f, 0.93f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;

            CreateText("TitleText", panel.transform, runtimeFont, 42, TextAnchor.UpperLeft, UiTextCatalog.UpgradeShopTitle, new Vector2(30f, -24f), new Vector2(900f, 70f));

            walletText = CreateText("WalletText", panel.transform, runtimeFont, 28, TextAnchor.UpperLeft, string.Empty, new Vector2(32f, -100f), new Vector2(840f, 48f));
            loopText = CreateText("LoopText", panel.transform, runtimeFont, 28, TextAnchor.UpperLeft, string.Empty, new Vector2(32f, -148f), new Vector2(840f, 48f));
            bombBonusText = CreateText("BombBonusText", panel.transform, runtimeFont, 28, TextAnchor.UpperLeft, string.Empty, new Vector2(32f, -196f), new Vector2(900f, 48f));

            // The right-hand column starts at x=1220. The run and title buttons call the flow
            // entry's handlers directly, with no refresh; the next Update picks up any resulting
            // change.
            startRunButton = CreateButton("StartRunButton", panel.transform, runtimeFont, UiTextCatalog.StartNextLoop, new Vector2(1220f, -24f), new Vector2(290f, 72f), new Color(0.16f, 0.38f, 0.23f, 0.95f));
            startRunButton.onClick.AddListener(flowEntry.OnStartRunPressed);

            backToTitleButton = CreateButton("BackToTitleButton", panel.transform, runtimeFont, UiTextCatalog.BackToTitle, new Vector2(1220f, -104f), new Vector2(290f, 54f), new Color(0.18f, 0.2f, 0.35f, 0.95f));
            backToTitleButton.onClick.AddListener(flowEntry.OnBackToTitlePressed);

            Button kihakuToggleButton = CreateButton("KihakuToggleButton", panel.transform, runtimeFont, "気迫 ON/OFF", new Vector2(1220f, -166f), new Vector2(290f, 54f), new Color(0.2f, 0.3f, 0.18f, 0.95f));
            kihakuToggleButton.onClick.AddListener(() =>
            {
                flowEntry.ToggleKihakuEnabled();
                RefreshAll();
            });
            kihakuToggleButton.gameObject.SetActive(false);

            // The musou and meikyo toggles sit side by side at 140 units each, at x=1220 and
            // x=1370, which fills the 290-unit column width. Their visibility is decided every
            // frame in RefreshBossStartToggles.
            musouToggleButton = CreateButton("MusouToggleButton", panel.transform, runtimeFont, string.Empty, new Vector2(1220f, -166f), new Vector2(140f, 54f), new Color(0.2f, 0.24f, 0.34f, 0.95f));
            musouToggleLabel = musouToggleButton.GetComponentInChildren<Text>();
            // RefreshAll is called straight after the toggle so the ON/OFF label changes in the
            // same click instead of waiting for the next Update.
            musouToggleButton.onClick.AddListener(() =>
            {
                flowEntry.ToggleMusouEnabled();
                RefreshAll();
            });

            meikyoToggleButton = CreateButton("MeikyoToggleButton", panel.transform, runtimeFont, string.Empty, new Vector2(1370f, -166f), new Vector2(140f, 54f), new Color(0.2f, 0.24f, 0.34f, 0.95f));
            meikyoToggleLabel = meikyoToggleButton.GetComponentInChildren<Text>();
            meikyoToggleButton.onClick.AddListener(() =>
            {
                flowEntry.ToggleMeikyoEnabled();
                RefreshAll();
            });

            CreateText("PracticeLabel", panel.transform, runtimeFont, 22, TextAnchor.UpperLeft, UiTextCatalog.PracticePhase, new Vector2(1220f, -226f), new Vector2(290f, 32f));
            // The selector button shows the current phase label and opens the popup.
            // ConfigurePracticeLabelText lets long labels shrink to fit rather than wrap.
            practiceSelectorButton = CreateButton("PracticePhaseSelector", panel.transform, runtimeFont, string.Empty, new Vector2(1220f, -262f), new Vector2(290f, 48f), new Color(0.12f, 0.14f, 0.2f, 0.96f));
            practiceSelectorText = practiceSelectorButton.GetComponentInChildren<Text>();
            practiceSelectorButton.onClick.AddListener(TogglePracticePopup);
            ConfigurePracticeLabelText(practiceSelectorText);

            // The popup is built once and starts hidden. Its option buttons are created later by
            // RebuildPracticePopupOptions, during the first RefreshAll.
            CreatePracticePopup(panel.transform, runtimeFont, new Vector2(1220f, -314f), new Vector2(290f, 260f));
            practicePopupObject.SetActive(false);

            Button startPracticeButton = CreateButton("StartPracticeButton", panel.transform, runtimeFont, UiTextCatalog.StartPractice, new Vector2(1220f, -318f), new Vector2(290f, 54f), new Color(0.2f, 0.26f, 0.36f, 0.95f));
            startPracticeButton.onClick.AddListener(flowEntry.OnStartPracticePressed);

            // Side panel filled by ShowNodeDescription when a node row is hovered or selected, and
            // emptied on exit or deselect.
            GameObject descriptionPanel = CreateUiObject("UpgradeDescriptionPanel", panel.transform);
            Image descriptionPanelImage = descriptionPanel.AddComponent<Image>();
            descriptionPanelImage.color = new Color(0.08f, 0.10f, 0.14f, 0.96f);
            RectTransform descriptionPanelRect = descriptionPanel.GetComponent<RectTransform>();
            descriptionPanelRect.anchorMin = new Vector2(0f, 1f);
            descriptionPanelRect.anchorMax = new Vector2(0f, 1f);
            descriptionPanelRect.pivot = new Vector2(0f, 1f);
            descriptionPanelRect.anchoredPosition = new Vector2(1220f, -656f);
            descriptionPanelRect.sizeDelta = new Vector2(290f, 180f);

            descriptionTitleText = CreateText("DescriptionTitle", descriptionPanel.transform, runtimeFont, 20, TextAnchor.UpperLeft, string.Empty, new Vector2(14f, -12f), new Vector2(262f, 32f));
            descriptionText = CreateText("DescriptionText", descriptionPanel.transform, runtimeFont, 18, TextAnchor.UpperLeft, string.Empty, new Vector2(14f, -48f), new Vector2(262f, 120f));
            descriptionText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Wrapping with vertical truncation keeps long descriptions inside the fixed 262x120
            // text area instead of spilling below the panel.
            descriptionText.verticalOverflow = VerticalWrapMode.Truncate;

            // Fixed number of upgrade rows. RefreshAll asks the flow entry for at most this many
            // visible nodes and hides any rows left over.
            const int rowCount = 9;
            GameObject listContainer = CreateUiObject("UpgradeListScroll", panel.transform);
            RectTransform listContainerRect = listContainer.GetComponent<RectTransform>();
            listContainerRect.anchorMin = new Vector2(0f, 1f);
            listContainerRect.anchorMax = new Vector2(0f, 1f);
            listContainerRect.pivot = new Vector2(0f, 1f);
            listContainerRect.anchoredPosition = new Vector2(32f, -280f);
            listContainerRect.sizeDelta = new Vector2(1160f, 640f);
            Image listContainerImage = listContainer.AddComponent<Image>();
            // A nearly transparent image gives the Mask a graphic to clip against and makes the
            // empty list area receive scroll-wheel and drag events. showMaskGraphic false keeps
            // the image itself from being drawn.
            listContainerImage.color = new Color(1f, 1f, 1f, 0.01f);

            Mask listMask = listContainer.AddComponent<Mask>();
            listMask.showMaskGraphic = false;

            ScrollRect scrollRect = listContainer.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 34f;

            GameObject content = CreateUiObject("Content", listContainer.transform);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            // Content height is rowCount times the 82-unit row pitch: 9 × 82 = 738. Against the
            // 640-unit viewport, that leaves 98 units of vertical scrolling. Rows are 70 tall,
            // leaving a 12-unit gap between them.
            contentRect.sizeDelta = new Vector2(0f, rowCount * 82f);

            scrollRect.viewport = listContainerRect;
            scrollRect.content = contentRect;

            for (int i = 0; i < rowCount; i++)
            {
                float y = -(i * 82f);
                Button nodeButton = CreateButton($"NodeButton_{i + 1}", content.transform, runtimeFont, string.Empty, new Vector2(0f, y), new Vector2(1160f, 70f), new Color(0.18f, 0.2f, 0.28f, 0.94f));
                Text nodeLabel = nodeButton.GetComponentInChildren<Text>();

                // A per-iteration copy is needed because a C# for-loop variable is shared across
                // iterations. Lambdas capturing i directly would all see its final value, 9, which
                // is out of range.
                int capturedIndex = i;
                nodeButton.onClick.AddListener(() => OnNodeButtonPressed(capturedIndex));
                AddNodeHoverEvents(nodeButton.gameObject, capturedIndex);
                // nodeIndex starts at -1 so that a click arriving before the first refresh is
                // ignored by OnNodeButtonPressed.
                nodeRows.Add(new NodeRow { button = nodeButton, label = nodeLabel, nodeIndex = -1 });
            }
        }

        /// <summary>
        /// Full redraw from the flow entry, called every frame and after each button action. Header
        /// text comes first, then toggles and the practice selector, then each row is mapped to a
        /// visible node and enabled or disabled. Default focus is repaired last, once button
        /// interactability is final.
        /// </summary>
        private void RefreshAll()
        {
            if (walletText != null)
            {
                walletText.text = $"{UiTextCatalog.WalletLabel}: {flowEntry.WalletFp}";
            }

            if (loopText != null)
            {
                loopText.text = $"{UiTextCatalog.LoopCountLabel}: {flowEntry.LoopCount}";
            }

            if (bombBonusText != null)
            {
                // AttackPowerStacks is shown scaled by 0.1 with one decimal place, so 3 stacks
                // reads "ATK +0.3". The iai charge reduction and radius are shown with two
                // decimals.
                bombBonusText.text = $"{UiTextCatalog.BombBonus} +{flowEntry.BombBonus}  ATK +{flowEntry.AttackPowerStacks * 0.1f:0.0}  {UiTextCatalog.Revive} +{flowEntry.InstantReviveBonus}  {UiTextCatalog.Bits} {flowEntry.PlayerBitCount}  {UiTextCatalog.IaiBase} {UiTextCatalog.Charge}-{flowEntry.IaiChargeReductionSeconds:0.00}s {UiTextCatalog.Radius}+{flowEntry.IaiClearRadiusAdd:0.00}";
            }

            RefreshBossStartToggles();

            RefreshPracticeDropdown();

            int wallet = flowEntry.WalletFp;
            // Fills visibleNodeIndices with up to 9 node indices. The row loop below relies on
            // that list length to know how many rows to show.
            flowEntry.BuildVisibleNodeIndexList(visibleNodeIndices, 9);

            for (int i = 0; i < nodeRows.Count; i++)
            {
                NodeRow row = nodeRows[i];
                // Rows beyond the number of visible nodes are hidden and reset to -1, which makes
                // clicks and description lookups on them no-ops.
                if (i >= visibleNodeIndices.Count)
                {
                    row.nodeIndex = -1;
                    row.button.gameObject.SetActive(false);
                    continue;
                }

                row.button.gameObject.SetActive(true);
                row.nodeIndex = visibleNodeIndices[i];
                UpgradeNodeData node = flowEntry.GetNode(row.nodeIndex);
                // A visible index with no node data still shows a numbered row, marked missing and
                // disabled, so the numbering stays continuous.
                if (node == null)
                {
                    row.label.text = $"[{i + 1}] {UiTextCatalog.MissingNode}";
                    row.button.interactable = false;
                    continue;
                }

                // The wallet value read once above is passed to BuildNodeStateText, so all rows in
                // one refresh describe their state against the same balance.
                bool purchased = MetaUpgradeState.IsPurchased(node);
                bool requirementMet;
                bool affordable;
                bool canPurchase = MetaUpgradeState.CanPurchase(node, out requirementMet, out affordable);
                string stateText = MetaHubFlowEntry.BuildNodeStateText(node, wallet);
                row.label.text = $"[{i + 1}] {node.ResolvedDisplayName}  ({node.PriceFp} {UiTextCatalog.TrainingPointShort})  -  {stateText}";
                // A row is clickable only when the node is not yet purchased, its requirement is
                // met, it is affordable, and CanPurchase also returns true. All four must agree.
                row.button.interactable = !purchased && requirementMet && affordable && canPurchase;
            }
            // Runs after interactability is set, so the fallback search sees this frame's enabled
            // rows.
            SelectDefaultControlIfNeeded();
        }

        /// <summary>
        /// Called from a row's pointer-enter and select triggers. It resolves the row's current
        /// node index at call time, so the text follows whatever node the row shows after the
        /// latest refresh.
        /// </summary>
        private void ShowNodeDescription(int rowIndex)
        {
            if (descriptionTitleText == null || descriptionText == null)
            {
                return;
            }

            if (rowIndex < 0 || rowIndex >= nodeRows.Count)
            {
                ClearNodeDescription();
                return;
            }

            // A hidden row holds -1 here. Whatever GetNode returns for that index, a null result
            // clears the panel below.
            int nodeIndex = nodeRows[rowIndex].nodeIndex;
            UpgradeNodeData node = flowEntry != null ? flowEntry.GetNode(nodeIndex) : null;
            if (node == null)
            {
                ClearNodeDescription();
                return;
            }

            descriptionTitleText.text = node.ResolvedDisplayName;
            descriptionText.text = node.ResolvedDescription;
        }

        /// <summary>
        /// Null checks let hover and deselect events that arrive before BuildUi finishes, or after
        /// teardown, pass harmlessly.
        /// </summary>
        private void ClearNodeDescription()
        {
            if (descriptionTitleText != null)
            {
                descriptionTitleText.text = string.Empty;
            }

            if (descriptionText != null)
            {
                descriptionText.text = string.Empty;
            }
        }

        /// <summary>
        /// Click handler for upgrade rows. It translates the row position into the node index
        /// assigned by the latest refresh, then attempts the purchase.
        /// </summary>
        private void OnNodeButtonPressed(int rowIndex)
        {
            if (flowEntry == null)
            {
                return;
            }

            if (rowIndex < 0 || rowIndex >= nodeRows.Count)
            {
                return;
            }

            int nodeIndex = nodeRows[rowIndex].nodeIndex;
            // -1 marks a row that is hidden or not yet assigned.
            if (nodeIndex < 0)
            {
                return;
            }

            // The purchase result is not checked. The following RefreshAll redraws the wallet and
            // row states, which reflects whatever the flow entry did.
            flowEntry.TryPurchaseNodeByIndex(nodeIndex);
            RefreshAll();
        }

        /// <summary>
        /// Keeps the practice selector and popup in step with the flow entry. Option buttons are
        /// destroyed and recreated only when the count or any label differs from the cached list; a
        /// matching list costs one label comparison per option.
        /// </summary>
        private void RefreshPracticeDropdown()
        {
            if (flowEntry == null)
            {
                return;
            }

            int optionCount = flowEntry.PracticePhaseCount;
            // A count mismatch already forces a rebuild, so the label-by-label comparison runs
            // only when the counts are equal.
            bool needsRebuild = practicePhaseOptions.Count != optionCount;
            if (!needsRebuild)
            {
                for (int i = 0; i < optionCount; i++)
                {
                    string nextLabel = flowEntry.GetPracticePhaseLabel(i);
                    if (practicePhaseOptions[i] != nextLabel)
                    {
                        needsRebuild = true;
                        break;
                    }
                }
            }

            if (needsRebuild)
            {
                practicePhaseOptions.Clear();
                for (int i = 0; i < optionCount; i++)
                {
                    practicePhaseOptions.Add(flowEntry.GetPracticePhaseLabel(i));
                }

                RebuildPracticePopupOptions();
            }

            // With zero options the clamp range is inverted, but selectedIndex is then unused,
            // because the selector text falls back to "-".
            int selectedIndex = Mathf.Clamp(flowEntry.SelectedPracticePhaseIndex, 0, optionCount - 1);
            if (practiceSelectorText != null)
            {
                // The trailing " v" acts as a dropdown arrow on the selector text.
                practiceSelectorText.text = optionCount > 0 ? flowEntry.GetPracticePhaseLabel(selectedIndex) + " v" : "-";
            }

            if (practiceSelectorButton != null)
            {
                // With one option or none there is nothing to choose, so the selector is disabled.
                // TogglePracticePopup enforces the same limit.
                practiceSelectorButton.interactable = optionCount > 1;
            }

            RefreshPracticePopupOptionColors();
        }

        /// <summary>
        /// Re-evaluated every frame, so a toggle appears as soon as the flow entry reports it
        /// unlocked. The labels are updated even while a button is hidden.
        /// </summary>
        private void RefreshBossStartToggles()
        {
            if (flowEntry == null)
            {
                return;
            }

            if (musouToggleButton != null)
            {
                // A locked toggle is both hidden and non-interactable, so it can never be reached
                // by navigation either.
                musouToggleButton.gameObject.SetActive(flowEntry.IsMusouUnlocked);
                musouToggleButton.interactable = flowEntry.IsMusouUnlocked;
            }

            if (musouToggleLabel != null)
            {
                musouToggleLabel.text = flowEntry.IsMusouEnabled ? "無想 ON" : "無想 OFF";
            }

            if (meikyoToggleButton != null)
            {
                meikyoToggleButton.gameObject.SetActive(flowEntry.IsMeikyoUnlocked);
                meikyoToggleButton.interactable = flowEntry.IsMeikyoUnlocked;
            }

            if (meikyoToggleLabel != null)
            {
                meikyoToggleLabel.text = flowEntry.IsMeikyoEnabled ? "明鏡 ON" : "明鏡 OFF";
            }
        }

        /// <summary>
        /// Keeps exactly one EventSystem. If several exist, all but the first one found are
        /// destroyed; if none exists, one with a standalone input module is created. Because
        /// FindObjectsSortMode.None is used, which one survives is not defined.
        /// </summary>
        private static void EnsureEventSystem()
        {
            EventSystem[] currentSystems = FindObjectsByType<EventSystem>(FindObjectsSortMode.None);
            if (currentSystems != null && currentSystems.Length > 0)
            {
                // Starts at 1 to keep element 0.
                for (int i = 1; i < currentSystems.Length; i++)
                {
                    if (currentSystems[i] != null)
                    {
                        Destroy(currentSystems[i].gameObject);
                    }
                }
                return;
            }

            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        }

        /// <summary>
        /// Restores keyboard and gamepad focus whenever nothing active is selected, for example
        /// after a focused row was disabled by a purchase or hidden. Existing valid focus is never
        /// overridden.
        /// </summary>
        private void SelectDefaultControlIfNeeded()
        {
            if (EventSystem.current == null)
            {
                return;
            }

            GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
            // Checking activeInHierarchy also catches a selection that points at a row or toggle
            // hidden during this refresh.
            if (currentSelected != null && currentSelected.activeInHierarchy)
            {
                return;
            }

            // Fallback order: first interactable upgrade row, then the start-run button, then
            // back-to-title. If none qualifies, selection stays empty.
            Selectable target = FindFirstInteractableNodeButton();
            if (target == null && startRunButton != null && startRunButton.gameObject.activeInHierarchy)
            {
                target = startRunButton;
            }

            if (target == null && backToTitleButton != null && backToTitleButton.gameObject.activeInHierarchy)
            {
                target = backToTitleButton;
            }

            if (target != null)
            {
                EventSystem.current.SetSelectedGameObject(target.gameObject);
            }
        }

        /// <summary>
        /// Opens or closes the popup. On opening, focus jumps to the currently chosen phase; on
        /// closing, focus returns to the selector so navigation has an anchor.
        /// </summary>
        private void TogglePracticePopup()
        {
            if (practicePopupObject == null || flowEntry == null || flowEntry.PracticePhaseCount <= 1)
            {
                return;
            }

            // activeSelf is used rather than activeInHierarchy because only the popup's own flag
            // is toggled here.
            bool nextActive = !practicePopupObject.activeSelf;
            practicePopupObject.SetActive(nextActive);
            if (nextActive)
            {
                // Moving the popup last among its siblings makes it draw above, and take clicks
                // before, the panel widgets it overlaps.
                practicePopupObject.transform.SetAsLastSibling();
                // Reset before selecting, so the SelectPracticePopupOption call below records the
                // new focus and scrolls to it.
                lastPracticePopupFocusIndex = -1;
                RefreshPracticePopupOptionColors();
                SelectPracticePopupOption(flowEntry.SelectedPracticePhaseIndex);
            }
            else if (EventSystem.current != null && practiceSelectorButton != null)
            {
                EventSystem.current.SetSelectedGameObject(practiceSelectorButton.gameObject);
            }
        }

        /// <summary>
        /// Shared close path for cancel input and option clicks. It clears focus tracking and hands
        /// selection back to the selector button.
        /// </summary>
        private void ClosePracticePopup()
        {
            if (practicePopupObject != null)
            {
                practicePopupObject.SetActive(false);
            }

            lastPracticePopupFocusIndex = -1;
            if (EventSystem.current != null && practiceSelectorButton != null)
            {
                EventSystem.current.SetSelectedGameObject(practiceSelectorButton.gameObject);
            }
        }

        /// <summary>
        /// Per-frame popup handling, run only while the popup is open. Cancel closes it. Focus that
        /// has left the option buttons is pulled back to the chosen phase. A focus move between
        /// options scrolls the list so the focused option is in view.
        /// </summary>
        private void TickPracticePopupInput()
        {
            if (practicePopupObject == null || !practicePopupObject.activeSelf)
            {
                return;
            }

            // Checked before the focus logic so a cancel press closes the popup even while focus
            // is outside the options.
            if (GameSettingsState.IsUiCancelPressed())
            {
                ClosePracticePopup();
                return;
            }

            GameObject currentSelected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            int focusedIndex = FindPracticeOptionIndex(currentSelected);
            // This keeps navigation trapped inside the open popup. Clicking elsewhere or
            // navigating away is undone on the next frame.
            if (focusedIndex < 0)
            {
                SelectPracticePopupOption(flowEntry.SelectedPracticePhaseIndex);
                return;
            }

            // Scrolling only on focus changes leaves the user free to scroll with the mouse wheel
            // while focus stays on one option.
            if (focusedIndex != lastPracticePopupFocusIndex)
            {
                lastPracticePopupFocusIndex = focusedIndex;
                EnsurePracticeOptionVisible(focusedIndex);
            }
        }

        /// <summary>
        /// Linear search that maps a selected GameObject back to its option position. It returns -1
        /// for null or for any object that is not one of the current option buttons.
        /// </summary>
        private int FindPracticeOptionIndex(GameObject optionObject)
        {
            if (optionObject == null)
            {
                return -1;
            }

            for (int i = 0; i < practiceOptionButtons.Count; i++)
            {
                Button optionButton = practiceOptionButtons[i];
                if (optionButton != null && optionButton.gameObject == optionObject)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Selects an option by index, clamped to the existing buttons, so an out-of-range saved
        /// phase index lands on the first or last option. It then records the focus and scrolls to
        /// it.
        /// </summary>
        private void SelectPracticePopupOption(int index)
        {
            if (practiceOptionButtons.Count == 0 || EventSystem.current == null)
            {
                return;
            }

            int clampedIndex = Mathf.Clamp(index, 0, practiceOptionButtons.Count - 1);
            EventSystem.current.SetSelectedGameObject(practiceOptionButtons[clampedIndex].gameObject);
            lastPracticePopupFocusIndex = clampedIndex;
            EnsurePracticeOptionVisible(clampedIndex);
        }

        /// <summary>
        /// Scrolls the popup so the option sits at a proportional position. With 5 options, index 0
        /// gives 1 (top), index 2 gives 1 - 2/4 = 0.5, and index 4 gives 0 (bottom).
        /// </summary>
        private void EnsurePracticeOptionVisible(int index)
        {
            // One option or none would make the divisor below zero, and there is nothing to scroll
            // anyway.
            if (practicePopupContent == null || practiceOptionButtons.Count <= 1)
            {
                return;
            }

            ScrollRect scrollRect = practicePopupContent.GetComponentInParent<ScrollRect>();
            if (scrollRect == null)
            {
                return;
            }

            scrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01((float)index / (practiceOptionButtons.Count - 1));
        }

        /// <summary>
        /// Throws away all popup option buttons and builds one per cached label. The lists are
        /// cleared first, so every lookup afterwards sees only the new buttons, even though Destroy
        /// removes the old objects only at the end of the frame.
        /// </summary>
        private void RebuildPracticePopupOptions()
        {
            practiceOptionButtons.Clear();
            practiceOptionLabels.Clear();

            if (practicePopupContent == null)
            {
                return;
            }

            // Iterates backwards by child index. Destroy is deferred, so the children stay in the
            // hierarchy during the loop either way.
            for (int i = practicePopupContent.childCount - 1; i >= 0; i--)
            {
                Destroy(practicePopupContent.GetChild(i).gameObject);
            }

            // The font is resolved again here, so rebuilt options follow the current language
            // setting.
            Font runtimeFont = ResolveRuntimeFont();
            for (int i = 0; i < practicePhaseOptions.Count; i++)
            {
                int capturedIndex = i;
                // The zero position is overridden by the content's VerticalLayoutGroup, which
                // stacks options 42 units tall with 2 units of spacing. Six options give 6×42 +
                // 5×2 = 262 units, just over the 252-unit viewport, so they scroll.
                Button optionButton = CreateButton("PracticeOption_" + (i + 1).ToString("0"), practicePopupContent, runtimeFont, practicePhaseOptions[i], Vector2.zero, new Vector2(270f, 42f), new Color(0.11f, 0.13f, 0.18f, 0.98f));
                optionButton.gameObject.AddComponent<SelectableFocusColorFeedback>();
                LayoutElement optionLayout = optionButton.gameObject.AddComponent<LayoutElement>();
                optionLayout.minHeight = 42f;
                optionLayout.preferredHeight = 42f;
                // Choosing an option stores the phase index, refreshes so the selector label
                // updates immediately, then closes the popup and returns focus to the selector.
                optionButton.onClick.AddListener(() =>
                {
                    flowEntry.SetSelectedPracticePhaseIndex(capturedIndex);
                    RefreshAll();
                    ClosePracticePopup();
                });

                Text optionLabel = optionButton.GetComponentInChildren<Text>();
                ConfigurePracticeLabelText(optionLabel);
                practiceOptionButtons.Add(optionButton);
                practiceOptionLabels.Add(optionLabel);
            }

            // Navigation and colors must be set after every button exists, because each button
            // links to its neighbours.
            RefreshPracticeOptionNavigation();
            RefreshPracticePopupOptionColors();
        }

        /// <summary>
        /// Makes a label shrink its font to fit instead of wrapping. The maximum size is the
        /// label's current font size, so the text never grows, and 14 is the smallest size it will
        /// shrink to.
        /// </summary>
        private static void ConfigurePracticeLabelText(Text label)
        {
            if (label == null)
            {
                return;
            }

            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 14;
            label.resizeTextMaxSize = label.fontSize;
        }

        /// <summary>
        /// Explicit navigation chains the options vertically, with no wrap: the first option has no
        /// up target and the last has no down target. Left or right leaves the popup towards the
        /// selector button, and TickPracticePopupInput then pulls focus back to the chosen phase.
        /// </summary>
        private void RefreshPracticeOptionNavigation()
        {
            for (int i = 0; i < practiceOptionButtons.Count; i++)
            {
                Button optionButton = practiceOptionButtons[i];
                if (optionButton == null)
                {
                    continue;
                }

                Navigation navigation = new Navigation();
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = i > 0 ? practiceOptionButtons[i - 1] : null;
                navigation.selectOnDown = i < practiceOptionButtons.Count - 1 ? practiceOptionButtons[i + 1] : null;
                navigation.selectOnLeft = practiceSelectorButton;
                navigation.selectOnRight = practiceSelectorButton;
                optionButton.navigation = navigation;
            }
        }

        /// <summary>
        /// Tints each option's background. Called every frame through RefreshPracticeDropdown, so
        /// the highlight follows focus as it moves.
        /// </summary>
        private void RefreshPracticePopupOptionColors()
        {
            int selectedIndex = flowEntry != null ? flowEntry.SelectedPracticePhaseIndex : -1;
            GameObject currentSelected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;

            for (int i = 0; i < practiceOptionButtons.Count; i++)
            {
                Button optionButton = practiceOptionButtons[i];
                if (optionButton == null)
                {
                    continue;
                }

                Image optionImage = optionButton.targetGraphic as Image;
                if (optionImage == null)
                {
                    continue;
                }

                // Priority: the focused option is bright gold, the stored phase is dark gold, and
                // all others use the base color. A focused option that is also the stored phase
                // shows as focused.
                optionImage.color = optionButton.gameObject == currentSelected
                    ? new Color(1f, 0.78f, 0.12f, 1f)
                    : i == selectedIndex
                        ? new Color(0.3f, 0.25f, 0.08f, 0.98f)
                        : new Color(0.11f, 0.13f, 0.18f, 0.98f);
            }
        }

        /// <summary>
        /// Returns the first row, in display order, that is both shown and clickable, or null when
        /// every row is hidden or disabled.
        /// </summary>
        private Selectable FindFirstInteractableNodeButton()
        {
            for (int i = 0; i < nodeRows.Count; i++)
            {
                Button button = nodeRows[i].button;
                if (button != null && button.gameObject.activeInHierarchy && button.interactable)
                {
                    return button;
                }
            }

            return null;
        }

        /// <summary>
        /// Every widget starts from this: a GameObject with a RectTransform, parented to the given
        /// transform.
        /// </summary>
        private static GameObject CreateUiObject(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false to SetParent keeps local values, so the new object is not repositioned
            // to preserve a world position under the canvas scaler.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Creates a white Text anchored and pivoted at its parent's top-left. The anchoredPos y
        /// values are negative to place the text below the top edge.
        /// </summary>
        private static Text CreateText(string name, Transform parent, Font font, int fontSize, TextAnchor anchor, string text, Vector2 anchoredPos, Vector2 size)
        {
            GameObject go = CreateUiObject(name, parent);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;

            Text ui = go.AddComponent<Text>();
            ui.font = font;
            ui.fontSize = fontSize;
            ui.alignment = anchor;
            ui.color = Color.white;
            ui.text = text;
            return ui;
        }

        /// <summary>
        /// Font choice: Simplified Chinese first tries a dedicated font from Resources, every
        /// language then tries the shared fallback font, and if neither loads, the engine's
        /// built-in legacy runtime font is used, so the result is not null.
        /// </summary>
        private static Font ResolveRuntimeFont()
        {
            Font runtimeFont = null;
            if (GameSettingsState.Language == GameLanguage.ChineseSimplified)
            {
                runtimeFont = Resources.Load<Font>("Fonts/MicrosoftYaHei");
            }
            if (runtimeFont == null)
            {
                runtimeFont = Resources.Load<Font>("Fonts/NotoSansJP-VF");
            }

            return runtimeFont != null ? runtimeFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>
        /// Builds a button with a background image that also serves as its target graphic, an
        /// SfxButtonFeedback component, and a left-aligned label. The label is inset 16 units from
        /// the left and 8 from the top, and is 20 units narrower and 12 shorter than the button: a
        /// 290x54 button gets a 270x42 label.
        /// </summary>
        private static Button CreateButton(string name, Transform parent, Font font, string labelText, Vector2 anchoredPos, Vector2 size, Color backgroundColor)
        {
            GameObject go = CreateUiObject(name, parent);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;

            Image image = go.AddComponent<Image>();
            image.color = backgroundColor;

            Button button = go.AddComponent<Button>();
            go.AddComponent<SfxButtonFeedback>();

            Text label = CreateText("Label", go.transform, font, 24, TextAnchor.MiddleLeft, labelText, new Vector2(16f, -8f), new Vector2(size.x - 20f, size.y - 12f));
            label.alignment = TextAnchor.MiddleLeft;
            return button;
        }

        /// <summary>
        /// Builds the popup frame: a scrolling panel with a viewport inset by 4 units on every
        /// side, masked to that area, and a content object that stacks and sizes the options. The
        /// options themselves are added later by RebuildPracticePopupOptions.
        /// </summary>
        private void CreatePracticePopup(Transform parent, Font font, Vector2 anchoredPosition, Vector2 size)
        {
            practicePopupObject = CreateUiObject("PracticePhasePopup", parent);
            RectTransform popupRect = practicePopupObject.GetComponent<RectTransform>();
            popupRect.anchorMin = new Vector2(0f, 1f);
            popupRect.anchorMax = new Vector2(0f, 1f);
            popupRect.pivot = new Vector2(0f, 1f);
            popupRect.anchoredPosition = anchoredPosition;
            popupRect.sizeDelta = size;

            Image popupImage = practicePopupObject.AddComponent<Image>();
            popupImage.color = new Color(0.06f, 0.08f, 0.12f, 0.98f);

            // The ScrollRect sits on the popup root. EnsurePracticeOptionVisible finds it by
            // searching upward from the content.
            ScrollRect scrollRect = practicePopupObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 28f;

            GameObject viewport = CreateUiObject("Viewport", practicePopupObject.transform);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(4f, 4f);
            viewportRect.offsetMax = new Vector2(-4f, -4f);
            Image viewportImage = viewport.AddComponent<Image>();
            viewportImage.color = new Color(1f, 1f, 1f, 0.04f);
            Mask viewportMask = viewport.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;

            GameObject content = CreateUiObject("Content", viewport.transform);
            practicePopupContent = content.GetComponent<RectTransform>();
            practicePopupContent.anchorMin = new Vector2(0f, 1f);
            practicePopupContent.anchorMax = new Vector2(1f, 1f);
            practicePopupContent.pivot = new Vector2(0.5f, 1f);
            practicePopupContent.anchoredPosition = Vector2.zero;
            practicePopupContent.sizeDelta = Vector2.zero;
            // Width is controlled and stretched by the layout group while height is left to each
            // option. Spacing of 2 units is placed between options.
            VerticalLayoutGroup contentLayout = content.AddComponent<VerticalLayoutGroup>();
            contentLayout.childControlHeight = false;
            contentLayout.childControlWidth = true;
            contentLayout.childForceExpandHeight = false;
            contentLayout.childForceExpandWidth = true;
            contentLayout.spacing = 2f;
            // The content grows to its preferred height as options are added, which gives the
            // ScrollRect something to scroll once the list exceeds the viewport.
            ContentSizeFitter contentFitter = content.AddComponent<ContentSizeFitter>();
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.viewport = viewportRect;
            scrollRect.content = practicePopupContent;
        }

        /// <summary>
        /// Links pointer hover and keyboard or gamepad selection to the same description behaviour.
        /// A row shows its node description when pointed at or selected, and clears it when the
        /// pointer leaves or selection moves away.
        /// </summary>
        private void AddNodeHoverEvents(GameObject target, int rowIndex)
        {
            // EventTrigger receives both pointer and selection events on the button's GameObject,
            // alongside the Button component.
            EventTrigger trigger = target.AddComponent<EventTrigger>();

            EventTrigger.Entry pointerEnter = new EventTrigger.Entry();
            pointerEnter.eventID = EventTriggerType.PointerEnter;
            pointerEnter.callback.AddListener(_ => ShowNodeDescription(rowIndex));
            trigger.triggers.Add(pointerEnter);

            EventTrigger.Entry pointerExit = new EventTrigger.Entry();
            pointerExit.eventID = EventTriggerType.PointerExit;
            pointerExit.callback.AddListener(_ => ClearNodeDescription());
            trigger.triggers.Add(pointerExit);

            EventTrigger.Entry selectEntry = new EventTrigger.Entry();
            selectEntry.eventID = EventTriggerType.Select;
            selectEntry.callback.AddListener(_ => ShowNodeDescription(rowIndex));
            trigger.triggers.Add(selectEntry);

            EventTrigger.Entry deselectEntry = new EventTrigger.Entry();
            deselectEntry.eventID = EventTriggerType.Deselect;
            deselectEntry.callback.AddListener(_ => ClearNodeDescription());
            trigger.triggers.Add(deselectEntry);
        }

        private static Dropdown CreateDropdown(string name, Transform parent, Font font, Vector2 anchoredPos, Vector2 size)
        {
            GameObject go = CreateUiObject(name, parent);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;

            Image image = go.AddComponent<Image>();
            image.color = new Color(0.12f, 0.14f, 0.2f, 0.96f);
            Dropdown dropdown = go.AddComponent<Dropdown>();
            go.AddComponent<SfxButtonFeedback>();

            ColorBlock dropdownColors = dropdown.colors;
            dropdownColors.normalColor = Color.white;
            dropdownColors.highlightedColor = new Color(1f, 0.92f, 0.42f, 1f);
            dropdownColors.selectedColor = new Color(1f, 0.88f, 0.32f, 1f);
            dropdownColors.pressedColor = new Color(0.88f, 0.72f, 0.22f, 1f);
            dropdown.colors = dropdownColors;

            Text label = CreateText("Label", go.transform, font, 20, TextAnchor.MiddleLeft, string.Empty, new Vector2(14f, -6f), new Vector2(size.x - 44f, size.y - 12f));
            label.alignment = TextAnchor.MiddleLeft;
            dropdown.captionText = label;

            Text arrow = CreateText("Arrow", go.transform, font, 22, TextAnchor.MiddleCenter, "v", new Vector2(size.x - 34f, -6f), new Vector2(28f, size.y - 12f));
            arrow.alignment = TextAnchor.MiddleCenter;

            GameObject template = CreateUiObject("Template", go.transform);
            RectTransform templateRect = template.GetComponent<RectTransform>();
            templateRect.anchorMin = new Vector2(0f, 1f);
            templateRect.anchorMax = new Vector2(1f, 1f);
            templateRect.pivot = new Vector2(0.5f, 1f);
            templateRect.anchoredPosition = new Vector2(0f, -size.y);
            templateRect.sizeDelta = new Vector2(0f, 260f);
            Image templateImage = template.AddComponent<Image>();
            templateImage.color = new Color(0.08f, 0.1f, 0.15f, 0.98f);
            ScrollRect templateScroll = template.AddComponent<ScrollRect>();
            templateScroll.movementType = ScrollRect.MovementType.Clamped;
            templateScroll.scrollSensitivity = 28f;
            template.SetActive(false);

            GameObject viewport = CreateUiObject("Viewport", template.transform);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;
            Image viewportImage = viewport.AddComponent<Image>();
            viewportImage.color = new Color(1f, 1f, 1f, 0.08f);
            Mask viewportMask = viewport.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;

            GameObject content = CreateUiObject("Content", viewport.transform);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, 48f);

            GameObject item = CreateUiObject("Item", content.transform);
            RectTransform itemRect = item.GetComponent<RectTransform>();
            itemRect.anchorMin = new Vector2(0f, 1f);
            itemRect.anchorMax = new Vector2(1f, 1f);
            itemRect.pivot = new Vector2(0.5f, 1f);
            itemRect.anchoredPosition = Vector2.zero;
            itemRect.sizeDelta = new Vector2(0f, 44f);
            Toggle itemToggle = item.AddComponent<Toggle>();
            Image itemImage = item.AddComponent<Image>();
            itemImage.color = new Color(0.11f, 0.13f, 0.18f, 0.98f);
            itemToggle.targetGraphic = itemImage;
            item.AddComponent<SfxButtonFeedback>();
            item.AddComponent<SelectableFocusColorFeedback>();

            ColorBlock itemColors = itemToggle.colors;
            itemColors.normalColor = new Color(0.11f, 0.13f, 0.18f, 0.98f);
            itemColors.highlightedColor = new Color(1f, 0.86f, 0.18f, 1f);
            itemColors.selectedColor = new Color(1f, 0.78f, 0.12f, 1f);
            itemColors.pressedColor = new Color(0.95f, 0.64f, 0.08f, 1f);
            itemColors.disabledColor = new Color(0.11f, 0.13f, 0.18f, 0.48f);
            itemColors.fadeDuration = 0.03f;
            itemToggle.colors = itemColors;

            GameObject selectedMark = CreateUiObject("Selected Mark", item.transform);
            RectTransform selectedMarkRect = selectedMark.GetComponent<RectTransform>();
            selectedMarkRect.anchorMin = new Vector2(0f, 0f);
            selectedMarkRect.anchorMax = new Vector2(0f, 1f);
            selectedMarkRect.pivot = new Vector2(0f, 0.5f);
            selectedMarkRect.anchoredPosition = Vector2.zero;
            selectedMarkRect.sizeDelta = new Vector2(8f, -8f);
            Image selectedMarkImage = selectedMark.AddComponent<Image>();
            selectedMarkImage.color = new Color(1f, 0.92f, 0.22f, 0.95f);
            selectedMarkImage.raycastTarget = false;
            itemToggle.graphic = selectedMarkImage;

            Text itemLabel = CreateText("Item Label", item.transform, font, 20, TextAnchor.MiddleLeft, string.Empty, new Vector2(14f, -5f), new Vector2(size.x - 28f, 34f));
            itemLabel.alignment = TextAnchor.MiddleLeft;

            templateScroll.viewport = viewportRect;
            templateScroll.content = contentRect;
            templateScroll.horizontal = false;
            templateScroll.vertical = true;

            GameObject scrollbar = CreateUiObject("Scrollbar", template.transform);
            RectTransform scrollbarRect = scrollbar.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.anchoredPosition = Vector2.zero;
            scrollbarRect.sizeDelta = new Vector2(18f, 0f);
            Image scrollbarImage = scrollbar.AddComponent<Image>();
            scrollbarImage.color = new Color(1f, 1f, 1f, 0.10f);
            Scrollbar templateScrollbar = scrollbar.AddComponent<Scrollbar>();
            templateScrollbar.direction = Scrollbar.Direction.BottomToTop;

            GameObject handle = CreateUiObject("Handle", scrollbar.transform);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            Image handleImage = handle.AddComponent<Image>();
            handleImage.color = new Color(1f, 0.86f, 0.32f, 0.92f);
            templateScrollbar.targetGraphic = handleImage;
            templateScrollbar.handleRect = handleRect;
            templateScroll.verticalScrollbar = templateScrollbar;
            templateScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            templateScroll.verticalScrollbarSpacing = -2f;

            dropdown.template = templateRect;
            dropdown.itemText = itemLabel;
            dropdown.itemImage = itemImage;
            return dropdown;
        }

        /// <summary>
        /// Kept as a class so that assignments like row.nodeIndex in RefreshAll change the stored
        /// entry itself and not a temporary copy taken from the list.
        /// </summary>
        private sealed class NodeRow
        {
            public Button button;
            public Text label;
            public int nodeIndex;
        }
    }
}
