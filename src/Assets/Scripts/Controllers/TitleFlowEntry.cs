/*
 * Drives the title screen: it turns keyboard, UI-submit and button input into one of three modes
 * (main menu, recollection list, settings) and sends start requests to the run flow controller.
 * Two flags, recollectionMode and settingsMode, are the shared state, and mode changes go through
 * UpdateTitleMenuVisibility, which shows the authored menu only when both are false. Starting
 * loads the opening scene while the first-run opening is still available; otherwise the flow
 * controller picks the post-title scene. Recollection marks an unlocked sequence as pending,
 * tagged with the Title scene id, and loads the Event scene. An IMGUI panel draws a menu of its
 * own unless the authored menu is assigned and the hide option is set.
 */
using Game.Data;
using Game.Systems;
using Game.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Controllers
{
    /// <summary>
    /// Sits in the title scene; RunFlowController and the settings UI are found lazily, so both
    /// serialized references may be left empty.
    /// </summary>
    public sealed class TitleFlowEntry : MonoBehaviour
    {
        [SerializeField] private RunFlowController runFlowController;
        /// <summary>
        /// When true, Start routes past the title at once, as if start had been chosen, without
        /// playing the submit cue.
        /// </summary>
        [SerializeField] private bool autoRouteOnStart = false;
        [SerializeField] private KeyCode startKey = KeyCode.Return;
        /// <summary>
        /// Both keys start from the main menu, but while a title menu button has focus only this
        /// alt key still routes from Update.
        /// </summary>
        [SerializeField] private KeyCode altStartKey = KeyCode.Z;
        [SerializeField] private bool showDebugHint = true;

        [Header("BGM")]
        [SerializeField] private bool requestSceneDefaultBgmOnStart = true;

        [Header("Title Menu UI")]
        [SerializeField] private bool useAuthoredTitleMenu = true;
        /// <summary>
        /// Hides only the IMGUI main-menu panel when HasAuthoredTitleMenu is true; the IMGUI
        /// recollection panel is drawn regardless.
        /// </summary>
        [SerializeField] private bool hideDebugHintWhenTitleMenuAssigned = true;
        [SerializeField] private RectTransform titleMenuRoot;
        [SerializeField] private Button startButton;
        [SerializeField] private Button recollectionButton;
        [SerializeField] private Button settingsButton;
        /// <summary>
        /// Toggles settings from any mode; Update checks it after the recollection key.
        /// </summary>
        [SerializeField] private KeyCode settingsToggleKey = KeyCode.O;
        [SerializeField] private KeyCode recollectionToggleKey = KeyCode.R;
        [SerializeField] private KeyCode recollectionPrevKey = KeyCode.UpArrow;
        [SerializeField] private KeyCode recollectionNextKey = KeyCode.DownArrow;
        /// <summary>
        /// Shares Return with startKey by default without conflict, because Update returns from
        /// recollection mode before the start keys are read.
        /// </summary>
        [SerializeField] private KeyCode recollectionPlayKey = KeyCode.Return;
        /// <summary>
        /// If left empty, this is found or added on this GameObject the first time settings open.
        /// </summary>
        [SerializeField] private TitleSettingsRuntimeUI settingsRuntimeUI;

        [Header("Loop0 Opening")]
        [SerializeField] private bool enableLoop0OpeningChoice = true;
        /// <summary>
        /// If this scene fails to load, WatchOpening loads the game scene for the current loop day
        /// instead.
        /// </summary>
        [SerializeField] private string openingStartSceneName = "Event_loop0_trg_after_title";
        /// <summary>
        /// Passed to the flow controller, which decides whether the first-run opening is still
        /// available.
        /// </summary>
        [SerializeField] private string openingConsumedSequenceId = "seq_loop0_intro";

        [Header("Recollection")]
        [SerializeField] private EventSequenceData[] recollectionSequences;

        [Header("SFX")]
        [SerializeField] private SfxCueId selectionHoverCue = SfxCueId.ButtonHover;
        [SerializeField] private SfxCueId buttonSubmitCue = SfxCueId.ButtonSubmit;

        /// <summary>
        /// The code paths here never leave both mode flags true; both false means the main menu is
        /// active.
        /// </summary>
        private bool recollectionMode;
        private bool settingsMode;
        /// <summary>
        /// Selected recollection row; it wraps at both ends in TickRecollectionInput, is set by the
        /// IMGUI Play buttons, and is kept when recollection mode closes.
        /// </summary>
        private int recollectionIndex;
        /// <summary>
        /// Frame on which the recollection button was clicked, -1 if never; Update skips
        /// recollection input on that frame.
        /// </summary>
        private int recollectionOpenedFrame = -1;

        /// <summary>
        /// Order matters: the event system must exist before anything is selected, the cloned
        /// settings button must exist before binding and relabelling, and visibility runs last so
        /// default focus lands on an active start button.
        /// </summary>
        private void OnEnable()
        {
            EnsureEventSystem();
            EnsureSettingsButton();
            BindTitleMenuButtons();
            ApplyTitleMenuLocalization();
            UpdateTitleMenuVisibility();
        }

        private void OnDisable()
        {
            // Removes only the listeners added by BindTitleMenuButtons; the added
            // SfxButtonFeedback components remain.
            UnbindTitleMenuButtons();
        }

        private void Start()
        {
            if (requestSceneDefaultBgmOnStart)
            {
                // Uses the active scene's name, so the default track follows whichever scene holds
                // this component.
                BgmDirector.PlaySceneDefault(SceneManager.GetActiveScene().name);
            }

            if (autoRouteOnStart)
            {
                TryRouteFromTitle();
            }

            // Re-applied after a possible auto route, which can clear recollectionMode.
            UpdateTitleMenuVisibility();
        }

        private void Update()
        {
            // The recollection key is read first: with settings open it only closes them and ends
            // the frame; otherwise it toggles recollection and falls through, so the new mode's
            // input is read in the same frame.
            if (Input.GetKeyDown(recollectionToggleKey))
            {
                if (settingsMode)
                {
                    CloseSettings();
                    return;
                }

                recollectionMode = !recollectionMode;
                UpdateTitleMenuVisibility();
            }

            // Returns afterwards so the same press is not also read below as cancel or submit.
            if (Input.GetKeyDown(settingsToggleKey) || GameSettingsState.IsUiMenuPressed())
            {
                if (settingsMode)
                {
                    CloseSettings();
                }
                else
                {
                    OpenSettings();
                }

                return;
            }

            if (settingsMode)
            {
                // With settings open, cancel is the only input this method still reads.
                if (GameSettingsState.IsUiCancelPressed()) CloseSettings();
                return;
            }

            if (recollectionMode)
            {
                // The recollection button's own click has used this frame's confirm press.
                if (recollectionOpenedFrame == Time.frameCount)
                {
                    return;
                }

                TickRecollectionInput();
                return;
            }

            if (GameSettingsState.IsUiSubmitPressed() || Input.GetKeyDown(startKey) || Input.GetKeyDown(altStartKey))
            {
                // The event system submits the focused title menu button itself; only the alt start key is left to route here.
                if (IsTitleMenuButtonFocused() && !Input.GetKeyDown(altStartKey))
                {
                    return;
                }

                SfxDirector.Play(buttonSubmitCue);
                TryRouteFromTitle();
            }
        }

        /// <summary>
        /// Click handler for startButton; it plays no cue here, whereas the keyboard and IMGUI
        /// paths play buttonSubmitCue themselves.
        /// </summary>
        public void OnStartPressed()
        {
            TryRouteFromTitle();
        }

        /// <summary>
        /// Records the frame so Update ignores this frame's confirm press, switches to recollection
        /// (which hides the authored menu) and reapplies the button labels.
        /// </summary>
        public void OnRecollectionPressed()
        {
            recollectionOpenedFrame = Time.frameCount;
            recollectionMode = true;
            settingsMode = false;
            UpdateTitleMenuVisibility();
            ApplyTitleMenuLocalization();
        }

        public void OnSettingsPressed()
        {
            OpenSettings();
        }

        /// <summary>
        /// Shared start path for keys, buttons and auto route. Example: with the opening choice
        /// enabled and the controller reporting the opening available, recollection mode is cleared
        /// and the opening scene loads; in every other case the controller resolves the post-title
        /// scene. A missing controller only logs a warning.
        /// </summary>
        private void TryRouteFromTitle()
        {
            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                Debug.LogWarning("TitleFlowEntry: RunFlowController not found.");
                return;
            }

            if (ShouldShowOpeningChoice(flow))
            {
                recollectionMode = false;
                WatchOpening();
                return;
            }

            flow.ResolveAndLoadAfterTitle();
        }

        /// <summary>
        /// False when the option is off or no controller exists; otherwise the controller's
        /// availability check decides.
        /// </summary>
        private bool ShouldShowOpeningChoice(RunFlowController flow)
        {
            return enableLoop0OpeningChoice &&
                   flow != null &&
                   flow.IsFirstRunOpeningAvailable(openingConsumedSequenceId);
        }

        /// <summary>
        /// Tries the named opening scene for the current loop day and, if that call returns false,
        /// loads the game scene for the same day.
        /// </summary>
        private void WatchOpening()
        {
            RunFlowController flow = ResolveFlowController();
            if (flow == null)
            {
                Debug.LogWarning("TitleFlowEntry: RunFlowController not found.");
                return;
            }

            if (!flow.TryLoadSceneForCurrentLoopDay(openingStartSceneName))
            {
                flow.TryLoadGameForCurrentLoopDay();
            }
        }

        /// <summary>
        /// Caches the first RunFlowController found; while none exists it returns null and searches
        /// again on the next call.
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
        /// IMGUI fallback drawn in LogicalScreenUtility's logical coordinate space; nothing is
        /// drawn while settings are open.
        /// </summary>
        private void OnGUI()
        {
            if (!showDebugHint)
            {
                return;
            }

            if (settingsMode)
            {
                return;
            }

            LogicalScreenUtility.EnforceMinimumWindowSize();
            Matrix4x4 previousMatrix = LogicalScreenUtility.BeginGui();

            try
            {
                DrawLogicalDebugGui();
            }
            finally
            {
                // Restores the previous GUI matrix even if drawing throws, so later IMGUI code is
                // not left scaled.
                LogicalScreenUtility.EndGui(previousMatrix);
            }
        }

        private void DrawLogicalDebugGui()
        {
            if (!recollectionMode)
            {
                if (hideDebugHintWhenTitleMenuAssigned && HasAuthoredTitleMenu())
                {
                    return;
                }

                // The panel is capped at 840 by 460 logical units and shrinks to 80% and 66% of
                // the logical screen; a 1000-wide screen gives min(840, 800) = 800.
                float panelWidth = Mathf.Min(840f, LogicalScreenUtility.Width * 0.8f);
                float panelHeight = Mathf.Min(460f, LogicalScreenUtility.Height * 0.66f);
                Rect panelRect = new Rect(
                    (LogicalScreenUtility.Width - panelWidth) * 0.5f,
                    (LogicalScreenUtility.Height - panelHeight) * 0.5f,
                    panelWidth,
                    panelHeight);

                GUI.Box(panelRect, string.Empty);
                GUI.Label(new Rect(panelRect.x + 24f, panelRect.y + 26f, panelRect.width - 48f, 54f), "LOOP SHOOTING FORGE");
                GUI.Label(new Rect(panelRect.x + 24f, panelRect.y + 82f, panelRect.width - 48f, 28f), "Enter / Z / Space : " + UiTextCatalog.StartGame);
                GUI.Label(new Rect(panelRect.x + 24f, panelRect.y + 108f, panelRect.width - 48f, 28f), $"{recollectionToggleKey} : {UiTextCatalog.Recollection}");
                GUI.Label(new Rect(panelRect.x + 24f, panelRect.y + 134f, panelRect.width - 48f, 28f), $"{settingsToggleKey} : {UiTextCatalog.Settings}");

                // Buttons sit at 166, 258 and 350 from the panel top, 76 high with 16 between, so
                // the last ends at 426 inside the full 460 height.
                if (GUI.Button(new Rect(panelRect.x + 40f, panelRect.y + 166f, panelRect.width - 80f, 76f), UiTextCatalog.StartGame))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    TryRouteFromTitle();
                }
                if (GUI.Button(new Rect(panelRect.x + 40f, panelRect.y + 258f, panelRect.width - 80f, 76f), UiTextCatalog.Recollection))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    recollectionMode = true;
                    UpdateTitleMenuVisibility();
                }
                if (GUI.Button(new Rect(panelRect.x + 40f, panelRect.y + 350f, panelRect.width - 80f, 76f), UiTextCatalog.Settings))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    OpenSettings();
                }

                return;
            }

            EventSequenceData[] source = GetRecollectionSource();
            float width = Mathf.Min(1280f, LogicalScreenUtility.Width * 0.9f);
            float height = Mathf.Min(840f, LogicalScreenUtility.Height * 0.86f);
            Rect recollectionRect = new Rect(
                (LogicalScreenUtility.Width - width) * 0.5f,
                (LogicalScreenUtility.Height - height) * 0.5f,
                width,
                height);

            GUI.Box(recollectionRect, string.Empty);
            GUI.Label(new Rect(recollectionRect.x + 28f, recollectionRect.y + 20f, recollectionRect.width - 56f, 36f), UiTextCatalog.Recollection);
            GUI.Label(
                new Rect(recollectionRect.x + 28f, recollectionRect.y + 56f, recollectionRect.width - 56f, 28f),
                UiTextCatalog.Pick("Up/Down: 選択  Enter: 再生  R: 戻る", "Up/Down: Select  Enter: Play  R: Back", "Up/Down: 选择  Enter: 播放  R: 返回"));

            // An empty list still offers the back button, so the mode can be left by mouse.
            if (source == null || source.Length == 0)
            {
                GUI.Label(
                    new Rect(recollectionRect.x + 28f, recollectionRect.y + 98f, recollectionRect.width - 56f, 30f),
                    UiTextCatalog.Pick("回想データが設定されていません。", "No recollection sequences configured.", "未设置回想数据。"));

                if (GUI.Button(new Rect(recollectionRect.x + 28f, recollectionRect.yMax - 66f, 300f, 42f), UiTextCatalog.BackToTitle))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    recollectionMode = false;
                    UpdateTitleMenuVisibility();
                }

                return;
            }

            // Rows are 64 apart with 180 reserved for header and back button. Example: height 840
            // gives floor(660 / 64) = 10 rows; with recollectionIndex 7 the window starts at 7 - 5
            // = 2 and shows indices 2 to 11, cut at the array length. Near the end the window is
            // not shifted back, so fewer rows appear.
            int visibleRows = Mathf.Max(1, Mathf.FloorToInt((recollectionRect.height - 180f) / 64f));
            int first = Mathf.Max(0, recollectionIndex - visibleRows / 2);
            int last = Mathf.Min(source.Length, first + visibleRows);

            for (int i = first; i < last; ++i)
            {
                EventSequenceData data = source[i];
                // Locked entries are still listed with a Play button; TryPlayRecollection returns
                // without playing them.
                bool unlocked = EventArchiveSystem.IsUnlocked(data);
                string pointer = (i == recollectionIndex) ? ">" : " ";
                string name = (data != null) ? data.ResolvedDisplayName : "<null>";
                string lockState = unlocked ? UiTextCatalog.Unlocked : UiTextCatalog.Locked;
                float y = recollectionRect.y + 98f + (i - first) * 64f;

                GUI.Box(new Rect(recollectionRect.x + 24f, y, recollectionRect.width - 48f, 56f), string.Empty);
                GUI.Label(new Rect(recollectionRect.x + 40f, y + 8f, recollectionRect.width - 240f, 40f), $"{pointer} {i + 1}. {name} [{lockState}]");

                // Selecting the row before playing makes TryPlayRecollection play the clicked
                // entry rather than the keyboard selection.
                if (GUI.Button(new Rect(recollectionRect.xMax - 170f, y + 8f, 130f, 40f), UiTextCatalog.Play))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    recollectionIndex = i;
                    TryPlayRecollection(source);
                }
            }

            if (GUI.Button(new Rect(recollectionRect.x + 28f, recollectionRect.yMax - 66f, 300f, 42f), UiTextCatalog.BackToTitle))
            {
                SfxDirector.Play(buttonSubmitCue);
                recollectionMode = false;
                UpdateTitleMenuVisibility();
            }
        }

        /// <summary>
        /// Up and down both wrap: with 5 entries, up from 0 goes to 4 and down from 4 goes to 0.
        /// Both pressed in one frame cancel out, and submit uses the index after any move made in
        /// the same frame.
        /// </summary>
        private void TickRecollectionInput()
        {
            EventSequenceData[] source = GetRecollectionSource();
            if (source == null || source.Length == 0)
            {
                return;
            }

            if (Input.GetKeyDown(recollectionPrevKey) || GameSettingsState.IsUiUpPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                recollectionIndex--;
                if (recollectionIndex < 0)
                {
                    recollectionIndex = source.Length - 1;
                }
            }

            if (Input.GetKeyDown(recollectionNextKey) || GameSettingsState.IsUiDownPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                recollectionIndex++;
                if (recollectionIndex >= source.Length)
                {
                    recollectionIndex = 0;
                }
            }

            if (GameSettingsState.IsUiSubmitPressed() || Input.GetKeyDown(recollectionPlayKey))
            {
                SfxDirector.Play(buttonSubmitCue);
                TryPlayRecollection(source);
            }
        }

        /// <summary>
        /// Plays only an unlocked entry with a controller present, then sets it pending with
        /// FlowSceneId.Title and loads the Event scene.
        /// </summary>
        private void TryPlayRecollection(EventSequenceData[] source)
        {
            if (source == null || source.Length == 0)
            {
                return;
            }

            // Relies on recollectionIndex lying inside source, which the wrap logic and the IMGUI
            // row loop keep.
            EventSequenceData target = source[recollectionIndex];
            if (!EventArchiveSystem.IsUnlocked(target))
            {
                return;
            }

            RunFlowController flow = ResolveFlowController();
            if (flow == null || target == null)
            {
                return;
            }

            EventRuntimeState.SetPending(target, FlowSceneId.Title);
            flow.TryLoadSceneById(FlowSceneId.Event);
        }

        /// <summary>
        /// Returns null for an empty array, so callers need one check for both cases.
        /// </summary>
        private EventSequenceData[] GetRecollectionSource()
        {
            if (recollectionSequences != null && recollectionSequences.Length > 0)
            {
                return recollectionSequences;
            }

            return null;
        }

        /// <summary>
        /// Removing before adding keeps a single listener per button when OnEnable runs again; each
        /// button also gets one SfxButtonFeedback component.
        /// </summary>
        private void BindTitleMenuButtons()
        {
            if (startButton != null)
            {
                if (startButton.GetComponent<SfxButtonFeedback>() == null)
                {
                    startButton.gameObject.AddComponent<SfxButtonFeedback>();
                }
                startButton.onClick.RemoveListener(OnStartPressed);
                startButton.onClick.AddListener(OnStartPressed);
            }

            if (recollectionButton != null)
            {
                if (recollectionButton.GetComponent<SfxButtonFeedback>() == null)
                {
                    recollectionButton.gameObject.AddComponent<SfxButtonFeedback>();
                }
                recollectionButton.onClick.RemoveListener(OnRecollectionPressed);
                recollectionButton.onClick.AddListener(OnRecollectionPressed);
            }

            if (settingsButton != null)
            {
                if (settingsButton.GetComponent<SfxButtonFeedback>() == null)
                {
                    settingsButton.gameObject.AddComponent<SfxButtonFeedback>();
                }
                settingsButton.onClick.RemoveListener(OnSettingsPressed);
                settingsButton.onClick.AddListener(OnSettingsPressed);
            }
        }

        private void UnbindTitleMenuButtons()
        {
            if (startButton != null)
            {
                startButton.onClick.RemoveListener(OnStartPressed);
            }

            if (recollectionButton != null)
            {
                recollectionButton.onClick.RemoveListener(OnRecollectionPressed);
            }

            if (settingsButton != null)
            {
                settingsButton.onClick.RemoveListener(OnSettingsPressed);
            }
        }

        /// <summary>
        /// Does nothing without an authored menu root; showing the menu also puts focus on the
        /// start button when no active object is selected.
        /// </summary>
        private void UpdateTitleMenuVisibility()
        {
            if (!useAuthoredTitleMenu || titleMenuRoot == null)
            {
                return;
            }

            bool visible = !recollectionMode && !settingsMode;
            titleMenuRoot.gameObject.SetActive(visible);
            if (visible)
            {
                SelectTitleMenuDefault();
            }
        }

        /// <summary>
        /// The settings button is not required here because EnsureSettingsButton can create it.
        /// </summary>
        private bool HasAuthoredTitleMenu()
        {
            return useAuthoredTitleMenu &&
                   titleMenuRoot != null &&
                   startButton != null &&
                   recollectionButton != null;
        }

        /// <summary>
        /// With no settings button assigned, clones the recollection button as one, placed below it
        /// and right after it in sibling order. Example: a 70-high recollection button gives
        /// spacing max(96, 96) = 96; a 100-high one gives 126.
        /// </summary>
        private void EnsureSettingsButton()
        {
            if (!useAuthoredTitleMenu || settingsButton != null || recollectionButton == null)
            {
                return;
            }

            Button optionButton = Instantiate(recollectionButton, recollectionButton.transform.parent);
            optionButton.name = "OptionButton";
            settingsButton = optionButton;

            RectTransform optionRect = optionButton.GetComponent<RectTransform>();
            RectTransform recollectionRect = recollectionButton.GetComponent<RectTransform>();
            if (optionRect != null && recollectionRect != null)
            {
                float spacing = Mathf.Max(96f, recollectionRect.sizeDelta.y + 26f);
                optionRect.anchoredPosition = recollectionRect.anchoredPosition - new Vector2(0f, spacing);
            }

            optionButton.transform.SetSiblingIndex(recollectionButton.transform.GetSiblingIndex() + 1);
            Text label = optionButton.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.text = UiTextCatalog.Option;
            }

            // Clears runtime listeners on the clone; BindTitleMenuButtons, called next in
            // OnEnable, attaches OnSettingsPressed.
            optionButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Mode flags and visibility change before the settings UI opens, and OnSettingsClosed is
        /// handed to it.
        /// </summary>
        private void OpenSettings()
        {
            recollectionMode = false;
            settingsMode = true;
            UpdateTitleMenuVisibility();

            TitleSettingsRuntimeUI runtimeUI = ResolveSettingsRuntimeUI();
            if (runtimeUI != null)
            {
                runtimeUI.Open(OnSettingsClosed);
            }
        }

        /// <summary>
        /// With a settings UI, closing is left to it and to OnSettingsClosed; without one,
        /// visibility is updated here directly.
        /// </summary>
        private void CloseSettings()
        {
            if (!settingsMode)
            {
                return;
            }

            settingsMode = false;
            if (settingsRuntimeUI != null)
            {
                settingsRuntimeUI.Close();
            }
            else
            {
                UpdateTitleMenuVisibility();
            }
        }

        /// <summary>
        /// Reapplies labels from UiTextCatalog before the menu is shown again.
        /// </summary>
        private void OnSettingsClosed()
        {
            settingsMode = false;
            ApplyTitleMenuLocalization();
            UpdateTitleMenuVisibility();
        }

        private void ApplyTitleMenuLocalization()
        {
            SetButtonText(startButton, UiTextCatalog.StartGame);
            SetButtonText(recollectionButton, UiTextCatalog.Recollection);
            SetButtonText(settingsButton, UiTextCatalog.Option);
        }

        /// <summary>
        /// Writes to the first legacy Text under the button, inactive children included; a button
        /// without one keeps its text.
        /// </summary>
        private static void SetButtonText(Button button, string text)
        {
            if (button == null) return;
            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Prefers the serialized reference, then a component on this GameObject, and adds one as a
        /// last resort, caching the result.
        /// </summary>
        private TitleSettingsRuntimeUI ResolveSettingsRuntimeUI()
        {
            if (settingsRuntimeUI != null)
            {
                return settingsRuntimeUI;
            }

            settingsRuntimeUI = GetComponent<TitleSettingsRuntimeUI>();
            if (settingsRuntimeUI == null)
            {
                settingsRuntimeUI = gameObject.AddComponent<TitleSettingsRuntimeUI>();
            }

            return settingsRuntimeUI;
        }

        /// <summary>
        /// True only when the event system's selection is an active start, recollection or settings
        /// button; Update uses it to avoid handling one submit twice.
        /// </summary>
        private bool IsTitleMenuButtonFocused()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && selected.activeInHierarchy &&
                   ((startButton != null && selected == startButton.gameObject) ||
                    (recollectionButton != null && selected == recollectionButton.gameObject) ||
                    (settingsButton != null && selected == settingsButton.gameObject));
        }

        /// <summary>
        /// Keeps any active selection, so focus the player has moved is not pulled back; only an
        /// empty or inactive selection falls back to the start button.
        /// </summary>
        private void SelectTitleMenuDefault()
        {
            if (EventSystem.current == null || startButton == null || !startButton.gameObject.activeInHierarchy)
            {
                return;
            }

            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (selected != null && selected.activeInHierarchy)
            {
                return;
            }

            EventSystem.current.SetSelectedGameObject(startButton.gameObject);
        }

        /// <summary>
        /// Creates a persistent EventSystem with a StandaloneInputModule only when none is found,
        /// so the authored buttons can receive focus and submit.
        /// </summary>
        private static void EnsureEventSystem()
        {
            if (FindFirstObjectByType<EventSystem>() != null)
            {
                return;
            }

            GameObject root = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            DontDestroyOnLoad(root);
        }
    }
}
