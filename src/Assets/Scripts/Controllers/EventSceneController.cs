/*
 * Runs a scripted event screen: at start it plays one pending sequence, offers a list of pending
 * sequences to pick from, or builds a sequence local to the scene, and otherwise routes to a
 * fallback scene. Update moves the line and sequence clocks, ticks portrait animations and the
 * screen flash, fires timed overlay collisions, effects and clears, then reads input. OnGUI draws
 * the whole screen with IMGUI in a logical coordinate space. Each line's actions are split into
 * immediate state changes and queues keyed to the line clock, which Update drains later.
 * BeginSequence must reset this shared state and build the line start times before
 * RenderCurrentLine runs.
 */
using Game.Data;
using Game.Systems;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Controllers
{
    /// <summary>
    /// Two modes share this component: selection mode, which shows a list of sequences, and line
    /// playback, which steps through the active sequence's lines. The ready flag gates Update and
    /// OnGUI and is cleared before any scene load, so nothing ticks or draws while routing away.
    /// </summary>
    public sealed class EventSceneController : MonoBehaviour
    {
        /// <summary>
        /// Either nextKey or altNextKey advances, as does the shared submit input. The previous and
        /// next keys move the cursor in both the sequence list and the in-line choice list. The
        /// skip key leaves the event from either mode.
        /// </summary>
        [Header("Input")]
        [SerializeField] private KeyCode nextKey = KeyCode.Z;
        [SerializeField] private KeyCode altNextKey = KeyCode.Return;
        [SerializeField] private KeyCode selectPrevKey = KeyCode.UpArrow;
        [SerializeField] private KeyCode selectNextKey = KeyCode.DownArrow;
        [SerializeField] private KeyCode skipKey = KeyCode.Tab;

        /// <summary>
        /// runFlowController and sceneDefinition are looked up in the scene at Start when not
        /// assigned. Each text and image reference is null-checked before use, so any of them may
        /// be left empty.
        /// </summary>
        [Header("References")]
        [SerializeField] private RunFlowController runFlowController;
        [SerializeField] private TMPro.TMP_Text sequenceNameText;
        [SerializeField] private TMPro.TMP_Text speakerNameText;
        [SerializeField] private TMPro.TMP_Text messageText;
        [SerializeField] private GameObject gameOverlayRoot;
        [SerializeField] private GameObject portraitFullRoot;
        [SerializeField] private Image leftPortraitImage;
        [SerializeField] private Image rightPortraitImage;
        [SerializeField] private Image centerPortraitImage;
        [SerializeField] private EventSceneDefinition sceneDefinition;

        /// <summary>
        /// Cues played on cursor movement, on submit buttons and on advancing a line. A line choice
        /// may supply its own cue instead of buttonSubmitCue.
        /// </summary>
        [Header("SFX")]
        [SerializeField] private SfxCueId selectionHoverCue = SfxCueId.ButtonHover;
        [SerializeField] private SfxCueId buttonSubmitCue = SfxCueId.ButtonSubmit;
        [SerializeField] private SfxCueId eventLineNextCue = SfxCueId.EventLineNext;

        /// <summary>
        /// The two fallback ranges give world X and Y extents of the play area, used when no stage
        /// timeline data is set. GetGameOverlayPlayAreaWorldRect takes the min and max of each
        /// pair, so the order of the two ends does not matter there.
        /// </summary>
        [Header("GameOverlay Layout")]
        [SerializeField] private StageTimelineData gameOverlayStageTimelineData;
        [SerializeField] private string gameOverlayBackgroundPath = "Images/BG/BG_1.png";
        [SerializeField] private string gameOverlayBackfillPath = "Images/BG/BackFill_Sky.png";
        [SerializeField] private OverlayActor[] gameOverlayActors = Array.Empty<OverlayActor>();
        [SerializeField] private Vector2 fallbackPlayAreaX = new Vector2(-5.588f, 1.068f);
        [SerializeField] private Vector2 fallbackPlayAreaY = new Vector2(-5.012f, 4.972f);
        [SerializeField] private Vector2 gameplayCameraWorldPosition = Vector2.zero;
        /// <summary>
        /// Also clamped to at least 0.1 again in GetGameOverlayBackfillWorldRect, so the backfill
        /// rect never collapses.
        /// </summary>
        [SerializeField, Min(0.1f)] private float gameplayCameraOrthographicSize = 5.0f;
        /// <summary>
        /// Fraction of the frame rect trimmed from each side before the portrait art is fitted. For
        /// example 0.005 on a 400-unit-wide frame leaves 2 units on the left and on the right.
        /// </summary>
        [Range(0f, 0.4f)]
        [SerializeField] private float gameOverlayPipBossPadding = 0.005f;
        [Range(0f, 0.4f)]
        [SerializeField] private float portraitFullPipBossPadding = 0.005f;

        /// <summary>
        /// When disabled, SelectPortraitAnimationClip returns null and every portrait stays on its
        /// still sprite.
        /// </summary>
        [Header("Portrait Animation")]
        [SerializeField] private bool enablePortraitAnimation = true;
        [SerializeField, Min(0.1f)] private float defaultPortraitLoopFps = 12f;
        [SerializeField] private EventPortraitAnimationClip[] portraitAnimationClips = Array.Empty<EventPortraitAnimationClip>();

        /// <summary>
        /// Scene used by LoadFallback when no sequence can start or when the named and id routes
        /// both fail.
        /// </summary>
        [Header("Fallback")]
        [SerializeField] private FlowSceneId fallbackScene = FlowSceneId.MetaHub;
        [SerializeField] private bool showDebugHint = true;

        /// <summary>
        /// Sequence being played; null in selection mode, which makes ApplyPresentationMode and the
        /// header fall back to their defaults.
        /// </summary>
        private EventSequenceData activeSequence;
        /// <summary>
        /// Holds only the sequence created in Start by sceneDefinition, so OnDestroy can Destroy
        /// that runtime object and nothing else.
        /// </summary>
        private EventSequenceData sceneLocalRuntimeSequence;
        /// <summary>
        /// Same array as activeSequence.Lines. lineIndex may briefly equal its length inside
        /// AdvanceLineOrExit just before the scene is left.
        /// </summary>
        private EventSequenceData.EventLine[] lines;
        private int lineIndex;
        private bool ready;
        /// <summary>
        /// After the last line, LoadNextScene tries nextSceneNameAfterEvent first and uses this id
        /// only if the name is blank or its load fails.
        /// </summary>
        private FlowSceneId nextSceneAfterEvent = FlowSceneId.MetaHub;
        private string nextSceneNameAfterEvent = string.Empty;
        /// <summary>
        /// Scene a sequence picked from the list goes to unless it overrides it; also the scene
        /// reached by skipping in selection mode.
        /// </summary>
        private FlowSceneId selectionDefaultNextScene = FlowSceneId.MetaHub;
        private EventSequenceData.SpeakerSide currentSpeakerSide = EventSequenceData.SpeakerSide.Center;
        private bool showInfoOverlay = true;
        private bool showDialogueOverlay = true;
        /// <summary>
        /// Negative sentinel meaning the TMP font size has not been captured yet;
        /// ApplyMessageTextFontSize reads it once and keeps it.
        /// </summary>
        private float initialMessageTextFontSize = -1f;

        private bool selectionMode;
        private EventSequenceData[] selectableSequences = Array.Empty<EventSequenceData>();
        private int selectionIndex;

        /// <summary>
        /// Styles are built lazily by EnsureGuiResources from GUI.skin, which is only usable inside
        /// OnGUI, so they stay null until the first draw.
        /// </summary>
        private GUIStyle headlineStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle bodyStyle;
        private GUIStyle messageBodyStyle;
        private GUIStyle chooseStyle;
        private GUIStyle chooseSelectedStyle;
        private GUIStyle choiceButtonStyle;
        /// <summary>
        /// Nine-slice frame pieces loaded by EnsureFrameTextures; the set is treated as loaded when
        /// the upper-left piece is non-null.
        /// </summary>
        private Texture2D frameUpperLeft;
        private Texture2D frameUpperRight;
        private Texture2D frameUnderLeft;
        private Texture2D frameUnderRight;
        private Texture2D frameAbove;
        private Texture2D frameUnder;
        private Texture2D frameLeft;
        private Texture2D frameRight;
        /// <summary>
        /// Loaded lazily from the configured paths. While a load returns null it is tried again on
        /// each draw.
        /// </summary>
        private Texture2D overlayBackground;
        private Texture2D overlayBackfill;
        private Texture2D whiteTex;
        /// <summary>
        /// Rects of the bottom-left buttons, stored each frame by DrawControlButtons so
        /// HandleClickAdvance can ignore clicks that land on them.
        /// </summary>
        private Rect infoToggleRect;
        private Rect talkToggleRect;
        private Rect skipRect;

        /// <summary>
        /// Current portraits per side. They start from the sequence and are replaced by
        /// SetLeftPortrait or SetRightPortrait actions.
        /// </summary>
        private Sprite runtimeLeftPortrait;
        private Sprite runtimeRightPortrait;
        /// <summary>
        /// Per-area backgrounds set by SetAreaBackgroundSprite actions and cleared when a new
        /// sequence begins.
        /// </summary>
        private Sprite runtimePlayAreaBackground;
        private Sprite runtimePortraitAreaBackground;
        private Sprite runtimeFullScreenBackground;
        /// <summary>
        /// Live overlay actors keyed by actorId. A spawn with an existing id replaces that entry in
        /// place; timed entries are removed when drawn after their endTime.
        /// </summary>
        private readonly List<RuntimeOverlaySprite> runtimeOverlaySprites = new List<RuntimeOverlaySprite>(16);
        /// <summary>
        /// Scratch lists filled from a single line's actions, sorted by actionIndex, and cleared at
        /// the start of each ExecuteLineActions call.
        /// </summary>
        private readonly List<EventSequenceData.LineAction> lineSpawnActions = new List<EventSequenceData.LineAction>(8);
        private readonly List<EventSequenceData.LineAction> lineClearActions = new List<EventSequenceData.LineAction>(4);
        private readonly List<EventSequenceData.LineAction> lineEffectActions = new List<EventSequenceData.LineAction>(4);
        private readonly List<EventSequenceData.LineAction> lineTextActions = new List<EventSequenceData.LineAction>(4);
        /// <summary>
        /// Keyframe segments built from repeated spawns of one actor within the current line;
        /// cleared in RenderCurrentLine when a line starts.
        /// </summary>
        private readonly List<RuntimeLineKeyframeSegment> lineKeyframeSegments = new List<RuntimeLineKeyframeSegment>(8);
        /// <summary>
        /// Collision rules are not cleared per line: they last until a matching clear action or a
        /// new sequence.
        /// </summary>
        private readonly List<RuntimeOverlayCollisionRule> runtimeOverlayCollisionRules = new List<RuntimeOverlayCollisionRule>(8);
        private readonly List<RuntimeOverlayClearAction> runtimeOverlayClearActions = new List<RuntimeOverlayClearAction>(4);
        private readonly List<RuntimeOverlayEffectAction> runtimeOverlayEffectActions = new List<RuntimeOverlayEffectAction>(4);
        /// <summary>
        /// Clips animated on the sequence clock, composed in BeginSequence from the line data and
        /// the sequence's own clip list.
        /// </summary>
        private EventSequenceData.OverlayTimelineClip[] overlayTimelineClips = Array.Empty<EventSequenceData.OverlayTimelineClip>();
        /// <summary>
        /// Cumulative line start times on the sequence clock. Code reads entry i as the start of
        /// line i and entry i+1 as its end.
        /// </summary>
        private float[] lineStartTimes = Array.Empty<float>();
        /// <summary>
        /// One scroll state per visual area; each holds a normalized image center that may be
        /// tweening within the current line.
        /// </summary>
        private RuntimeBackgroundScroll playAreaBackgroundScroll;
        private RuntimeBackgroundScroll portraitAreaBackgroundScroll;
        private RuntimeBackgroundScroll fullScreenBackgroundScroll;
        /// <summary>
        /// Stored as structs, so ticks pass them by ref and StartPortraitAnimation replaces them
        /// whole.
        /// </summary>
        private RuntimePortraitAnimation leftPortraitAnimation;
        private RuntimePortraitAnimation rightPortraitAnimation;
        /// <summary>
        /// Fades at 1.6 per second in Update; a flash starting at 0.65 is gone after about 0.41
        /// seconds.
        /// </summary>
        private float screenFlashAlpha;
        /// <summary>
        /// Sequence clock, held at currentLineEndTime, so timeline clips pause at the end of a line
        /// until the player advances.
        /// </summary>
        private float sequenceElapsedTime;
        private float currentLineEndTime;
        /// <summary>
        /// Duration of the current line from ResolveLineDuration; it sets the default keyframe step
        /// and telop lifetime.
        /// </summary>
        private float currentLineDurationSeconds = 1f;
        /// <summary>
        /// Line clock, reset to zero on each line; every delay and trigger time within a line is
        /// measured against it.
        /// </summary>
        private float currentLineElapsedTime;
        /// <summary>
        /// While true, Update routes input to the choice list and HandleClickAdvance ignores
        /// clicks, so the line cannot be advanced past the choice.
        /// </summary>
        private bool lineChoiceActive;
        private int lineChoiceSelectedIndex;
        private EventSequenceData.LineChoice[] currentLineChoices = Array.Empty<EventSequenceData.LineChoice>();
        private Color screenFlashColor = Color.white;
        /// <summary>
        /// Exposes the configured paths without the lazily loaded textures.
        /// </summary>
        public string GameOverlayBackgroundPath => gameOverlayBackgroundPath;
        public string GameOverlayBackfillPath => gameOverlayBackfillPath;

        /// <summary>
        /// Start chooses what to play in priority order: a pending single sequence, then a pending
        /// selection list, then a sequence local to the scene, and finally the fallback route.
        /// </summary>
        private void Start()
        {
            if (runFlowController == null)
            {
                runFlowController = FindFirstObjectByType<RunFlowController>();
            }

            if (sceneDefinition == null)
            {
                sceneDefinition = FindFirstObjectByType<EventSceneDefinition>();
            }
            if (sceneDefinition != null)
            {
                // The template is loaded before any sequence begins; ApplyPresentationMode loads
                // it again after setting the mode.
                sceneDefinition.LoadTemplateInstance();
            }

            // A pending single sequence wins over a pending selection, and the return skips the
            // later sources.
            if (EventRuntimeState.TryConsume(out EventSequenceData sequence, out FlowSceneId defaultNext))
            {
                BeginSequence(sequence, defaultNext);
                return;
            }

            if (EventRuntimeState.TryConsumeSelection(out EventSequenceData[] choices, out FlowSceneId selectionNext))
            {
                BeginSelection(choices, selectionNext);
                return;
            }

            // The sequence created here is remembered so OnDestroy can destroy it; sequences from
            // EventRuntimeState are not.
            if (sceneDefinition != null && sceneDefinition.TryCreateSceneLocalSequence(out EventSequenceData sceneSequence, out FlowSceneId sceneNext))
            {
                sceneLocalRuntimeSequence = sceneSequence;
                BeginSequence(sceneSequence, sceneNext);
                return;
            }

            LoadFallback();
        }

        /// <summary>
        /// Nothing runs until ready is set by BeginSequence or BeginSelection. Skip is checked
        /// before any other input so one key press never both skips and advances.
        /// </summary>
        private void Update()
        {
            if (!ready)
            {
                return;
            }

            // Uses unscaled time so the event keeps playing even if the game's time scale is
            // paused.
            TickPortraitAnimations(Time.unscaledDeltaTime);
            if (screenFlashAlpha > 0f)
            {
                screenFlashAlpha = Mathf.Max(0f, screenFlashAlpha - Time.unscaledDeltaTime * 1.6f);
            }

            if (Input.GetKeyDown(skipKey) || GameSettingsState.IsUiSkipPressed())
            {
                SkipCurrent();
                return;
            }

            // Selection mode returns before the clocks move, so overlay timers and timed actions
            // stay frozen while the list is up.
            if (selectionMode)
            {
                TickSelectionInput();
                return;
            }

            // The clocks advance only while lineIndex points at a real line.
            if (lines != null && lineIndex >= 0 && lineIndex < lines.Length)
            {
                currentLineElapsedTime += Time.unscaledDeltaTime;
                // For example, with the line ending at 5.0 and the clock at 4.98, a 0.05 step
                // stops the clock at 5.0 instead of 5.03.
                sequenceElapsedTime = Mathf.Min(sequenceElapsedTime + Time.unscaledDeltaTime, currentLineEndTime);
            }

            // Collisions run before effects and clears, so an actor removed by a clear this frame
            // can still trigger a collision on the same frame.
            TickOverlayCollisions();
            TickOverlayEffects();
            TickOverlayClears();
            // An open choice list takes over the submit input; the line only moves on through
            // SelectLineChoice.
            if (lineChoiceActive)
            {
                TickLineChoiceInput();
                return;
            }

            if (IsNextPressed())
            {
                AdvanceLineOrExit();
            }
        }

        /// <summary>
        /// Enters list mode and drops any line state. With activeSequence null,
        /// ApplyPresentationMode falls back to GameOverlay and hides the center portrait.
        /// </summary>
        private void BeginSelection(EventSequenceData[] choices, FlowSceneId defaultNext)
        {
            selectionMode = true;
            selectableSequences = choices ?? Array.Empty<EventSequenceData>();
            selectionDefaultNextScene = defaultNext;
            selectionIndex = 0;
            ready = true;
            activeSequence = null;
            nextSceneNameAfterEvent = string.Empty;
            lines = null;
            lineIndex = 0;
            overlayTimelineClips = Array.Empty<EventSequenceData.OverlayTimelineClip>();
            lineStartTimes = Array.Empty<float>();
            sequenceElapsedTime = 0f;
            currentLineEndTime = 0f;
            ApplyPresentationMode();
        }

        /// <summary>
        /// An empty or null list routes to the fallback scene at once. Up and down wrap: with three
        /// entries, pressing up at index 0 moves to 2.
        /// </summary>
        private void TickSelectionInput()
        {
            if (selectableSequences == null || selectableSequences.Length == 0)
            {
                LoadFallback();
                return;
            }

            if (Input.GetKeyDown(selectPrevKey) || GameSettingsState.IsUiUpPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                selectionIndex--;
                if (selectionIndex < 0)
                {
                    selectionIndex = selectableSequences.Length - 1;
                }
            }

            // Both directions are checked on the same frame, so pressing up and down together
            // leaves the index where it was.
            if (Input.GetKeyDown(selectNextKey) || GameSettingsState.IsUiDownPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                selectionIndex++;
                if (selectionIndex >= selectableSequences.Length)
                {
                    selectionIndex = 0;
                }
            }

            if (IsNextPressed())
            {
                SfxDirector.Play(buttonSubmitCue);
                PlaySelectedChoice(selectionIndex);
            }
        }

        /// <summary>
        /// Clamps the index and ignores null entries, leaving the list open. The sequence's own
        /// next scene replaces the list default only when OverrideNextScene is set.
        /// </summary>
        private void PlaySelectedChoice(int index)
        {
            if (selectableSequences == null || selectableSequences.Length == 0)
            {
                return;
            }

            index = Mathf.Clamp(index, 0, selectableSequences.Length - 1);
            EventSequenceData selected = selectableSequences[index];
            if (selected == null)
            {
                return;
            }

            FlowSceneId nextScene = selected.OverrideNextScene ? selected.NextScene : selectionDefaultNextScene;
            BeginSequence(selected, nextScene);
        }

        private void BeginSequence(EventSequenceData sequence, FlowSceneId nextScene)
        {
            if (sequence == null)
            {
                LoadFallback();
                return;
            }

            activeSequence = sequence;
            nextSceneAfterEvent = nextScene;
            nextSceneNameAfterEvent = sequence.NextSceneName;
            lines = activeSequence.Lines;
            lineIndex = 0;
            ready = true;
            selectionMode = false;
            runtimeLeftPortrait = activeSequence.LeftPortrait;
            runtimeRightPortrait = activeSequence.RightPortrait;
            runtimeOverlaySprites.Clear();
            runtimeOverlayCollisionRules.Clear();
            runtimeOverlayClearActions.Clear();
            runtimeOverlayEffectActions.Clear();
            lineKeyframeSegments.Clear();
            lineTextActions.Clear();
            lineChoiceActive = false;
            currentLineChoices = Array.Empty<EventSequenceData.LineChoice>();
            runtimePlayAreaBackground = null;
            runtimePortraitAreaBackground = null;
            runtimeFullScreenBackground = null;
            ResetBackgroundScrollStates();
            // Composes the timeline from the lines and the sequence's authored clips, depending on
            // its AutoBuildOverlayTimelineFromLines flag.
            overlayTimelineClips = EventOverlayTimelineUtility.ComposeClips(
                lines,
                activeSequence.AutoBuildOverlayTimelineFromLines,
                activeSequence.OverlayTimelineClips);
            BuildLineStartTimes();
            sequenceElapsedTime = 0f;
            currentLineEndTime = lineStartTimes.Length > 1 ? lineStartTimes[1] : 0f;
            screenFlashAlpha = 0f;
            // Both sides start with playAnimation false, so the sequence's opening portraits show
            // their still sprites until an action asks for animation.
            StartPortraitAnimation(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait, false);
            StartPortraitAnimation(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait, false);
            // The sequence is marked viewed as soon as it starts, not when it finishes.
            EventArchiveSystem.MarkViewed(activeSequence);
            ApplyPresentationMode();
            RenderCurrentLine();
        }

        /// <summary>
        /// Keyframes are committed before lineIndex changes because CommitCurrentLineKeyframesToEnd
        /// matches segments against the current lineIndex. Past the last line, the scene is left
        /// instead of rendering.
        /// </summary>
        private void AdvanceLineOrExit()
        {
            SfxDirector.Play(eventLineNextCue);
            CommitCurrentLineKeyframesToEnd();
            lineChoiceActive = false;
            lineIndex++;
            if (lines == null || lineIndex >= lines.Length)
            {
                LoadNextScene();
                return;
            }

            RenderCurrentLine();
        }

        /// <summary>
        /// In selection mode, skipping routes straight to the list's default scene, ignoring any
        /// per-sequence override. During playback it goes through LoadNextScene.
        /// </summary>
        private void SkipCurrent()
        {
            if (selectionMode)
            {
                ready = false;
                if (runFlowController != null && runFlowController.TryLoadSceneById(selectionDefaultNextScene))
                {
                    return;
                }
                LoadFallback();
                return;
            }

            LoadNextScene();
        }

        /// <summary>
        /// Applies a line: it syncs the sequence clock, resets per-line state, sets the texts, runs
        /// the line's actions and then updates the portraits. An out-of-range index only blanks the
        /// speaker and message texts.
        /// </summary>
        private void RenderCurrentLine()
        {
            if (sequenceNameText != null)
            {
                sequenceNameText.SetText(activeSequence != null ? activeSequence.ResolvedDisplayName : string.Empty);
            }

            if (lines == null || lineIndex < 0 || lineIndex >= lines.Length)
            {
                if (speakerNameText != null)
                {
                    speakerNameText.SetText(string.Empty);
                }

                if (messageText != null)
                {
                    messageText.SetText(string.Empty);
                }

                return;
            }

            EventSequenceData.EventLine line = lines[lineIndex];
            string speaker = line.ResolveSpeakerName();
            string message = line.ResolveMessage();
            // Setting the sequence clock from the line start times lets choice jumps to earlier or
            // later lines land at the right timeline position.
            SyncSequenceTimeToCurrentLine();
            lineKeyframeSegments.Clear();
            runtimeOverlayClearActions.Clear();
            runtimeOverlayEffectActions.Clear();
            lineTextActions.Clear();
            lineChoiceActive = false;
            currentLineChoices = Array.Empty<EventSequenceData.LineChoice>();
            lineChoiceSelectedIndex = 0;
            // Must run before currentLineElapsedTime is reset, because an unfinished scroll is
            // frozen at the previous line's elapsed time.
            CommitBackgroundScrollStates();
            currentLineElapsedTime = 0f;
            // Set before ExecuteLineActions, which uses it to space the keyframes of repeated
            // spawns.
            currentLineDurationSeconds = ResolveLineDuration(line);
            currentSpeakerSide = line.side;

            if (speakerNameText != null)
            {
                speakerNameText.SetText(speaker);
            }

            if (messageText != null)
            {
                // The font size is applied before the text so the new text lays out at the
                // sequence's size.
                ApplyMessageTextFontSize();
                messageText.SetText(message);
            }

            // Actions run before RenderPortrait so a portrait changed by this line shows on the
            // same frame.
            ExecuteLineActions(line);
            RenderPortrait(line.side);
        }

        /// <summary>
        /// Falls back to a one-second default line duration when no sequence is active.
        /// </summary>
        private void BuildLineStartTimes()
        {
            var defaultDuration = activeSequence != null ? activeSequence.DefaultLineDurationSeconds : 1.0f;
            lineStartTimes = EventOverlayTimelineUtility.BuildLineStartTimes(lines, defaultDuration);
        }

        private void SyncSequenceTimeToCurrentLine()
        {
            if (lineStartTimes == null || lineStartTimes.Length <= 1 || lines == null || lines.Length == 0)
            {
                sequenceElapsedTime = 0f;
                currentLineEndTime = 0f;
                return;
            }

            var lastLine = lines.Length - 1;
            var clampedIndex = Mathf.Clamp(lineIndex, 0, lastLine);
            sequenceElapsedTime = lineStartTimes[clampedIndex];
            currentLineEndTime = lineStartTimes[clampedIndex + 1];
        }

        /// <summary>
        /// A line's own duration counts only above 0.01; otherwise the sequence default is used,
        /// floored at 0.01. For example a line with 0 and a default of 3 lasts 3 seconds.
        /// </summary>
        private float ResolveLineDuration(EventSequenceData.EventLine line)
        {
            if (line.durationSeconds > 0.01f)
            {
                return line.durationSeconds;
            }
            if (activeSequence != null)
            {
                return Mathf.Max(0.01f, activeSequence.DefaultLineDurationSeconds);
            }
            return 1.0f;
        }

        /// <summary>
        /// Shows only the root for the current mode. In selection mode it defaults to GameOverlay.
        /// It reassigns the side images from the current animation state and clears the center
        /// image, which RenderPortrait fills later in PortraitFull mode.
        /// </summary>
        private void ApplyPresentationMode()
        {
            var mode = activeSequence != null ? activeSequence.Mode : EventSequenceData.PresentationMode.GameOverlay;

            if (sceneDefinition != null)
            {
                sceneDefinition.SetPresentationMode(mode);
                sceneDefinition.LoadTemplateInstance();
            }

            if (gameOverlayRoot != null)
            {
                gameOverlayRoot.SetActive(mode == EventSequenceData.PresentationMode.GameOverlay);
            }

            if (portraitFullRoot != null)
            {
                portraitFullRoot.SetActive(mode == EventSequenceData.PresentationMode.PortraitFull);
            }

            if (leftPortraitImage != null)
            {
                leftPortraitImage.sprite = ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait);
                leftPortraitImage.enabled = leftPortraitImage.sprite != null;
            }

            if (rightPortraitImage != null)
            {
                rightPortraitImage.sprite = ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait);
                rightPortraitImage.enabled = rightPortraitImage.sprite != null;
            }

            if (centerPortraitImage != null)
            {
                centerPortraitImage.sprite = null;
                centerPortraitImage.enabled = false;
            }
        }

        /// <summary>
        /// In PortraitFull mode the speaking side's portrait goes into the center image and both
        /// side images are hidden. In GameOverlay the sides are shown whenever they have a portrait
        /// and the center image is hidden.
        /// </summary>
        private void RenderPortrait(EventSequenceData.SpeakerSide side)
        {
            if (activeSequence == null)
            {
                return;
            }

            if (activeSequence.Mode == EventSequenceData.PresentationMode.PortraitFull)
            {
                if (centerPortraitImage == null)
                {
                    return;
                }

                var sprite = ResolveCurrentPortraitSpriteForSide(side);

                centerPortraitImage.sprite = sprite;
                centerPortraitImage.enabled = sprite != null;

                if (leftPortraitImage != null)
                {
                    leftPortraitImage.enabled = false;
                }
                if (rightPortraitImage != null)
                {
                    rightPortraitImage.enabled = false;
                }
            }
            else
            {
                if (leftPortraitImage != null)
                {
                    leftPortraitImage.enabled = runtimeLeftPortrait != null;
                }
                if (rightPortraitImage != null)
                {
                    rightPortraitImage.enabled = runtimeRightPortrait != null;
                }
                if (centerPortraitImage != null)
                {
                    centerPortraitImage.enabled = false;
                }
            }
        }

        /// <summary>
        /// Center and any other side prefer the left sprite and fall back to the right one.
        /// </summary>
        private static Sprite ResolveSpriteBySide(EventSequenceData.SpeakerSide side, Sprite left, Sprite right)
        {
            switch (side)
            {
                case EventSequenceData.SpeakerSide.Left:
                    return left;
                case EventSequenceData.SpeakerSide.Right:
                    return right;
                default:
                    return left != null ? left : right;
            }
        }

        /// <summary>
        /// Center and Left both read the left animation. The animated frame is used only when the
        /// animation was started for this same still sprite, so a stale animation never shows over
        /// a newly set portrait.
        /// </summary>
        private Sprite ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide side, Sprite stillSprite)
        {
            var animation = side == EventSequenceData.SpeakerSide.Right ? rightPortraitAnimation : leftPortraitAnimation;
            if (animation.stillSprite == stillSprite && animation.currentSprite != null)
            {
                return animation.currentSprite;
            }

            return stillSprite;
        }

        /// <summary>
        /// Returns the requested side if it has a portrait; otherwise the left portrait, then the
        /// right one, which may be null.
        /// </summary>
        private Sprite ResolveCurrentPortraitSpriteForSide(EventSequenceData.SpeakerSide side)
        {
            if (side == EventSequenceData.SpeakerSide.Right && runtimeRightPortrait != null)
            {
                return ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait);
            }
            if (side == EventSequenceData.SpeakerSide.Left && runtimeLeftPortrait != null)
            {
                return ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait);
            }
            return runtimeLeftPortrait != null
                ? ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait)
                : ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait);
        }

        /// <summary>
        /// Side images are enabled only in GameOverlay mode with an active sequence, so animation
        /// ticks cannot reveal them in PortraitFull or selection mode.
        /// </summary>
        private void ApplyPortraitImageSprites()
        {
            if (leftPortraitImage != null)
            {
                leftPortraitImage.sprite = ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait);
                leftPortraitImage.enabled = leftPortraitImage.sprite != null
                    && activeSequence != null
                    && activeSequence.Mode == EventSequenceData.PresentationMode.GameOverlay;
            }

            if (rightPortraitImage != null)
            {
                rightPortraitImage.sprite = ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait);
                rightPortraitImage.enabled = rightPortraitImage.sprite != null
                    && activeSequence != null
                    && activeSequence.Mode == EventSequenceData.PresentationMode.GameOverlay;
            }
        }

        /// <summary>
        /// Replaces the side's animation state. A chosen clip starts on its first frame-in frame
        /// when it has any, otherwise on its first loop frame; without a clip the still sprite is
        /// shown.
        /// </summary>
        private void StartPortraitAnimation(EventSequenceData.SpeakerSide side, Sprite stillSprite, bool playAnimation)
        {
            var animation = new RuntimePortraitAnimation
            {
                stillSprite = stillSprite,
                currentSprite = stillSprite,
                clip = playAnimation ? SelectPortraitAnimationClip(stillSprite) : null,
                frameIndex = 0,
                frameTimer = 0f,
                frameInActive = false
            };
            if (animation.clip != null)
            {
                animation.frameInActive = animation.clip.frameInFrames != null && animation.clip.frameInFrames.Length > 0;
                if (TryGetPortraitAnimationFrame(animation.clip, animation.frameInActive, 0, out Sprite firstFrame))
                {
                    animation.currentSprite = firstFrame;
                }
            }

            if (side == EventSequenceData.SpeakerSide.Right)
            {
                rightPortraitAnimation = animation;
            }
            else
            {
                leftPortraitAnimation = animation;
            }

            ApplyPortraitImageSprites();
        }

        /// <summary>
        /// Weighted random pick among clips whose fallbackSprite matches the still sprite and that
        /// have loop frames. For example, weights 1 and 3 give a total of 4; a roll of 2.5 drops to
        /// 1.5 after the first clip and to -1.5 after the second, so the second clip is chosen.
        /// </summary>
        private EventPortraitAnimationClip SelectPortraitAnimationClip(Sprite stillSprite)
        {
            if (!enablePortraitAnimation || stillSprite == null || portraitAnimationClips == null)
            {
                return null;
            }

            float totalWeight = 0f;
            for (var i = 0; i < portraitAnimationClips.Length; i++)
            {
                var clip = portraitAnimationClips[i];
                if (!IsValidPortraitAnimationClipForSprite(clip, stillSprite))
                {
                    continue;
                }

                totalWeight += Mathf.Max(0f, clip.randomWeight);
            }

            // When every matching clip has zero or negative weight, the first matching clip is
            // used instead of none.
            if (totalWeight <= 0f)
            {
                for (var i = 0; i < portraitAnimationClips.Length; i++)
                {
                    var clip = portraitAnimationClips[i];
                    if (IsValidPortraitAnimationClipForSprite(clip, stillSprite))
                    {
                        return clip;
                    }
                }
                return null;
            }

            float roll = UnityEngine.Random.value * totalWeight;
            for (var i = 0; i < portraitAnimationClips.Length; i++)
            {
                var clip = portraitAnimationClips[i];
                if (!IsValidPortraitAnimationClipForSprite(clip, stillSprite))
                {
                    continue;
                }

                roll -= Mathf.Max(0f, clip.randomWeight);
                if (roll <= 0f)
                {
                    return clip;
                }
            }

            // Reached only if the roll is still above zero after every matching clip has been
            // subtracted.
            return null;
        }

        /// <summary>
        /// Matching uses reference equality between the clip's fallbackSprite and the portrait
        /// sprite.
        /// </summary>
        private static bool IsValidPortraitAnimationClipForSprite(EventPortraitAnimationClip clip, Sprite stillSprite)
        {
            return clip != null
                && clip.fallbackSprite == stillSprite
                && clip.frames != null
                && clip.frames.Length > 0;
        }

        /// <summary>
        /// The images are refreshed only when at least one side actually changed frame this tick.
        /// </summary>
        private void TickPortraitAnimations(float deltaTime)
        {
            bool dirty = TickPortraitAnimation(ref leftPortraitAnimation, deltaTime);
            dirty |= TickPortraitAnimation(ref rightPortraitAnimation, deltaTime);
            if (dirty)
            {
                ApplyPortraitImageSprites();
            }
        }

        /// <summary>
        /// Advances one side by whole frames. For example, at 12 fps each frame lasts about 0.0833
        /// s; a 0.2 s step moves two frames and leaves about 0.0333 s on the timer. Frame-in
        /// playback hands over to the loop once it passes its last frame, while the loop wraps with
        /// a modulo. Returns true when the shown sprite changed to a non-null frame.
        /// </summary>
        private bool TickPortraitAnimation(ref RuntimePortraitAnimation animation, float deltaTime)
        {
            var clip = animation.clip;
            if (clip == null)
            {
                return false;
            }

            var frames = animation.frameInActive ? clip.frameInFrames : clip.frames;
            // A frame-in phase with no frames switches to the loop straight away.
            if (frames == null || frames.Length == 0)
            {
                if (animation.frameInActive)
                {
                    StartPortraitLoopPlayback(ref animation);
                    return true;
                }
                return false;
            }

            var fps = ResolvePortraitPlaybackFps(clip, animation.frameInActive);
            var frameDuration = 1f / Mathf.Max(0.1f, fps);
            animation.frameTimer += Mathf.Max(0f, deltaTime);
            if (animation.frameTimer < frameDuration)
            {
                return false;
            }

            var advanceFrames = Mathf.FloorToInt(animation.frameTimer / frameDuration);
            animation.frameTimer -= advanceFrames * frameDuration;

            var nextFrameIndex = animation.frameIndex + advanceFrames;
            if (animation.frameInActive)
            {
                if (nextFrameIndex >= frames.Length)
                {
                    StartPortraitLoopPlayback(ref animation);
                    return true;
                }
            }
            else
            {
                nextFrameIndex %= frames.Length;
            }

            // A wrap that lands on the same index, such as a full loop in one step, reports no
            // change.
            if (nextFrameIndex == animation.frameIndex)
            {
                return false;
            }

            animation.frameIndex = nextFrameIndex;
            animation.currentSprite = frames[animation.frameIndex];
            return animation.currentSprite != null;
        }

        /// <summary>
        /// Restarts at loop frame 0 and keeps the previous sprite if that frame is missing or null.
        /// </summary>
        private void StartPortraitLoopPlayback(ref RuntimePortraitAnimation animation)
        {
            animation.frameInActive = false;
            animation.frameIndex = 0;
            animation.frameTimer = 0f;
            if (animation.clip != null && TryGetPortraitAnimationFrame(animation.clip, false, 0, out Sprite firstFrame))
            {
                animation.currentSprite = firstFrame;
            }
        }

        /// <summary>
        /// Out-of-range indices and null frames both return false with a null frame.
        /// </summary>
        private static bool TryGetPortraitAnimationFrame(EventPortraitAnimationClip clip, bool frameIn, int frameIndex, out Sprite frame)
        {
            frame = null;
            if (clip == null)
            {
                return false;
            }

            var frames = frameIn ? clip.frameInFrames : clip.frames;
            if (frames == null || frameIndex < 0 || frameIndex >= frames.Length)
            {
                return false;
            }

            frame = frames[frameIndex];
            return frame != null;
        }

        /// <summary>
        /// Frame-in uses its own rate when positive, otherwise the loop rate; a loop rate of zero
        /// or below uses defaultPortraitLoopFps.
        /// </summary>
        private float ResolvePortraitPlaybackFps(EventPortraitAnimationClip clip, bool frameIn)
        {
            if (clip == null)
            {
                return defaultPortraitLoopFps;
            }
            if (frameIn && clip.frameInFramesPerSecond > 0f)
            {
                return clip.frameInFramesPerSecond;
            }
            return clip.framesPerSecond > 0f ? clip.framesPerSecond : defaultPortraitLoopFps;
        }

        /// <summary>
        /// Draws inside the logical screen transform; the try/finally restores the saved GUI matrix
        /// even if drawing throws.
        /// </summary>
        private void OnGUI()
        {
            if (!ready)
            {
                return;
            }

            LogicalScreenUtility.EnforceMinimumWindowSize();
            EnsureGuiResources();
            LogicalScreenUtility.DrawLetterboxBackground(Color.black);
            Matrix4x4 savedMatrix = LogicalScreenUtility.BeginGui();
            try
            {
                DrawLogicalGui();
            }
            finally
            {
                LogicalScreenUtility.EndGui(savedMatrix);
            }
        }

        /// <summary>
        /// Draw order is back to front: dark base, full-screen background and actors, control
        /// buttons, then either the selection list or the header and mode UI, then the flash, text
        /// overlays and choices. The click check runs last.
        /// </summary>
        private void DrawLogicalGui()
        {
            var full = new Rect(0f, 0f, LogicalScreenUtility.Width, LogicalScreenUtility.Height);
            DrawSolid(full, new Color(0.02f, 0.03f, 0.05f, 0.96f));
            DrawAreaBackground(full, runtimeFullScreenBackground, EventSequenceData.LineVisualArea.FullScreen);
            DrawRuntimeOverlaySprites(full, EventSequenceData.LineVisualArea.FullScreen);
            // The buttons are drawn before the mode branch, so Info, Talk and Skip are available
            // in selection mode as well.
            DrawControlButtons();

            if (selectionMode)
            {
                DrawSelectionUi();
                return;
            }

            if (showInfoOverlay)
            {
                DrawEventHeader();
            }
            if (activeSequence != null && activeSequence.Mode == EventSequenceData.PresentationMode.PortraitFull)
            {
                DrawPortraitFullUi();
            }
            else
            {
                DrawGameOverlayUi();
            }

            if (showDebugHint && showInfoOverlay)
            {
                GUI.Label(new Rect(20f, LogicalScreenUtility.Height - 36f, 1200f, 28f), "Event: Click / Enter / Z / Space Next, Tab Skip", subtitleStyle);
            }

            // The flash uses its tint color with the fading alpha and covers everything drawn
            // before it, but not the telops or choices.
            if (screenFlashAlpha > 0f)
            {
                var flash = screenFlashColor;
                flash.a = screenFlashAlpha;
                DrawSolid(full, flash);
            }

            DrawLineTextOverlays(full);
            if (lineChoiceActive)
            {
                DrawLineChoices();
            }

            // Click anywhere to advance to next line.
            HandleClickAdvance();
        }

        /// <summary>
        /// The stack top sits 150 units above the logical bottom (114 + 16 + 20 margin). Rows are
        /// 46 apart, being a 38-unit button plus an 8-unit gap.
        /// </summary>
        private void DrawControlButtons()
        {
            // Bottom-left stack: Info, Talk, then Skip.
            var fullHeight = LogicalScreenUtility.Height;
            var buttonWidth = 124f;
            var buttonHeight = 38f;
            var gap = 8f;
            var margin = 20f;
            var stackTop = fullHeight - 114f - 16f - margin;
            infoToggleRect = new Rect(margin, stackTop, buttonWidth, buttonHeight);
            talkToggleRect = new Rect(margin, stackTop + buttonHeight + gap, buttonWidth, buttonHeight);
            skipRect = new Rect(margin, stackTop + (buttonHeight + gap) * 2f, buttonWidth, buttonHeight);

            if (GUI.Button(infoToggleRect, showInfoOverlay ? "Info ON" : "Info OFF"))
            {
                SfxDirector.Play(buttonSubmitCue);
                showInfoOverlay = !showInfoOverlay;
            }

            if (GUI.Button(talkToggleRect, showDialogueOverlay ? "Talk ON" : "Talk OFF"))
            {
                SfxDirector.Play(buttonSubmitCue);
                showDialogueOverlay = !showDialogueOverlay;
            }

            if (GUI.Button(skipRect, "Skip Event"))
            {
                SfxDirector.Play(buttonSubmitCue);
                SkipCurrent();
            }
        }

        /// <summary>
        /// The panel spans 12% to 88% of the width and 18% to 82% of the height. Rows step 102
        /// units (94 high plus an 8 gap); null entries are skipped without taking a row. Clicking
        /// Play returns at once because playback has started and the remaining rows no longer
        /// apply.
        /// </summary>
        private void DrawSelectionUi()
        {
            var margin = 32f;
            var panel = new Rect(LogicalScreenUtility.Width * 0.12f, LogicalScreenUtility.Height * 0.18f, LogicalScreenUtility.Width * 0.76f, LogicalScreenUtility.Height * 0.64f);
            DrawSolid(panel, new Color(0.08f, 0.1f, 0.14f, 0.96f));

            GUI.Label(new Rect(panel.x + margin, panel.y + 20f, panel.width - margin * 2f, 56f), "Defeat Event Select", headlineStyle);
            GUI.Label(new Rect(panel.x + margin, panel.y + 76f, panel.width - margin * 2f, 36f), "Choose one event to play", subtitleStyle);

            if (selectableSequences == null)
            {
                return;
            }

            var itemY = panel.y + 130f;
            for (var i = 0; i < selectableSequences.Length; i++)
            {
                var sequence = selectableSequences[i];
                if (sequence == null)
                {
                    continue;
                }

                var selected = i == selectionIndex;
                var itemRect = new Rect(panel.x + margin, itemY, panel.width - margin * 2f, 94f);
                DrawSolid(itemRect, selected ? new Color(0.25f, 0.3f, 0.38f, 0.95f) : new Color(0.12f, 0.14f, 0.18f, 0.95f));

                GUI.Label(new Rect(itemRect.x + 16f, itemRect.y + 8f, itemRect.width - 120f, 34f), sequence.ResolvedDisplayName, selected ? chooseSelectedStyle : chooseStyle);
                GUI.Label(new Rect(itemRect.x + 16f, itemRect.y + 40f, itemRect.width - 120f, 24f), sequence.ConditionLabel, bodyStyle);
                GUI.Label(new Rect(itemRect.x + 16f, itemRect.y + 62f, itemRect.width - 120f, 24f), sequence.EventSummary, bodyStyle);

                if (GUI.Button(new Rect(itemRect.xMax - 96f, itemRect.y + 26f, 84f, 40f), "Play"))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    selectionIndex = i;
                    PlaySelectedChoice(i);
                    return;
                }

                itemY += 102f;
            }

            GUI.Label(new Rect(panel.x + margin, panel.yMax - 42f, panel.width - margin * 2f, 28f), "Up/Down: Select  Enter: Play  Skip: Route", subtitleStyle);
        }

        /// <summary>
        /// An empty choice list closes itself. Otherwise it wraps like the sequence list and
        /// submits the highlighted entry.
        /// </summary>
        private void TickLineChoiceInput()
        {
            if (currentLineChoices == null || currentLineChoices.Length == 0)
            {
                lineChoiceActive = false;
                return;
            }

            if (Input.GetKeyDown(selectPrevKey) || GameSettingsState.IsUiUpPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                lineChoiceSelectedIndex--;
                if (lineChoiceSelectedIndex < 0)
                {
                    lineChoiceSelectedIndex = currentLineChoices.Length - 1;
                }
            }

            if (Input.GetKeyDown(selectNextKey) || GameSettingsState.IsUiDownPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                lineChoiceSelectedIndex++;
                if (lineChoiceSelectedIndex >= currentLineChoices.Length)
                {
                    lineChoiceSelectedIndex = 0;
                }
            }

            if (IsNextPressed())
            {
                SelectLineChoice(lineChoiceSelectedIndex);
            }
        }

        /// <summary>
        /// The panel height is 28 + n × 56 + 20; three choices give 216. It is centered
        /// horizontally and around 48% of the screen height, and is at most 620 units wide.
        /// </summary>
        private void DrawLineChoices()
        {
            if (currentLineChoices == null || currentLineChoices.Length == 0)
            {
                return;
            }

            var panelWidth = Mathf.Min(620f, LogicalScreenUtility.Width * 0.62f);
            var rowHeight = 48f;
            var rowGap = 8f;
            var panelHeight = 28f + currentLineChoices.Length * (rowHeight + rowGap) + 20f;
            var panel = new Rect(
                (LogicalScreenUtility.Width - panelWidth) * 0.5f,
                LogicalScreenUtility.Height * 0.48f - panelHeight * 0.5f,
                panelWidth,
                panelHeight);
            DrawSolid(panel, new Color(0.06f, 0.075f, 0.1f, 0.96f));
            GUI.Label(new Rect(panel.x + 18f, panel.y + 8f, panel.width - 36f, 28f), "Choose", subtitleStyle);

            var style = ResolveChoiceButtonStyle();
            var itemY = panel.y + 42f;
            for (var i = 0; i < currentLineChoices.Length; i++)
            {
                var choice = currentLineChoices[i];
                var selected = i == lineChoiceSelectedIndex;
                var rect = new Rect(panel.x + 18f, itemY, panel.width - 36f, rowHeight);
                DrawSolid(rect, selected ? new Color(0.25f, 0.3f, 0.38f, 0.98f) : new Color(0.12f, 0.14f, 0.18f, 0.98f));
                var label = choice.ResolveLabel();
                if (string.IsNullOrEmpty(label))
                {
                    label = "...";
                }
                if (GUI.Button(rect, label, style))
                {
                    lineChoiceSelectedIndex = i;
                    SelectLineChoice(i);
                    return;
                }
                itemY += rowHeight + rowGap;
            }
        }

        /// <summary>
        /// A narration panel first dims the whole screen with its panel tint, or a 58% black when
        /// the tint is fully transparent, and then draws its text.
        /// </summary>
        private void DrawLineTextOverlays(Rect full)
        {
            if (lineTextActions.Count == 0)
            {
                return;
            }

            for (var i = 0; i < lineTextActions.Count; i++)
            {
                var action = lineTextActions[i];
                if (!ShouldDrawLineTextAction(action))
                {
                    continue;
                }

                var isPanel = action.actionType == EventSequenceData.LineActionType.ShowNarrationPanel;
                if (isPanel)
                {
                    var panelColor = action.panelTint.a > 0.001f ? action.panelTint : new Color(0f, 0f, 0f, 0.58f);
                    DrawSolid(full, panelColor);
                }

                DrawLineTextAction(full, action);
            }
        }

        /// <summary>
        /// transitionDurationSeconds is used as a start delay here. A duration of 0.001 or below
        /// keeps the text up for the rest of the line. For example a delay of 0.5 with a duration
        /// of 2 shows from 0.5 s to 2.5 s.
        /// </summary>
        private bool ShouldDrawLineTextAction(EventSequenceData.LineAction action)
        {
            if (string.IsNullOrEmpty(action.ResolveText()))
            {
                return false;
            }

            var startDelay = Mathf.Max(0f, action.transitionDurationSeconds);
            if (currentLineElapsedTime < startDelay)
            {
                return false;
            }

            if (action.durationSeconds <= 0.001f)
            {
                return true;
            }

            return currentLineElapsedTime <= startDelay + action.durationSeconds;
        }

        /// <summary>
        /// Panels use a fixed box from normalizedSize, or 78% × 22% of the screen. Telops are
        /// measured to their text, clamped between twice the font size and the maximum width, and
        /// drawn over a translucent backing box; they also fade and slide. A normalizedPosition of
        /// exactly zero means the default spot.
        /// </summary>
        private void DrawLineTextAction(Rect full, EventSequenceData.LineAction action)
        {
            var message = action.ResolveText();
            var isPanel = action.actionType == EventSequenceData.LineActionType.ShowNarrationPanel;
            var fontSize = action.textFontSize > 0 ? action.textFontSize : (isPanel ? 30 : 18);
            var alpha = 1f;
            var slide = 0f;
            if (!isPanel)
            {
                ResolveTelopMotion(action, fontSize, out alpha, out slide);
            }

            var normalized = action.normalizedSize;
            var width = full.width * (normalized.x > 0f ? normalized.x : (isPanel ? 0.78f : 0.32f));
            var height = full.height * (normalized.y > 0f ? normalized.y : (isPanel ? 0.22f : 0.075f));
            var position = action.normalizedPosition;
            if (position == Vector2.zero)
            {
                position = isPanel ? new Vector2(0.5f, 0.48f) : new Vector2(0.5f, 0.18f);
            }

            // A new style is built per call so the shared headline and subtitle styles keep their
            // own sizes and colors.
            var style = new GUIStyle(isPanel ? headlineStyle : subtitleStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                fontSize = fontSize,
                fontStyle = isPanel ? FontStyle.Bold : FontStyle.Normal
            };
            var color = action.tint.a > 0.001f ? action.tint : Color.white;
            color.a *= alpha;
            style.normal.textColor = color;

            Rect rect;
            if (isPanel)
            {
                rect = new Rect(
                    full.x + full.width * Mathf.Clamp01(position.x) - width * 0.5f,
                    full.y + full.height * Mathf.Clamp01(position.y) - height * 0.5f,
                    width,
                    height);
            }
            else
            {
                var maxWidth = normalized.x > 0f ? width : full.width * 0.72f;
                var measuredWidth = Mathf.Clamp(style.CalcSize(new GUIContent(message)).x + 2f, fontSize * 2f, maxWidth);
                var measuredHeight = style.CalcHeight(new GUIContent(message), measuredWidth);
                width = Mathf.Clamp(measuredWidth, fontSize * 2f, maxWidth);
                height = Mathf.Max(measuredHeight, fontSize * 1.5f);
                rect = new Rect(
                    full.x + full.width * Mathf.Clamp01(position.x) - width * 0.5f + slide,
                    full.y + full.height * Mathf.Clamp01(position.y) - height * 0.5f,
                    width,
                    height);

                var backPadX = Mathf.Max(10f, fontSize * 0.65f);
                var backPadY = Mathf.Max(6f, fontSize * 0.35f);
                DrawSolid(
                    new Rect(rect.x - backPadX, rect.y - backPadY, rect.width + backPadX * 2f, rect.height + backPadY * 2f),
                    new Color(0.02f, 0.025f, 0.035f, 0.62f * alpha));
            }

            GUI.Label(rect, message, style);
        }

        /// <summary>
        /// Fades in and out over min(0.28, 35% of lifetime) and slides in from the left and out to
        /// the right. For example, with a 2 s life the fade is 0.28 s; at 0.14 s fadeIn is 0.5,
        /// alpha is SmoothStep 0.5 and, at font size 18, slideDistance is 16.2, so the slide is
        /// -8.1.
        /// </summary>
        private void ResolveTelopMotion(EventSequenceData.LineAction action, int fontSize, out float alpha, out float slide)
        {
            var startDelay = Mathf.Max(0f, action.transitionDurationSeconds);
            var clippedElapsed = Mathf.Max(0f, currentLineElapsedTime - startDelay);
            // Without its own duration, a telop lives until the line's resolved duration ends,
            // counted from its start delay.
            var lifetime = action.durationSeconds > 0.001f
                ? action.durationSeconds
                : Mathf.Max(0.001f, currentLineDurationSeconds - startDelay);
            var fade = Mathf.Min(0.28f, lifetime * 0.35f);
            var fadeIn = fade > 0.001f ? Mathf.Clamp01(clippedElapsed / fade) : 1f;
            var fadeOut = fade > 0.001f ? Mathf.Clamp01((lifetime - clippedElapsed) / fade) : 1f;
            alpha = Mathf.SmoothStep(0f, 1f, Mathf.Min(fadeIn, fadeOut));
            var slideDistance = Mathf.Max(14f, fontSize * 0.9f);
            if (fadeIn < 1f)
            {
                slide = Mathf.Lerp(-slideDistance, 0f, Mathf.SmoothStep(0f, 1f, fadeIn));
            }
            else if (fadeOut < 1f)
            {
                slide = Mathf.Lerp(0f, slideDistance, 1f - Mathf.SmoothStep(0f, 1f, fadeOut));
            }
            else
            {
                slide = 0f;
            }
        }

        /// <summary>
        /// Jumps to the choice's target line, which may be earlier, later or the same line, clamped
        /// into range. Keyframes are committed first while lineIndex still names the line being
        /// left.
        /// </summary>
        private void SelectLineChoice(int index)
        {
            if (currentLineChoices == null || currentLineChoices.Length == 0)
            {
                return;
            }

            index = Mathf.Clamp(index, 0, currentLineChoices.Length - 1);
            var choice = currentLineChoices[index];
            SfxDirector.Play(choice.sfxCue == SfxCueId.None ? buttonSubmitCue : choice.sfxCue);
            CommitCurrentLineKeyframesToEnd();
            lineChoiceActive = false;
            lineIndex = lines == null ? 0 : Mathf.Clamp(choice.targetLineIndex, 0, lines.Length - 1);
            RenderCurrentLine();
        }

        /// <summary>
        /// Without an active sequence, the header shows "Event" and "Unknown" with empty subtitle
        /// lines.
        /// </summary>
        private void DrawEventHeader()
        {
            var category = activeSequence != null ? activeSequence.Category.ToString() : "Event";
            var title = activeSequence != null ? activeSequence.ResolvedDisplayName : "Unknown";
            var cond = activeSequence != null ? activeSequence.ConditionLabel : string.Empty;
            var summary = activeSequence != null ? activeSequence.EventSummary : string.Empty;

            GUI.Label(new Rect(34f, 22f, LogicalScreenUtility.Width - 380f, 54f), $"[{category}] {title}", headlineStyle);
            GUI.Label(new Rect(34f, 76f, LogicalScreenUtility.Width - 380f, 32f), cond, subtitleStyle);
            GUI.Label(new Rect(34f, 104f, LogicalScreenUtility.Width - 380f, 30f), summary, bodyStyle);
        }

        /// <summary>
        /// The portrait band starts at the play area's right edge and is at least 140 wide even
        /// when that runs past the screen edge.
        /// </summary>
        private void DrawGameOverlayUi()
        {
            // GameOverlay: PlayArea is rectangle (movement range), except the portrait band on the right.
            // +-----------------------+-------+
            // |      PlayArea         | Port. |
            // +-----------------------+-------+
            var playArea = ComputePlayAreaRectFromWorld();
            var portrait = new Rect(playArea.xMax, 0f, Mathf.Max(140f, LogicalScreenUtility.Width - playArea.xMax), LogicalScreenUtility.Height);

            DrawOverlayBackfill(new Rect(0f, 0f, LogicalScreenUtility.Width, LogicalScreenUtility.Height));
            DrawSolid(playArea, new Color(0.03f, 0.05f, 0.09f, 0.96f));
            DrawOverlayBackground(playArea);
            DrawAreaBackground(playArea, runtimePlayAreaBackground, EventSequenceData.LineVisualArea.PlayArea);
            DrawGameOverlayActors(playArea);

            DrawSolid(portrait, new Color(0.07f, 0.09f, 0.12f, 0.28f));
            DrawAreaBackground(portrait, runtimePortraitAreaBackground, EventSequenceData.LineVisualArea.PortraitArea);
            DrawRuntimeOverlaySprites(portrait, EventSequenceData.LineVisualArea.PortraitArea);
            DrawFramedPortrait(portrait, CurrentPortraitSprite(), gameOverlayPipBossPadding);

            if (!showDialogueOverlay)
            {
                return;
            }

            // Dialogue box at bottom of visual area.
            var dialogue = new Rect(
                LogicalScreenUtility.Width * 0.1f,
                LogicalScreenUtility.Height * 0.78f,
                LogicalScreenUtility.Width * 0.8f,
                LogicalScreenUtility.Height * 0.18f);
            DrawSolid(dialogue, new Color(0.1f, 0.12f, 0.16f, 0.94f));
            GUI.Label(new Rect(dialogue.x + 18f, dialogue.y + 8f, dialogue.width - 24f, 30f), $"{CurrentSpeaker()} [{CurrentSpeakerSideLabel()}]", chooseSelectedStyle);
            GUI.Label(new Rect(dialogue.x + 18f, dialogue.y + 40f, dialogue.width - 24f, dialogue.height - 46f), CurrentMessage(), ResolveMessageStyle());
        }

        /// <summary>
        /// Converts the world play area into logical GUI space through the shared layout helper
        /// using the camera settings fields.
        /// </summary>
        private Rect ComputePlayAreaRectFromWorld()
        {
            return PlayAreaLayoutUtility.ComputePlayAreaScreenRect(
                gameOverlayStageTimelineData,
                fallbackPlayAreaX,
                fallbackPlayAreaY,
                gameplayCameraWorldPosition,
                gameplayCameraOrthographicSize,
                LogicalScreenUtility.Width,
                LogicalScreenUtility.Height,
                80f,
                140f);
        }

        /// <summary>
        /// Stage timeline data replaces all four fallback bounds when present. For example, the
        /// default X pair (-5.588, 1.068) gives xMin -5.588 and xMax 1.068.
        /// </summary>
        public Rect GetGameOverlayPlayAreaWorldRect()
        {
            var xMin = Mathf.Min(fallbackPlayAreaX.x, fallbackPlayAreaX.y);
            var xMax = Mathf.Max(fallbackPlayAreaX.x, fallbackPlayAreaX.y);
            var yMin = Mathf.Min(fallbackPlayAreaY.x, fallbackPlayAreaY.y);
            var yMax = Mathf.Max(fallbackPlayAreaY.x, fallbackPlayAreaY.y);
            if (gameOverlayStageTimelineData != null)
            {
                xMin = gameOverlayStageTimelineData.PlayAreaXMin;
                xMax = gameOverlayStageTimelineData.PlayAreaXMax;
                yMin = gameOverlayStageTimelineData.PlayAreaYMin;
                yMax = gameOverlayStageTimelineData.PlayAreaYMax;
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>
        /// Assumes a 16:9 view around the camera position. A size of 5 gives a 10-unit height and a
        /// width of about 17.78.
        /// </summary>
        public Rect GetGameOverlayBackfillWorldRect()
        {
            var orthographicSize = Mathf.Max(0.1f, gameplayCameraOrthographicSize);
            var viewHeight = orthographicSize * 2f;
            var viewWidth = viewHeight * (16f / 9f);
            return new Rect(
                gameplayCameraWorldPosition.x - viewWidth * 0.5f,
                gameplayCameraWorldPosition.y - orthographicSize,
                viewWidth,
                viewHeight);
        }

        /// <summary>
        /// Draws the area's background with cover scaling, centered at the area's current scroll
        /// position.
        /// </summary>
        private void DrawAreaBackground(Rect area, Sprite sprite, EventSequenceData.LineVisualArea targetArea)
        {
            if (sprite == null)
            {
                return;
            }

            DrawSpriteCover(sprite, area, ResolveBackgroundScroll(targetArea));
        }

        /// <summary>
        /// The configured play-area image is drawn under any line-set background and scrolls with
        /// the PlayArea scroll state.
        /// </summary>
        private void DrawOverlayBackground(Rect playArea)
        {
            if (overlayBackground == null)
            {
                overlayBackground = LoadTextureAt(gameOverlayBackgroundPath);
            }

            if (overlayBackground == null)
            {
                return;
            }

            DrawTextureCover(overlayBackground, playArea, ResolveBackgroundScroll(EventSequenceData.LineVisualArea.PlayArea));
        }

        /// <summary>
        /// Fills the whole screen and follows the FullScreen scroll state.
        /// </summary>
        private void DrawOverlayBackfill(Rect screenArea)
        {
            if (overlayBackfill == null)
            {
                overlayBackfill = LoadTextureAt(gameOverlayBackfillPath);
            }

            if (overlayBackfill == null)
            {
                return;
            }

            DrawTextureCover(overlayBackfill, screenArea, ResolveBackgroundScroll(EventSequenceData.LineVisualArea.FullScreen));
        }

        /// <summary>
        /// Each actor bobs on a sine in X and a cosine in Y around its normalized position, clamped
        /// into the area, and is fitted into a 96-unit box around that point. Runtime overlay
        /// sprites for the play area are drawn on top.
        /// </summary>
        private void DrawGameOverlayActors(Rect playArea)
        {
            if (gameOverlayActors != null && gameOverlayActors.Length > 0)
            {
                var t = Time.unscaledTime;
                for (var i = 0; i < gameOverlayActors.Length; i++)
                {
                    var actor = gameOverlayActors[i];
                    var normalized = actor.normalizedPosition;
                    var speed = Mathf.Max(0.01f, actor.motionSpeed);
                    normalized.x += actor.motionAmplitude.x * Mathf.Sin(t * speed + actor.phaseOffset);
                    normalized.y += actor.motionAmplitude.y * Mathf.Cos(t * speed + actor.phaseOffset);
                    normalized.x = Mathf.Clamp01(normalized.x);
                    normalized.y = Mathf.Clamp01(normalized.y);
                    var cx = playArea.x + playArea.width * normalized.x;
                    var cy = playArea.y + playArea.height * normalized.y;

                    if (actor.sprite != null)
                    {
                        // PiP actor sprites keep their source aspect and never fill/stretch to a fixed box.
                        var target = new Rect(cx - 48f, cy - 48f, 96f, 96f);
                        DrawSpriteContain(actor.sprite, target);
                    }
                }
            }

            DrawRuntimeOverlaySprites(playArea, EventSequenceData.LineVisualArea.PlayArea);
        }

        /// <summary>
        /// Uses the backfill for the whole screen and the PortraitArea background and actors, so
        /// portrait-area actions show full screen in this mode.
        /// </summary>
        private void DrawPortraitFullUi()
        {
            var full = new Rect(0f, 0f, LogicalScreenUtility.Width, LogicalScreenUtility.Height);
            DrawOverlayBackfill(full);
            DrawAreaBackground(full, runtimePortraitAreaBackground, EventSequenceData.LineVisualArea.PortraitArea);
            DrawRuntimeOverlaySprites(full, EventSequenceData.LineVisualArea.PortraitArea);
            DrawFramedPortrait(full, CurrentPortraitSprite(), portraitFullPipBossPadding);

            if (!showDialogueOverlay)
            {
                return;
            }

            var dialogue = new Rect(
                LogicalScreenUtility.Width * 0.06f,
                LogicalScreenUtility.Height * 0.80f,
                LogicalScreenUtility.Width * 0.88f,
                LogicalScreenUtility.Height * 0.15f);
            DrawSolid(dialogue, new Color(0.08f, 0.1f, 0.14f, 0.88f));
            GUI.Label(new Rect(dialogue.x + 20f, dialogue.y + 8f, dialogue.width - 24f, 30f), CurrentSpeaker(), chooseSelectedStyle);
            GUI.Label(new Rect(dialogue.x + 20f, dialogue.y + 40f, dialogue.width - 24f, dialogue.height - 46f), CurrentMessage(), ResolveMessageStyle());
        }

        /// <summary>
        /// Restores the captured project size whenever the sequence does not set a positive
        /// DefaultMessageFontSize, so one sequence's override does not carry into the next.
        /// </summary>
        private void ApplyMessageTextFontSize()
        {
            if (messageText == null)
            {
                return;
            }

            // Preserve project-defined text component font size when not overridden.
            if (initialMessageTextFontSize < 0f)
            {
                initialMessageTextFontSize = messageText.fontSize;
            }

            var overrideSize = activeSequence != null ? activeSequence.DefaultMessageFontSize : 0;
            messageText.fontSize = overrideSize > 0 ? overrideSize : initialMessageTextFontSize;
        }

        /// <summary>
        /// Mutates the shared style in place on each call; the default is 18.
        /// </summary>
        private GUIStyle ResolveMessageStyle()
        {
            EnsureGuiResources();
            var size = activeSequence != null && activeSequence.DefaultMessageFontSize > 0 ? activeSequence.DefaultMessageFontSize : 18;
            messageBodyStyle.fontSize = size;
            return messageBodyStyle;
        }

        /// <summary>
        /// Mutates the shared button style in place; the default is 22.
        /// </summary>
        private GUIStyle ResolveChoiceButtonStyle()
        {
            EnsureGuiResources();
            var size = activeSequence != null && activeSequence.DefaultChoiceFontSize > 0 ? activeSequence.DefaultChoiceFontSize : 22;
            choiceButtonStyle.fontSize = size;
            return choiceButtonStyle;
        }

        private string CurrentSpeaker()
        {
            if (lines == null || lineIndex < 0 || lineIndex >= lines.Length)
            {
                return string.Empty;
            }

            return lines[lineIndex].ResolveSpeakerName();
        }

        private string CurrentMessage()
        {
            if (lines == null || lineIndex < 0 || lineIndex >= lines.Length)
            {
                return string.Empty;
            }

            return lines[lineIndex].ResolveMessage();
        }

        private string CurrentSpeakerSideLabel()
        {
            switch (currentSpeakerSide)
            {
                case EventSequenceData.SpeakerSide.Left:
                    return "Left";
                case EventSequenceData.SpeakerSide.Right:
                    return "Right";
                default:
                    return "Center";
            }
        }

        /// <summary>
        /// Without a valid line it returns the still left or right portrait, not the animated
        /// frame.
        /// </summary>
        private Sprite CurrentPortraitSprite()
        {
            if (activeSequence == null)
            {
                return null;
            }

            if (lines == null || lineIndex < 0 || lineIndex >= lines.Length)
            {
                return runtimeLeftPortrait != null ? runtimeLeftPortrait : runtimeRightPortrait;
            }

            return ResolveCurrentPortraitSpriteForSide(lines[lineIndex].side);
        }

        /// <summary>
        /// The art is fitted into the padded inner area first, and the frame pieces are drawn over
        /// it, so the frame covers the edges of the art.
        /// </summary>
        private void DrawFramedPortrait(Rect frameRect, Sprite sprite, float bossPadding)
        {
            var paddingRatio = Mathf.Clamp01(bossPadding);
            var padX = frameRect.width * paddingRatio;
            var padY = frameRect.height * paddingRatio;
            var portraitArea = new Rect(
                frameRect.x + padX,
                frameRect.y + padY,
                Mathf.Max(1f, frameRect.width - padX * 2f),
                Mathf.Max(1f, frameRect.height - padY * 2f));

            // 1) Draw unscaled source art into the contain area (no Fill / stretch to box).
            DrawSpriteContain(sprite, portraitArea);

            // 2) Overlay frame pieces on top of that art.
            DrawFrame9Slice(frameRect);
        }

        /// <summary>
        /// Corners are drawn at their native pixel size, and edges are stretched between the corner
        /// pieces on their own side. For example, with 32-wide corners on a 300-wide target the top
        /// edge spans 236 units. It does nothing unless all eight pieces loaded, and an edge is
        /// skipped when the corners leave no room.
        /// </summary>
        private void DrawFrame9Slice(Rect target)
        {
            EnsureFrameTextures();

            if (frameUpperLeft == null || frameUpperRight == null || frameUnderLeft == null || frameUnderRight == null ||
                frameAbove == null || frameUnder == null || frameLeft == null || frameRight == null)
            {
                return;
            }

            var ulW = frameUpperLeft.width;
            var ulH = frameUpperLeft.height;
            var urW = frameUpperRight.width;
            var urH = frameUpperRight.height;
            var dlW = frameUnderLeft.width;
            var dlH = frameUnderLeft.height;
            var drW = frameUnderRight.width;
            var drH = frameUnderRight.height;
            var topH = frameAbove.height;
            var bottomH = frameUnder.height;
            var leftW = frameLeft.width;
            var rightW = frameRight.width;

            var innerX0 = target.x + ulW;
            var innerX1 = target.xMax - urW;
            var innerXb0 = target.x + dlW;
            var innerXb1 = target.xMax - drW;
            var innerY0 = target.y + ulH;
            var innerY1 = target.yMax - dlH;
            var innerYr0 = target.y + urH;
            var innerYr1 = target.yMax - drH;

            var rectUl = new Rect(target.x, target.y, ulW, ulH);
            var rectUr = new Rect(target.xMax - urW, target.y, urW, urH);
            var rectDl = new Rect(target.x, target.yMax - dlH, dlW, dlH);
            var rectDr = new Rect(target.xMax - drW, target.yMax - drH, drW, drH);

            GUI.DrawTexture(rectUl, frameUpperLeft, ScaleMode.StretchToFill, alphaBlend: true);
            GUI.DrawTexture(rectUr, frameUpperRight, ScaleMode.StretchToFill, alphaBlend: true);
            GUI.DrawTexture(rectDl, frameUnderLeft, ScaleMode.StretchToFill, alphaBlend: true);
            GUI.DrawTexture(rectDr, frameUnderRight, ScaleMode.StretchToFill, alphaBlend: true);

            if (innerX1 > innerX0 && topH > 0f)
            {
                GUI.DrawTexture(new Rect(innerX0, target.y, innerX1 - innerX0, topH), frameAbove, ScaleMode.StretchToFill, alphaBlend: true);
            }

            if (innerXb1 > innerXb0 && bottomH > 0f)
            {
                GUI.DrawTexture(new Rect(innerXb0, target.yMax - bottomH, innerXb1 - innerXb0, bottomH), frameUnder, ScaleMode.StretchToFill, alphaBlend: true);
            }

            if (innerY1 > innerY0 && leftW > 0f)
            {
                GUI.DrawTexture(new Rect(target.x, innerY0, leftW, innerY1 - innerY0), frameLeft, ScaleMode.StretchToFill, alphaBlend: true);
            }

            if (innerYr1 > innerYr0 && rightW > 0f)
            {
                GUI.DrawTexture(new Rect(target.xMax - rightW, innerYr0, rightW, innerYr1 - innerYr0), frameRight, ScaleMode.StretchToFill, alphaBlend: true);
            }
        }

        /// <summary>
        /// Overload that centers the image on the target.
        /// </summary>
        private void DrawSpriteCover(Sprite sprite, Rect target)
        {
            DrawSpriteCover(sprite, target, new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Places the image point normalizedCenter, with Y measured from the bottom, on the
        /// target's center; 0.5, 0.5 centers the image. The UV rect uses the sprite's textureRect,
        /// so only the sprite's crop of an atlas is drawn.
        /// </summary>
        private void DrawSpriteCover(Sprite sprite, Rect target, Vector2 normalizedCenter)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            // Character renderers use Sprite.Single crops, so draw the crop rect into the
            // backdrop area instead of treating the PNG itself as a 1:1 wallpaper.
            var texture = sprite.texture;
            var texRect = sprite.textureRect;
            var spriteW = texRect.width;
            var spriteH = texRect.height;
            if (spriteW <= 0f || spriteH <= 0f)
            {
                return;
            }

            // Cover: keep source aspect and fill the whole target, cropping overflow.
            var scale = Mathf.Max(target.width / spriteW, target.height / spriteH);
            var drawW = spriteW * scale;
            var drawH = spriteH * scale;
            var x = target.x + (target.width * 0.5f) - drawW * Mathf.Clamp01(normalizedCenter.x);
            var y = target.y + (target.height * 0.5f) - drawH * (1f - Mathf.Clamp01(normalizedCenter.y));
            var drawRect = new Rect(x, y, drawW, drawH);
            var uv = new Rect(
                texRect.x / texture.width,
                texRect.y / texture.height,
                texRect.width / texture.width,
                texRect.height / texture.height);

            GUI.DrawTextureWithTexCoords(drawRect, texture, uv, alphaBlend: true);
        }

        /// <summary>
        /// Coordinates are local to a GUI group on the target, so the overflow of a cover-scaled
        /// image is clipped to the target.
        /// </summary>
        private static void DrawTextureCover(Texture2D texture, Rect target, Vector2 normalizedCenter)
        {
            if (texture == null || target.width <= 0f || target.height <= 0f)
            {
                return;
            }

            // Background wallpaper usage: keep source aspect and fill target, cropping overflow.
            var texW = Mathf.Max(1f, texture.width);
            var texH = Mathf.Max(1f, texture.height);
            var scale = Mathf.Max(target.width / texW, target.height / texH);
            var drawW = texW * scale;
            var drawH = texH * scale;
            var x = (target.width * 0.5f) - drawW * Mathf.Clamp01(normalizedCenter.x);
            var y = (target.height * 0.5f) - drawH * (1f - Mathf.Clamp01(normalizedCenter.y));

            GUI.BeginGroup(target);
            GUI.DrawTexture(new Rect(x, y, drawW, drawH), texture, ScaleMode.StretchToFill, alphaBlend: true);
            GUI.EndGroup();
        }

        /// <summary>
        /// Scales by the smaller ratio so the whole sprite fits, and centers it with empty bands on
        /// the long sides. For example, a 100×200 sprite in a 300×300 box draws 150×300 at an x
        /// offset of 75. Missing art returns a zero rect.
        /// </summary>
        private Rect DrawSpriteContain(Sprite sprite, Rect target)
        {
            if (sprite == null)
            {
                return new Rect(0f, 0f, 0f, 0f);
            }

            var texture = sprite.texture;
            if (texture == null)
            {
                return new Rect(0f, 0f, 0f, 0f);
            }

            var texRect = sprite.textureRect;
            var spriteW = texRect.width;
            var spriteH = texRect.height;
            if (spriteW <= 0f || spriteH <= 0f)
            {
                return new Rect(0f, 0f, 0f, 0f);
            }

            var scale = Mathf.Min(target.width / spriteW, target.height / spriteH);
            var drawW = spriteW * scale;
            var drawH = spriteH * scale;
            var drawRect = new Rect(
                target.x + (target.width - drawW) * 0.5f,
                target.y + (target.height - drawH) * 0.5f,
                drawW,
                drawH);
            var uv = new Rect(
                texRect.x / texture.width,
                texRect.y / texture.height,
                texRect.width / texture.width,
                texRect.height / texture.height);

            GUI.DrawTextureWithTexCoords(drawRect, texture, uv, alphaBlend: true);
            return drawRect;
        }

        /// <summary>
        /// Tints the white texture with GUI.color and restores the previous color, so callers'
        /// tints are not disturbed.
        /// </summary>
        private void DrawSolid(Rect rect, Color color)
        {
            if (whiteTex == null)
            {
                whiteTex = Texture2D.whiteTexture;
            }

            var prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, whiteTex, ScaleMode.StretchToFill, alphaBlend: true);
            GUI.color = prev;
        }

        private void EnsureGuiResources()
        {
            if (headlineStyle == null)
            {
                headlineStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 34,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.95f, 0.95f, 0.95f, 1f) }
                };
            }

            if (subtitleStyle == null)
            {
                subtitleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.85f, 0.9f, 1f, 1f) }
                };
            }

            if (bodyStyle == null)
            {
                bodyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    wordWrap = true,
                    normal = { textColor = new Color(0.94f, 0.94f, 0.94f, 1f) }
                };
            }

            if (messageBodyStyle == null)
            {
                messageBodyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    wordWrap = true,
                    normal = { textColor = new Color(0.94f, 0.94f, 0.94f, 1f) }
                };
            }

            if (chooseStyle == null)
            {
                chooseStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.88f, 0.88f, 0.88f, 1f) }
                };
            }

            if (chooseSelectedStyle == null)
            {
                chooseSelectedStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(1f, 0.86f, 0.35f, 1f) }
                };
            }

            if (choiceButtonStyle == null)
            {
                choiceButtonStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                };
            }
        }

        /// <summary>
        /// Only the upper-left piece is checked; if it fails to load, all eight are loaded again on
        /// each call.
        /// </summary>
        private void EnsureFrameTextures()
        {
            if (frameUpperLeft != null)
            {
                return;
            }

            frameUpperLeft = LoadTextureAt("Images/PiP/Frame/Frame_UpperLeft.png");
            frameUpperRight = LoadTextureAt("Images/PiP/Frame/Frame_UpperRight.png");
            frameUnderLeft = LoadTextureAt("Images/PiP/Frame/Frame_UnderLeft.png");
            frameUnderRight = LoadTextureAt("Images/PiP/Frame/Frame_UnderRight.png");
            frameAbove = LoadTextureAt("Images/PiP/Frame/Frame_Above.png");
            frameUnder = LoadTextureAt("Images/PiP/Frame/Frame_Under.png");
            frameLeft = LoadTextureAt("Images/PiP/Frame/Frame_Left.png");
            frameRight = LoadTextureAt("Images/PiP/Frame/Frame_Right.png");
        }

        /// <summary>
        /// Tries Resources first, then a file under Application.dataPath. A missing path ending in
        /// BG_Sky.png is redirected to BackFill_Sky.png. Textures loaded from a file are created
        /// clamped and bilinear and hidden from saving. A decode failure destroys the temporary
        /// texture, and any exception returns null.
        /// </summary>
        private static Texture2D LoadTextureAt(string assetRelativePath)
        {
            var resourceTexture = LoadTextureFromResources(assetRelativePath);
            if (resourceTexture != null)
            {
                return resourceTexture;
            }

            var fullPath = Path.Combine(Application.dataPath, assetRelativePath);
            if (!File.Exists(fullPath))
            {
                if ((assetRelativePath ?? string.Empty)
                    .Replace('\\', '/')
                    .EndsWith("BG_Sky.png", StringComparison.OrdinalIgnoreCase))
                {
                    resourceTexture = LoadTextureFromResources("Images/BG/BackFill_Sky.png");
                    if (resourceTexture != null)
                    {
                        return resourceTexture;
                    }
                    fullPath = Path.Combine(Application.dataPath, "Images/BG/BackFill_Sky.png");
                }

                if (!File.Exists(fullPath))
                {
                    return null;
                }
            }

            try
            {
                var bytes = File.ReadAllBytes(fullPath);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(bytes, false))
                {
                    Destroy(tex);
                    return null;
                }

                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.hideFlags = HideFlags.HideAndDontSave;
                return tex;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resources paths have no extension, so "Images/BG/BG_1.png" is loaded as
        /// "Images/BG/BG_1". A Texture2D is tried first, then a Sprite, whose texture is returned.
        /// </summary>
        private static Texture2D LoadTextureFromResources(string assetRelativePath)
        {
            if (string.IsNullOrWhiteSpace(assetRelativePath))
            {
                return null;
            }

            var resourcePath = assetRelativePath.Replace('\\', '/');
            var dot = resourcePath.LastIndexOf('.');
            if (dot > 0)
            {
                resourcePath = resourcePath.Substring(0, dot);
            }

            var texture = Resources.Load<Texture2D>(resourcePath);
            if (texture != null)
            {
                return texture;
            }

            var sprite = Resources.Load<Sprite>(resourcePath);
            return sprite != null ? sprite.texture : null;
        }

        private bool IsNextPressed()
        {
            return GameSettingsState.IsUiSubmitPressed()
                || Input.GetKeyDown(nextKey)
                || Input.GetKeyDown(altNextKey);
        }

        /// <summary>
        /// Only a left-button down advances, and only during plain line playback. The mouse is
        /// mapped back to logical coordinates so it can be tested against the stored button rects.
        /// Use() consumes the event so later GUI code does not handle the same click.
        /// </summary>
        private void HandleClickAdvance()
        {
            var evt = Event.current;
            if (evt == null || evt.type != EventType.MouseDown || evt.button != 0)
            {
                return;
            }

            if (selectionMode)
            {
                return;
            }
            if (lineChoiceActive)
            {
                return;
            }

            var logicalMouse = LogicalScreenUtility.ScreenTopLeftToLogicalGui(GUIUtility.GUIToScreenPoint(evt.mousePosition));
            if (infoToggleRect.Contains(logicalMouse) || talkToggleRect.Contains(logicalMouse) || skipRect.Contains(logicalMouse))
            {
                return;
            }

            AdvanceLineOrExit();
            evt.Use();
        }

        /// <summary>
        /// Applies a line's actions in authored order. Portraits, flashes, background changes,
        /// choices and collision rules take effect at once. Spawns, effects, clears that target an
        /// actor or have a delay, and text overlays are gathered first and then processed in that
        /// order, so the effect and clear timing can read keyframe segments built by this line's
        /// spawns.
        /// </summary>
        private void ExecuteLineActions(EventSequenceData.EventLine line)
        {
            var actions = line.actions;
            if (actions == null || actions.Length == 0)
            {
                return;
            }

            lineSpawnActions.Clear();
            lineClearActions.Clear();
            lineEffectActions.Clear();
            lineTextActions.Clear();

            for (var i = 0; i < actions.Length; i++)
            {
                var action = actions[i];
                switch (action.actionType)
                {
                    case EventSequenceData.LineActionType.SetLeftPortrait:
                        if (action.sprite == null)
                        {
                            // continue skips to the next action, so a portrait action without a
                            // sprite is ignored.
                            continue;
                        }

                        runtimeLeftPortrait = action.sprite;
                        StartPortraitAnimation(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait, action.playPortraitAnimation);
                        break;
                    case EventSequenceData.LineActionType.SetRightPortrait:
                        if (action.sprite == null)
                        {
                            continue;
                        }

                        runtimeRightPortrait = action.sprite;
                        StartPortraitAnimation(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait, action.playPortraitAnimation);
                        break;
                    case EventSequenceData.LineActionType.SpawnOverlaySprite:
                        lineSpawnActions.Add(action);
                        break;
                    case EventSequenceData.LineActionType.ClearOverlaySprites:
                        // A clear with no actor and no delay empties every overlay actor and rule
                        // immediately, before this line's spawns are processed.
                        if (string.IsNullOrEmpty(action.actorId) && action.transitionDurationSeconds <= 0.001f)
                        {
                            ApplyOverlayClear(action.actorId);
                        }
                        else
                        {
                            lineClearActions.Add(action);
                        }
                        break;
                    case EventSequenceData.LineActionType.PlayScreenFlash:
                        // A fully transparent tint flashes white at 0.65 alpha instead.
                        screenFlashColor = action.tint.a > 0.001f ? action.tint : new Color(1f, 1f, 1f, 0.65f);
                        screenFlashAlpha = Mathf.Clamp01(screenFlashColor.a);
                        break;
                    case EventSequenceData.LineActionType.SetAreaBackgroundSprite:
                        SetAreaBackgroundSprite(action);
                        break;
                    case EventSequenceData.LineActionType.ScrollAreaBackground:
                        ScrollAreaBackground(action);
                        break;
                    case EventSequenceData.LineActionType.ShowChoices:
                        ShowLineChoices(action);
                        break;
                    case EventSequenceData.LineActionType.RegisterOverlayCollision:
                        RegisterOverlayCollision(action);
                        break;
                    case EventSequenceData.LineActionType.PlayEffectAndSfx:
                        lineEffectActions.Add(action);
                        break;
                    case EventSequenceData.LineActionType.ShowTelop:
                    case EventSequenceData.LineActionType.ShowNarrationPanel:
                        lineTextActions.Add(action);
                        break;
                }
            }

            ProcessLineSpawnActions();
            ProcessLineEffectActions();
            ProcessLineClearActions();
        }

        /// <summary>
        /// Any area other than PortraitArea and FullScreen sets the play-area background.
        /// </summary>
        private void SetAreaBackgroundSprite(EventSequenceData.LineAction action)
        {
            switch (action.targetArea)
            {
                case EventSequenceData.LineVisualArea.PortraitArea:
                    runtimePortraitAreaBackground = action.sprite;
                    break;
                case EventSequenceData.LineVisualArea.FullScreen:
                    runtimeFullScreenBackground = action.sprite;
                    break;
                default:
                    runtimePlayAreaBackground = action.sprite;
                    break;
            }
        }

        /// <summary>
        /// All three areas are reset to a centered image with no tween in progress.
        /// </summary>
        private void ResetBackgroundScrollStates()
        {
            var center = new RuntimeBackgroundScroll
            {
                current = new Vector2(0.5f, 0.5f),
                from = new Vector2(0.5f, 0.5f),
                target = new Vector2(0.5f, 0.5f),
                duration = 0f,
                easing = EventSequenceData.OverlayTimelineEasing.EaseInOut
            };
            playAreaBackgroundScroll = center;
            portraitAreaBackgroundScroll = center;
            fullScreenBackgroundScroll = center;
        }

        private void CommitBackgroundScrollStates()
        {
            CommitBackgroundScrollState(ref playAreaBackgroundScroll);
            CommitBackgroundScrollState(ref portraitAreaBackgroundScroll);
            CommitBackgroundScrollState(ref fullScreenBackgroundScroll);
        }

        /// <summary>
        /// Freezes a scroll that is still tweening at the point reached by the line clock. For
        /// example, a 2 s scroll from 0.2 to 0.8 with linear timing left at 1 s sits at 0.5, and
        /// the next line starts there.
        /// </summary>
        private void CommitBackgroundScrollState(ref RuntimeBackgroundScroll scroll)
        {
            if (scroll.duration <= 0.001f)
            {
                scroll.from = scroll.current;
                scroll.target = scroll.current;
                return;
            }

            var t = Mathf.Clamp01(currentLineElapsedTime / scroll.duration);
            scroll.current = Vector2.LerpUnclamped(scroll.from, scroll.target, EvaluateTimelineEasing(scroll.easing, t));
            scroll.from = scroll.current;
            scroll.target = scroll.current;
            scroll.duration = 0f;
        }

        /// <summary>
        /// Starts from the area's current resolved center and tweens to the clamped target on the
        /// line clock. A duration of 0.001 or below snaps straight to the target.
        /// </summary>
        private void ScrollAreaBackground(EventSequenceData.LineAction action)
        {
            var scroll = GetBackgroundScroll(action.targetArea);
            scroll.from = ResolveBackgroundScroll(action.targetArea);
            scroll.target = new Vector2(
                Mathf.Clamp01(action.normalizedPosition.x),
                Mathf.Clamp01(action.normalizedPosition.y));
            scroll.duration = Mathf.Max(0f, action.transitionDurationSeconds);
            scroll.easing = action.lineTransitionEasing;
            if (scroll.duration <= 0.001f)
            {
                scroll.current = scroll.target;
                scroll.from = scroll.target;
            }
            SetBackgroundScroll(action.targetArea, scroll);
        }

        /// <summary>
        /// Interpolates on the current line's clock; a finished tween holds at its target because t
        /// is clamped.
        /// </summary>
        private Vector2 ResolveBackgroundScroll(EventSequenceData.LineVisualArea targetArea)
        {
            var scroll = GetBackgroundScroll(targetArea);
            if (scroll.duration <= 0.001f)
            {
                return scroll.current;
            }

            var t = Mathf.Clamp01(currentLineElapsedTime / scroll.duration);
            return Vector2.LerpUnclamped(scroll.from, scroll.target, EvaluateTimelineEasing(scroll.easing, t));
        }

        /// <summary>
        /// Returns a copy of the struct; changes must be written back through SetBackgroundScroll.
        /// </summary>
        private RuntimeBackgroundScroll GetBackgroundScroll(EventSequenceData.LineVisualArea targetArea)
        {
            switch (targetArea)
            {
                case EventSequenceData.LineVisualArea.PortraitArea:
                    return portraitAreaBackgroundScroll;
                case EventSequenceData.LineVisualArea.FullScreen:
                    return fullScreenBackgroundScroll;
                default:
                    return playAreaBackgroundScroll;
            }
        }

        private void SetBackgroundScroll(EventSequenceData.LineVisualArea targetArea, RuntimeBackgroundScroll scroll)
        {
            switch (targetArea)
            {
                case EventSequenceData.LineVisualArea.PortraitArea:
                    portraitAreaBackgroundScroll = scroll;
                    break;
                case EventSequenceData.LineVisualArea.FullScreen:
                    fullScreenBackgroundScroll = scroll;
                    break;
                default:
                    playAreaBackgroundScroll = scroll;
                    break;
            }
        }

        /// <summary>
        /// An empty actorId gets a fresh GUID string, so anonymous spawns never replace each other.
        /// Durations of 0.01 or below give endTime -1, which keeps the actor until it is cleared.
        /// </summary>
        private void SpawnRuntimeOverlaySprite(EventSequenceData.LineAction action)
        {
            var runtime = new RuntimeOverlaySprite
            {
                actorId = string.IsNullOrEmpty(action.actorId) ? Guid.NewGuid().ToString("N") : action.actorId,
                sprite = action.sprite,
                normalizedPosition = action.normalizedPosition,
                normalizedSize = action.normalizedSize,
                motionType = action.motionType,
                motionSpeed = Mathf.Max(0.01f, action.motionSpeed),
                motionAmplitude = action.motionAmplitude,
                startTime = Time.unscaledTime,
                endTime = action.durationSeconds > 0.01f ? (Time.unscaledTime + action.durationSeconds) : -1f,
                tint = action.tint.a > 0.001f ? action.tint : Color.white,
                targetArea = action.targetArea,
                fitToTargetArea = action.fitToTargetArea
            };

            // Replacing in place keeps the actor's position in the list, and so its drawing order.
            var replaced = false;
            for (var i = 0; i < runtimeOverlaySprites.Count; i++)
            {
                if (runtimeOverlaySprites[i].actorId != runtime.actorId)
                {
                    continue;
                }

                runtimeOverlaySprites[i] = runtime;
                replaced = true;
                break;
            }

            if (!replaced)
            {
                runtimeOverlaySprites.Add(runtime);
            }
        }

        /// <summary>
        /// A null or empty choice list leaves choice input off, and the line advances normally.
        /// </summary>
        private void ShowLineChoices(EventSequenceData.LineAction action)
        {
            currentLineChoices = action.choices ?? Array.Empty<EventSequenceData.LineChoice>();
            lineChoiceActive = currentLineChoices.Length > 0;
            lineChoiceSelectedIndex = 0;
        }

        /// <summary>
        /// Rules need both actor ids; negative radii are clamped to zero.
        /// </summary>
        private void RegisterOverlayCollision(EventSequenceData.LineAction action)
        {
            if (string.IsNullOrEmpty(action.collisionActorIdA) || string.IsNullOrEmpty(action.collisionActorIdB))
            {
                return;
            }

            var rule = new RuntimeOverlayCollisionRule
            {
                actorIdA = action.collisionActorIdA,
                actorIdB = action.collisionActorIdB,
                radiusA = Mathf.Max(0f, action.collisionRadiusA),
                radiusB = Mathf.Max(0f, action.collisionRadiusB),
                removeActorA = action.collisionRemoveActorA,
                removeActorB = action.collisionRemoveActorB,
                triggerOnce = action.collisionTriggerOnce,
                triggered = false,
                sfxCue = action.collisionSfxCue,
                effectSprite = action.collisionEffectSprite,
                effectDurationSeconds = action.collisionEffectDurationSeconds
            };

            runtimeOverlayCollisionRules.Add(rule);
        }

        /// <summary>
        /// Per actor, a single spawn is created directly. When one actor is spawned several times
        /// in one line, the first spawn creates it and the rest become keyframe segments. Spawns
        /// without an actorId are each created as separate anonymous actors.
        /// </summary>
        private void ProcessLineSpawnActions()
        {
            if (lineSpawnActions.Count == 0)
            {
                return;
            }

            SortLineSpawnActions();
            for (var i = 0; i < lineSpawnActions.Count; i++)
            {
                var spawn = lineSpawnActions[i];
                if (string.IsNullOrEmpty(spawn.actorId) || HasEarlierSpawnForActor(i, spawn.actorId))
                {
                    if (string.IsNullOrEmpty(spawn.actorId))
                    {
                        SpawnRuntimeOverlaySprite(spawn);
                    }
                    continue;
                }

                var spawnCount = CountLineSpawnsForActor(spawn.actorId);
                if (spawnCount <= 1)
                {
                    SpawnRuntimeOverlaySprite(spawn);
                    continue;
                }

                BuildSameLineKeyframes(spawn.actorId, spawnCount);
            }
        }

        /// <summary>
        /// Insertion sort by actionIndex. The strict comparison keeps equal indices in their
        /// original order.
        /// </summary>
        private void SortLineSpawnActions()
        {
            for (var i = 1; i < lineSpawnActions.Count; i++)
            {
                var value = lineSpawnActions[i];
                var j = i - 1;
                while (j >= 0 && lineSpawnActions[j].actionIndex > value.actionIndex)
                {
                    lineSpawnActions[j + 1] = lineSpawnActions[j];
                    j--;
                }
                lineSpawnActions[j + 1] = value;
            }
        }

        private bool HasEarlierSpawnForActor(int index, string actorId)
        {
            for (var i = 0; i < index; i++)
            {
                if (string.Equals(lineSpawnActions[i].actorId, actorId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private int CountLineSpawnsForActor(string actorId)
        {
            var count = 0;
            for (var i = 0; i < lineSpawnActions.Count; i++)
            {
                if (string.Equals(lineSpawnActions[i].actorId, actorId, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Segments run back to back from line time zero. Each lasts its own transition time, or an
        /// even share of the line duration. For example, with a 3 s line and three spawns the step
        /// is 1.5, giving segments 0 to 1.5 and 1.5 to 3; if the second spawn sets 0.5 they become
        /// 0 to 0.5 and 0.5 to 2.0.
        /// </summary>
        private void BuildSameLineKeyframes(string actorId, int count)
        {
            var seen = false;
            var previous = default(EventSequenceData.LineAction);
            var segmentStart = 0f;
            var defaultStep = Mathf.Max(0.001f, currentLineDurationSeconds / Mathf.Max(1, count - 1));
            for (var i = 0; i < lineSpawnActions.Count; i++)
            {
                var action = lineSpawnActions[i];
                if (!string.Equals(action.actorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!seen)
                {
                    SpawnRuntimeOverlaySprite(action);
                    previous = action;
                    seen = true;
                    continue;
                }

                var duration = action.transitionDurationSeconds > 0.001f ? action.transitionDurationSeconds : defaultStep;
                var segmentEnd = segmentStart + duration;
                var segment = new RuntimeLineKeyframeSegment
                {
                    actorId = actorId,
                    lineIndex = lineIndex,
                    targetActionIndex = action.actionIndex,
                    startLineTime = segmentStart,
                    endLineTime = segmentEnd,
                    fromPosition = previous.normalizedPosition,
                    toPosition = action.normalizedPosition,
                    fromSize = previous.normalizedSize,
                    toSize = action.normalizedSize,
                    fromAlpha = previous.tint.a > 0.001f ? previous.tint.a : 1f,
                    toAlpha = action.tint.a > 0.001f ? action.tint.a : 1f,
                    easing = action.lineTransitionEasing,
                    snapToEndOnLineExit = action.snapToEndOnLineExit
                };
                lineKeyframeSegments.Add(segment);
                previous = action;
                segmentStart = segmentEnd;
            }
        }

        /// <summary>
        /// A trigger time of zero clears at once; a later one is queued for TickOverlayClears with
        /// the current line index.
        /// </summary>
        private void ProcessLineClearActions()
        {
            if (lineClearActions.Count == 0)
            {
                return;
            }

            SortLineClearActions();
            for (var i = 0; i < lineClearActions.Count; i++)
            {
                var action = lineClearActions[i];
                var triggerLineTime = ResolveClearTriggerLineTime(action);
                if (triggerLineTime <= 0.001f)
                {
                    ApplyOverlayClear(action.actorId);
                    continue;
                }

                runtimeOverlayClearActions.Add(new RuntimeOverlayClearAction
                {
                    actorId = action.actorId,
                    lineIndex = lineIndex,
                    triggerLineTime = triggerLineTime,
                    triggered = false
                });
            }
        }

        /// <summary>
        /// Effects at time zero play at once; later ones are queued and only fire while the same
        /// line is still shown.
        /// </summary>
        private void ProcessLineEffectActions()
        {
            if (lineEffectActions.Count == 0)
            {
                return;
            }

            SortLineEffectActions();
            for (var i = 0; i < lineEffectActions.Count; i++)
            {
                var action = lineEffectActions[i];
                var triggerLineTime = ResolveTimedActionTriggerLineTime(action);
                if (triggerLineTime <= 0.001f)
                {
                    PlayLineEffectAndSfx(action);
                    continue;
                }

                runtimeOverlayEffectActions.Add(new RuntimeOverlayEffectAction
                {
                    action = action,
                    lineIndex = lineIndex,
                    triggerLineTime = triggerLineTime,
                    triggered = false
                });
            }
        }

        private void SortLineClearActions()
        {
            for (var i = 1; i < lineClearActions.Count; i++)
            {
                var value = lineClearActions[i];
                var j = i - 1;
                while (j >= 0 && lineClearActions[j].actionIndex > value.actionIndex)
                {
                    lineClearActions[j + 1] = lineClearActions[j];
                    j--;
                }
                lineClearActions[j + 1] = value;
            }
        }

        private void SortLineEffectActions()
        {
            for (var i = 1; i < lineEffectActions.Count; i++)
            {
                var value = lineEffectActions[i];
                var j = i - 1;
                while (j >= 0 && lineEffectActions[j].actionIndex > value.actionIndex)
                {
                    lineEffectActions[j + 1] = lineEffectActions[j];
                    j--;
                }
                lineEffectActions[j + 1] = value;
            }
        }

        private float ResolveClearTriggerLineTime(EventSequenceData.LineAction action)
        {
            return ResolveTimedActionTriggerLineTime(action);
        }

        /// <summary>
        /// An explicit delay wins. Otherwise the action waits for the latest end among this line's
        /// keyframe segments authored at or before it, limited to its actor when one is named. For
        /// example, segments ending at 1.5 and 3.0 with the action placed between them give 1.5. No
        /// match gives zero, meaning at once.
        /// </summary>
        private float ResolveTimedActionTriggerLineTime(EventSequenceData.LineAction action)
        {
            if (action.transitionDurationSeconds > 0.001f)
            {
                return action.transitionDurationSeconds;
            }

            var end = 0f;
            var hasActor = !string.IsNullOrEmpty(action.actorId);
            for (var i = 0; i < lineKeyframeSegments.Count; i++)
            {
                var segment = lineKeyframeSegments[i];
                if (segment.lineIndex != lineIndex)
                {
                    continue;
                }
                if (segment.targetActionIndex > action.actionIndex)
                {
                    continue;
                }

                if (hasActor && !string.Equals(segment.actorId, action.actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                end = Mathf.Max(end, segment.endLineTime);
            }

            return end;
        }

        /// <summary>
        /// Entries are structs, so the triggered flag is written back into the list. A queued
        /// effect from a line that was left never fires.
        /// </summary>
        private void TickOverlayEffects()
        {
            if (runtimeOverlayEffectActions.Count == 0)
            {
                return;
            }

            for (var i = 0; i < runtimeOverlayEffectActions.Count; i++)
            {
                var pending = runtimeOverlayEffectActions[i];
                if (pending.triggered || pending.lineIndex != lineIndex)
                {
                    continue;
                }

                if (currentLineElapsedTime < pending.triggerLineTime)
                {
                    continue;
                }

                PlayLineEffectAndSfx(pending.action);
                pending.triggered = true;
                runtimeOverlayEffectActions[i] = pending;
            }
        }

        /// <summary>
        /// Same pattern as the effect queue, applying the clear when the line clock reaches its
        /// trigger time.
        /// </summary>
        private void TickOverlayClears()
        {
            if (runtimeOverlayClearActions.Count == 0)
            {
                return;
            }

            for (var i = 0; i < runtimeOverlayClearActions.Count; i++)
            {
                var pending = runtimeOverlayClearActions[i];
                if (pending.triggered || pending.lineIndex != lineIndex)
                {
                    continue;
                }

                if (currentLineElapsedTime < pending.triggerLineTime)
                {
                    continue;
                }

                ApplyOverlayClear(pending.actorId);
                pending.triggered = true;
                runtimeOverlayClearActions[i] = pending;
            }
        }

        /// <summary>
        /// An empty id removes every overlay actor, including running effects, and every collision
        /// rule. A named id removes that actor and any rule that mentions it.
        /// </summary>
        private void ApplyOverlayClear(string actorId)
        {
            if (string.IsNullOrEmpty(actorId))
            {
                runtimeOverlaySprites.Clear();
                runtimeOverlayCollisionRules.Clear();
                return;
            }

            RemoveRuntimeOverlayActor(actorId);
            RemoveCollisionRulesForActor(actorId);
        }

        /// <summary>
        /// A configured effectSfx is played in preference to the plain cue. When the named actor
        /// exists, the effect appears at its current animated spot and area, and takes its size and
        /// alpha when the action leaves them unset. Defaults are 0.12 size and a 0.35 s life, with
        /// 0.05 s as the minimum.
        /// </summary>
        private void PlayLineEffectAndSfx(EventSequenceData.LineAction action)
        {
            if (action.effectSfx.IsConfigured)
            {
                SfxDirector.Play(action.effectSfx);
            }
            else if (action.effectSfxCue != SfxCueId.None)
            {
                SfxDirector.Play(action.effectSfxCue);
            }

            if (action.sprite == null)
            {
                return;
            }

            var area = action.targetArea;
            var position = action.normalizedPosition;
            var size = action.normalizedSize;
            var alpha = action.tint.a > 0.001f ? action.tint.a : 1f;
            if (!string.IsNullOrEmpty(action.actorId) && TryGetActorVisual(action.actorId, out var sourceArea, out var sourcePosition, out var sourceSize, out var sourceAlpha))
            {
                area = sourceArea;
                position = sourcePosition;
                if (size.x <= 0f && size.y <= 0f)
                {
                    size = sourceSize;
                }

                if (action.tint.a <= 0.001f)
                {
                    alpha = sourceAlpha;
                }
            }

            if (size.x <= 0f && size.y <= 0f)
            {
                size = new Vector2(0.12f, 0.12f);
            }

            var color = action.tint.a > 0.001f ? action.tint : Color.white;
            color.a = Mathf.Clamp01(alpha);
            runtimeOverlaySprites.Add(new RuntimeOverlaySprite
            {
                actorId = "line_effect_" + runtimeOverlaySprites.Count,
                sprite = action.sprite,
                normalizedPosition = position,
                normalizedSize = size,
                motionType = action.motionType,
                motionSpeed = Mathf.Max(0.01f, action.motionSpeed),
                motionAmplitude = action.motionAmplitude,
                startTime = Time.unscaledTime,
                endTime = Time.unscaledTime + Mathf.Max(0.05f, action.durationSeconds > 0.001f ? action.durationSeconds : 0.35f),
                tint = color,
                targetArea = area,
                fitToTargetArea = false
            });
        }

        /// <summary>
        /// Walks backward so RemoveAt keeps the indices valid, which also makes earlier list
        /// entries draw over later ones. Expired actors are removed only when their own area is
        /// drawn. A fitToTargetArea actor fills the whole area; others default to 16% of the area
        /// on each axis. Actors without a sprite draw a solid yellow box.
        /// </summary>
        private void DrawRuntimeOverlaySprites(Rect playArea, EventSequenceData.LineVisualArea targetArea)
        {
            if (runtimeOverlaySprites.Count == 0)
            {
                return;
            }

            var now = Time.unscaledTime;
            for (var i = runtimeOverlaySprites.Count - 1; i >= 0; i--)
            {
                var runtime = runtimeOverlaySprites[i];
                if (runtime.targetArea != targetArea)
                {
                    continue;
                }

                if (runtime.endTime > 0f && now > runtime.endTime)
                {
                    runtimeOverlaySprites.RemoveAt(i);
                    continue;
                }

                BuildRuntimeActorVisual(runtime, now, out var position, out var size, out var alpha);

                if (runtime.fitToTargetArea)
                {
                    var prev = GUI.color;
                    var color = runtime.tint;
                    color.a = Mathf.Clamp01(alpha);
                    GUI.color = color;
                    if (runtime.sprite != null)
                    {
                        DrawSpriteContain(runtime.sprite, playArea);
                    }
                    else
                    {
                        DrawSolid(playArea, new Color(1f, 0.85f, 0.2f, 0.85f));
                    }
                    GUI.color = prev;
                    continue;
                }

                position.x = Mathf.Clamp01(position.x);
                position.y = Mathf.Clamp01(position.y);
                var baseWidth = playArea.width * 0.16f;
                var baseHeight = playArea.height * 0.16f;
                var width = size.x > 0f ? playArea.width * size.x : baseWidth;
                var height = size.y > 0f ? playArea.height * size.y : baseHeight;
                var target = new Rect(
                    playArea.x + playArea.width * position.x - width * 0.5f,
                    playArea.y + playArea.height * position.y - height * 0.5f,
                    width,
                    height);
                var previousGuiColor = GUI.color;
                var drawColor = runtime.tint;
                drawColor.a = Mathf.Clamp01(alpha);
                GUI.color = drawColor;
                if (runtime.sprite != null)
                {
                    DrawSpriteContain(runtime.sprite, target);
                }
                else
                {
                    DrawSolid(target, new Color(1f, 0.85f, 0.2f, 0.85f));
                }
                GUI.color = previousGuiColor;
            }
        }

        /// <summary>
        /// Layers the visual: the stored base, then timeline clips on the sequence clock, then this
        /// line's keyframes, then the motion offset on unscaled time. Float traces sine and cosine,
        /// Rotate traces cosine and sine, and Pulse scales the size between 0.9 and 1.1.
        /// </summary>
        private void BuildRuntimeActorVisual(RuntimeOverlaySprite runtime, float now, out Vector2 position, out Vector2 size, out float alpha)
        {
            position = runtime.normalizedPosition;
            size = runtime.normalizedSize;
            alpha = runtime.tint.a;

            ApplyOverlayTimeline(runtime.actorId, ref position, ref size, ref alpha);
            ApplyLineKeyframes(runtime.actorId, ref position, ref size, ref alpha);

            var amplitude = runtime.motionAmplitude;
            var speed = runtime.motionSpeed;
            var local = now - runtime.startTime;
            switch (runtime.motionType)
            {
                case EventSequenceData.OverlayMotionType.Float:
                    position += new Vector2(
                        amplitude.x * Mathf.Sin(local * speed),
                        amplitude.y * Mathf.Cos(local * speed));
                    break;
                case EventSequenceData.OverlayMotionType.Pulse:
                    var pulse = 1f + 0.1f * Mathf.Sin(local * speed);
                    size *= pulse;
                    break;
                case EventSequenceData.OverlayMotionType.Rotate:
                    position += new Vector2(
                        amplitude.x * Mathf.Cos(local * speed),
                        amplitude.y * Mathf.Sin(local * speed));
                    break;
            }
        }

        /// <summary>
        /// Reports the first actor with this id, with its fully animated position, so collisions
        /// and effects see the same spot that is drawn.
        /// </summary>
        private bool TryGetActorVisual(string actorId, out EventSequenceData.LineVisualArea area, out Vector2 position, out Vector2 size, out float alpha)
        {
            area = EventSequenceData.LineVisualArea.PlayArea;
            position = Vector2.zero;
            size = Vector2.zero;
            alpha = 0f;
            if (string.IsNullOrEmpty(actorId))
            {
                return false;
            }

            var now = Time.unscaledTime;
            for (var i = 0; i < runtimeOverlaySprites.Count; i++)
            {
                var runtime = runtimeOverlaySprites[i];
                if (!string.Equals(runtime.actorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                area = runtime.targetArea;
                BuildRuntimeActorVisual(runtime, now, out position, out size, out alpha);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Distance is measured in normalized area coordinates and only between actors in the same
        /// area. For example, radii 0.05 and 0.03 give 0.08; actors at (0.5, 0.5) and (0.55, 0.55)
        /// are about 0.071 apart, so the rule fires. Rules without triggerOnce fire on every frame
        /// the actors overlap.
        /// </summary>
        private void TickOverlayCollisions()
        {
            if (runtimeOverlayCollisionRules.Count == 0)
            {
                return;
            }

            for (var i = 0; i < runtimeOverlayCollisionRules.Count; i++)
            {
                var rule = runtimeOverlayCollisionRules[i];
                if (rule.triggered && rule.triggerOnce)
                {
                    continue;
                }

                if (!TryGetActorVisual(rule.actorIdA, out var areaA, out var posA, out _, out _) ||
                    !TryGetActorVisual(rule.actorIdB, out var areaB, out var posB, out _, out _) ||
                    areaA != areaB)
                {
                    continue;
                }

                var threshold = rule.radiusA + rule.radiusB;
                // Two zero radii fall back to a 0.04 threshold.
                if (threshold <= 0f)
                {
                    threshold = 0.04f;
                }

                var delta = posA - posB;
                if (delta.sqrMagnitude > threshold * threshold)
                {
                    continue;
                }

                if (rule.sfxCue != SfxCueId.None)
                {
                    SfxDirector.Play(rule.sfxCue);
                }

                if (rule.effectSprite != null)
                {
                    // The effect spawns at the midpoint between the two actors.
                    SpawnCollisionEffect(areaA, (posA + posB) * 0.5f, rule.effectSprite, rule.effectDurationSeconds);
                }

                if (rule.removeActorA)
                {
                    RemoveRuntimeOverlayActor(rule.actorIdA);
                }

                if (rule.removeActorB)
                {
                    RemoveRuntimeOverlayActor(rule.actorIdB);
                }

                rule.triggered = true;
                runtimeOverlayCollisionRules[i] = rule;
            }
        }

        /// <summary>
        /// Fixed 0.12 size with no motion; the life defaults to 0.35 s and is at least 0.05 s.
        /// </summary>
        private void SpawnCollisionEffect(EventSequenceData.LineVisualArea area, Vector2 position, Sprite sprite, float durationSeconds)
        {
            var now = Time.unscaledTime;
            runtimeOverlaySprites.Add(new RuntimeOverlaySprite
            {
                actorId = "collision_effect_" + runtimeOverlaySprites.Count,
                sprite = sprite,
                normalizedPosition = position,
                normalizedSize = new Vector2(0.12f, 0.12f),
                motionType = EventSequenceData.OverlayMotionType.None,
                motionSpeed = 1f,
                motionAmplitude = Vector2.zero,
                startTime = now,
                endTime = now + Mathf.Max(0.05f, durationSeconds > 0.001f ? durationSeconds : 0.35f),
                tint = Color.white,
                targetArea = area,
                fitToTargetArea = false
            });
        }

        /// <summary>
        /// Removes every entry with the id, walking backward so removals do not skip entries.
        /// </summary>
        private void RemoveRuntimeOverlayActor(string actorId)
        {
            for (var i = runtimeOverlaySprites.Count - 1; i >= 0; i--)
            {
                if (string.Equals(runtimeOverlaySprites[i].actorId, actorId, StringComparison.Ordinal))
                {
                    runtimeOverlaySprites.RemoveAt(i);
                }
            }
        }

        private void RemoveCollisionRulesForActor(string actorId)
        {
            for (var i = runtimeOverlayCollisionRules.Count - 1; i >= 0; i--)
            {
                var rule = runtimeOverlayCollisionRules[i];
                if (string.Equals(rule.actorIdA, actorId, StringComparison.Ordinal) ||
                    string.Equals(rule.actorIdB, actorId, StringComparison.Ordinal))
                {
                    runtimeOverlayCollisionRules.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Applies each of this actor's segments that has started on the current line, in list
        /// order, so the most recently started one decides the result. Finished segments hold their
        /// end values because t is clamped to 1.
        /// </summary>
        private void ApplyLineKeyframes(string actorId, ref Vector2 normalizedPosition, ref Vector2 normalizedSize, ref float alpha)
        {
            if (lineKeyframeSegments.Count == 0 || string.IsNullOrEmpty(actorId))
            {
                return;
            }

            for (var i = 0; i < lineKeyframeSegments.Count; i++)
            {
                var segment = lineKeyframeSegments[i];
                if (segment.lineIndex != lineIndex)
                {
                    continue;
                }
                if (!string.Equals(segment.actorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (currentLineElapsedTime < segment.startLineTime)
                {
                    continue;
                }

                var span = Mathf.Max(0.001f, segment.endLineTime - segment.startLineTime);
                var t = Mathf.Clamp01((currentLineElapsedTime - segment.startLineTime) / span);
                var eased = EvaluateTimelineEasing(segment.easing, t);
                normalizedPosition = Vector2.LerpUnclamped(segment.fromPosition, segment.toPosition, eased);
                normalizedSize = Vector2.LerpUnclamped(segment.fromSize, segment.toSize, eased);
                alpha = Mathf.LerpUnclamped(segment.fromAlpha, segment.toAlpha, eased);
            }
        }

        /// <summary>
        /// Writes the end values of snap-flagged segments into the actor's base state, so the next
        /// line starts from where they finish. Segments without the flag leave the base at the
        /// first spawn's values.
        /// </summary>
        private void CommitCurrentLineKeyframesToEnd()
        {
            for (var i = 0; i < lineKeyframeSegments.Count; i++)
            {
                var segment = lineKeyframeSegments[i];
                if (segment.lineIndex != lineIndex || !segment.snapToEndOnLineExit)
                {
                    continue;
                }

                for (var j = 0; j < runtimeOverlaySprites.Count; j++)
                {
                    var runtime = runtimeOverlaySprites[j];
                    if (!string.Equals(runtime.actorId, segment.actorId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    runtime.normalizedPosition = segment.toPosition;
                    runtime.normalizedSize = segment.toSize;
                    var color = runtime.tint;
                    color.a = segment.toAlpha;
                    runtime.tint = color;
                    runtimeOverlaySprites[j] = runtime;
                }
            }
        }

        /// <summary>
        /// Runs on the sequence clock, so clips can span several lines. Each enabled clip for this
        /// actor that has started overrides only the channels it animates, and later clips win.
        /// </summary>
        private void ApplyOverlayTimeline(string actorId, ref Vector2 normalizedPosition, ref Vector2 normalizedSize, ref float alpha)
        {
            if (overlayTimelineClips == null || overlayTimelineClips.Length == 0 || string.IsNullOrWhiteSpace(actorId))
            {
                return;
            }

            for (var i = 0; i < overlayTimelineClips.Length; i++)
            {
                var clip = overlayTimelineClips[i];
                if (!clip.enabled || !string.Equals(clip.actorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }
                if (!TryEvaluateTimelineClip(clip, sequenceElapsedTime, out var evaluated))
                {
                    continue;
                }

                if (clip.animatePosition)
                {
                    normalizedPosition = EventOverlayTimelineUtility.EvaluatePositionOnPath(clip, evaluated);
                }
                if (clip.animateSize)
                {
                    normalizedSize = Vector2.LerpUnclamped(clip.fromNormalizedSize, clip.toNormalizedSize, evaluated);
                }
                if (clip.animateAlpha)
                {
                    alpha = Mathf.LerpUnclamped(clip.fromAlpha, clip.toAlpha, evaluated);
                }
            }
        }

        private bool TryEvaluateTimelineClip(EventSequenceData.OverlayTimelineClip clip, float sequenceTime, out float eased)
        {
            eased = 0f;
            if (lineStartTimes == null || lineStartTimes.Length <= 1 || lines == null || lines.Length == 0)
            {
                return false;
            }

            var lastLine = lines.Length - 1;
            var start = Mathf.Clamp(clip.startLineIndex, 0, lastLine);
            var end = Mathf.Clamp(Mathf.Max(start, clip.endLineIndex), start, lastLine);
            var startTime = lineStartTimes[start] + Mathf.Max(0f, clip.startOffsetSeconds);
            if (sequenceTime < startTime)
            {
                return false;
            }

            var endTime = lineStartTimes[end + 1] + Mathf.Max(0f, clip.endOffsetSeconds);
            var span = Mathf.Max(0.001f, endTime - startTime);
            var linear = Mathf.Clamp01((sequenceTime - startTime) / span);
            eased = EvaluateTimelineEasing(clip.easing, linear);
            return true;
        }

        /// <summary>
        /// At t = 0.25: EaseIn gives 0.0625, EaseOut 0.4375, EaseInOut 0.125 and SmoothStep
        /// 0.15625. At 0.75, EaseInOut gives 0.875. Other values are linear.
        /// </summary>
        private static float EvaluateTimelineEasing(EventSequenceData.OverlayTimelineEasing easing, float t)
        {
            t = Mathf.Clamp01(t);
            switch (easing)
            {
                case EventSequenceData.OverlayTimelineEasing.EaseIn:
                    return t * t;
                case EventSequenceData.OverlayTimelineEasing.EaseOut:
                    return 1f - (1f - t) * (1f - t);
                case EventSequenceData.OverlayTimelineEasing.EaseInOut:
                    return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) * 0.5f;
                case EventSequenceData.OverlayTimelineEasing.SmoothStep:
                    return t * t * (3f - 2f * t);
                default:
                    return t;
            }
        }

        /// <summary>
        /// Destroys only the sequence this component created in Start.
        /// </summary>
        private void OnDestroy()
        {
            if (sceneLocalRuntimeSequence != null)
            {
                Destroy(sceneLocalRuntimeSequence);
                sceneLocalRuntimeSequence = null;
            }
        }

        /// <summary>
        /// ready is cleared first so Update and OnGUI stop while the scene loads. It tries the name
        /// route, then the id route, then the fallback.
        /// </summary>
        private void LoadNextScene()
        {
            ready = false;

            if (runFlowController != null && !string.IsNullOrWhiteSpace(nextSceneNameAfterEvent) && runFlowController.TryLoadSceneByName(nextSceneNameAfterEvent))
            {
                return;
            }

            if (runFlowController != null && runFlowController.TryLoadSceneById(nextSceneAfterEvent))
            {
                return;
            }

            LoadFallback();
        }

        /// <summary>
        /// Clears any pending event state so the next event scene does not replay it, and logs a
        /// warning if even the fallback cannot load.
        /// </summary>
        private void LoadFallback()
        {
            ready = false;
            EventRuntimeState.Clear();

            if (runFlowController != null && runFlowController.TryLoadSceneById(fallbackScene))
            {
                return;
            }

            Debug.LogWarning("EventSceneController: Could not route to fallback scene.");
        }

        /// <summary>
        /// Decorative play-area actor configured in the inspector and drawn by
        /// DrawGameOverlayActors with a sinusoidal bob.
        /// </summary>
        [Serializable]
        private struct OverlayActor
        {
            public string name;
            public Sprite sprite;
            public Vector2 normalizedPosition;
            public Vector2 motionAmplitude;
            public float motionSpeed;
            public float phaseOffset;
        }

        /// <summary>
        /// Clip candidates for portrait animation; one is picked by weight in
        /// SelectPortraitAnimationClip.
        /// </summary>
        [Serializable]
        private sealed class EventPortraitAnimationClip
        {
            [Tooltip("The still portrait this animation replaces. SetLeft/RightPortrait.sprite is matched against this.")]
            public Sprite fallbackSprite;

            [Min(0.1f)]
            public float framesPerSecond = 12f;

            [Tooltip("Loop frames assigned in authoring. Runtime never scans folders or loads these by path.")]
            public Sprite[] frames = Array.Empty<Sprite>();

            [Min(0f)]
            public float randomWeight = 1f;

            [Tooltip("Optional one-shot frame-in frames played before the loop.")]
            public Sprite[] frameInFrames = Array.Empty<Sprite>();

            [Tooltip("Frame rate for frame-in playback. Uses loop FPS when unset or invalid.")]
            [Min(0f)]
            public float frameInFramesPerSecond;
        }

        /// <summary>
        /// Image centers are normalized to 0..1; a duration of 0 means the image rests at current
        /// with no tween.
        /// </summary>
        private struct RuntimeBackgroundScroll
        {
            public Vector2 current;
            public Vector2 from;
            public Vector2 target;
            public float duration;
            public EventSequenceData.OverlayTimelineEasing easing;
        }

        /// <summary>
        /// Times are seconds on the line clock of the line stored in lineIndex.
        /// </summary>
        private struct RuntimeLineKeyframeSegment
        {
            public string actorId;
            public int lineIndex;
            public int targetActionIndex;
            public float startLineTime;
            public float endLineTime;
            public Vector2 fromPosition;
            public Vector2 toPosition;
            public Vector2 fromSize;
            public Vector2 toSize;
            public float fromAlpha;
            public float toAlpha;
            public EventSequenceData.OverlayTimelineEasing easing;
            public bool snapToEndOnLineExit;
        }

        /// <summary>
        /// Pending clear that fires once when the line clock reaches triggerLineTime on the same
        /// line.
        /// </summary>
        private struct RuntimeOverlayClearAction
        {
            public string actorId;
            public int lineIndex;
            public float triggerLineTime;
            public bool triggered;
        }

        /// <summary>
        /// Pair rule tested in TickOverlayCollisions; triggered is only checked together with
        /// triggerOnce.
        /// </summary>
        private struct RuntimeOverlayCollisionRule
        {
            public string actorIdA;
            public string actorIdB;
            public float radiusA;
            public float radiusB;
            public bool removeActorA;
            public bool removeActorB;
            public bool triggerOnce;
            public bool triggered;
            public SfxCueId sfxCue;
            public Sprite effectSprite;
            public float effectDurationSeconds;
        }

        /// <summary>
        /// Holds a copy of the line action so the effect can be played later.
        /// </summary>
        private struct RuntimeOverlayEffectAction
        {
            public EventSequenceData.LineAction action;
            public int lineIndex;
            public float triggerLineTime;
            public bool triggered;
        }

        /// <summary>
        /// endTime of zero or below keeps the actor until it is cleared; startTime is the reference
        /// for the motion phase.
        /// </summary>
        private struct RuntimeOverlaySprite
        {
            public string actorId;
            public Sprite sprite;
            public Vector2 normalizedPosition;
            public Vector2 normalizedSize;
            public EventSequenceData.OverlayMotionType motionType;
            public float motionSpeed;
            public Vector2 motionAmplitude;
            public float startTime;
            public float endTime;
            public Color tint;
            public EventSequenceData.LineVisualArea targetArea;
            public bool fitToTargetArea;
        }
        /// <summary>
        /// Still sprite the animation belongs to, the frame currently shown, and the playback
        /// position within the frame-in or loop phase.
        /// </summary>
        private struct RuntimePortraitAnimation
        {
            public EventPortraitAnimationClip clip;
            public Sprite stillSprite;
            public Sprite currentSprite;
            public int frameIndex;
            public float frameTimer;
            public bool frameInActive;
        }
    }
}
