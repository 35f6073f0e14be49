/*
 * Plays a scripted event sequence as an immediate-mode GUI overlay drawn over a gameplay view.
 * Begin stores the sequence's lines, resets all per-run state and renders the first line. Update
 * then advances portrait frames, the screen flash, line time, overlay collisions and timed effects
 * and clears, and reads skip, choice and advance input. OnGUI redraws backgrounds, overlay
 * sprites, the portrait, the message panel, text overlays and choices from that state on every GUI
 * event. Overlay sprites and collision rules persist across lines, keyed by actor id, while
 * keyframe segments and timed clears and effects are rebuilt for each line and measured against a
 * per-line clock.
 */
using System;
using System.Collections.Generic;
using Game.Data;
using Game.Systems;
using UnityEngine;

namespace Game.UI
{
    /// <summary>
    /// Update and OnGUI do nothing unless a sequence is active. All timing uses unscaled time, so
    /// the overlay keeps animating and accepting input while Time.timeScale is zero.
    /// </summary>
    public sealed class CombatEventOverlayController : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField] private KeyCode nextKey = KeyCode.Z;
        [SerializeField] private KeyCode altNextKey = KeyCode.Return;
        [SerializeField] private KeyCode skipKey = KeyCode.Tab;

        [Header("SFX")]
        [SerializeField] private SfxCueId buttonSubmitCue = SfxCueId.ButtonSubmit;
        [SerializeField] private SfxCueId eventLineNextCue = SfxCueId.EventLineNext;

        [Header("Layout")]
        [SerializeField] private StageTimelineData gameOverlayStageTimelineData;
        [SerializeField] private Vector2 fallbackPlayAreaX = new Vector2(-5.588f, 1.068f);
        [SerializeField] private Vector2 fallbackPlayAreaY = new Vector2(-5.012f, 4.972f);
        [SerializeField] private Vector2 gameplayCameraWorldPosition = new Vector2(0f, 0f);
        [SerializeField, Min(0.1f)] private float gameplayCameraOrthographicSize = 5f;
        /// <summary>
        /// Fraction of the portrait panel's width and height inset on each side. For example, 0.005
        /// on a 600 by 1080 panel gives 3 px horizontally and 5.4 px vertically.
        /// </summary>
        [SerializeField, Range(0f, 0.4f)] private float portraitPadding = 0.005f;

        [Header("Portrait Animation")]
        [SerializeField] private bool enablePortraitAnimation = true;
        /// <summary>
        /// Fallback rate when a selected clip has no positive frame rate of its own.
        /// </summary>
        [SerializeField, Min(0.1f)] private float defaultPortraitLoopFps = 12f;
        /// <summary>
        /// A clip applies to a portrait only when its fallbackSprite is the same sprite object.
        /// Among the matching clips, one is picked at random, weighted by randomWeight.
        /// </summary>
        [SerializeField] private EventPortraitAnimationClip[] portraitAnimationClips = Array.Empty<EventPortraitAnimationClip>();

        /// <summary>
        /// Live overlay actors, drawn every GUI pass and kept across lines until they expire, are
        /// cleared, are removed by a collision, or Finish runs. Spawned actors have unique ids
        /// because a spawn with an existing id replaces that entry. Effect sprites get generated
        /// ids.
        /// </summary>
        private readonly List<RuntimeOverlaySprite> runtimeOverlaySprites = new(16);
        /// <summary>
        /// Scratch lists that ExecuteLineActions fills from one line's actions and then processes.
        /// lineTextActions is not processed once: it stays populated so OnGUI can keep drawing the
        /// line's text overlays.
        /// </summary>
        private readonly List<EventSequenceData.LineAction> lineSpawnActions = new(8);
        private readonly List<EventSequenceData.LineAction> lineClearActions = new(4);
        private readonly List<EventSequenceData.LineAction> lineEffectActions = new(4);
        private readonly List<EventSequenceData.LineAction> lineTextActions = new(4);
        /// <summary>
        /// Interpolation segments built when one line spawns the same actor more than once. Each
        /// segment is tagged with the line it belongs to, and RenderCurrentLine clears the list.
        /// </summary>
        private readonly List<RuntimeLineKeyframeSegment> lineKeyframeSegments = new(8);
        /// <summary>
        /// Collision rules are not cleared between lines. Only ApplyOverlayClear, a new Begin or
        /// Finish removes them.
        /// </summary>
        private readonly List<RuntimeOverlayCollisionRule> runtimeOverlayCollisionRules = new(8);
        /// <summary>
        /// Pending timed clears and effects for the current line. RenderCurrentLine empties both
        /// lists, so an entry whose trigger time is still in the future when the player advances
        /// never fires.
        /// </summary>
        private readonly List<RuntimeOverlayClearAction> runtimeOverlayClearActions = new(4);
        private readonly List<RuntimeOverlayEffectAction> runtimeOverlayEffectActions = new(4);

        private EventSequenceData activeSequence;
        private EventSequenceData.EventLine[] lines;
        /// <summary>
        /// Indexes lines. It usually steps by one, but SelectLineChoice can move it to any line.
        /// </summary>
        private int lineIndex;
        private bool active;
        /// <summary>
        /// Flipped by the Talk button and reset to true by Begin. It hides only the message panel.
        /// </summary>
        private bool showDialogueOverlay = true;
        /// <summary>
        /// Held until Finish copies it, nulls it and invokes it, so each Begin's callback runs at
        /// most once.
        /// </summary>
        private Action finishedCallback;
        /// <summary>
        /// Start as the sequence's portraits. SetLeftPortrait and SetRightPortrait actions replace
        /// them, and the change persists into later lines.
        /// </summary>
        private Sprite runtimeLeftPortrait;
        private Sprite runtimeRightPortrait;
        private Sprite runtimePlayAreaBackground;
        private Sprite runtimePortraitAreaBackground;
        private Sprite runtimeFullScreenBackground;
        /// <summary>
        /// One scroll state per visual area, holding a normalized centre for DrawSpriteCover. Each
        /// is a struct, so every change must be written back to the field.
        /// </summary>
        private RuntimeBackgroundScroll playAreaBackgroundScroll;
        private RuntimeBackgroundScroll portraitAreaBackgroundScroll;
        private RuntimeBackgroundScroll fullScreenBackgroundScroll;
        /// <summary>
        /// Animation state for each side. ResolveAnimatedPortraitSprite uses it only while it was
        /// started for the portrait currently set on that side.
        /// </summary>
        private RuntimePortraitAnimation leftPortraitAnimation;
        private RuntimePortraitAnimation rightPortraitAnimation;
        private EventSequenceData.SpeakerSide currentSpeakerSide;
        /// <summary>
        /// Decays by 1.8 per unscaled second in Update. For example, the default flash alpha of
        /// 0.65 fades out in about 0.36 s.
        /// </summary>
        private float screenFlashAlpha;
        private Color screenFlashColor = Color.white;
        /// <summary>
        /// Filled in by DrawControlButtons on each GUI pass, so HandleClickAdvance can ignore
        /// clicks that land on those buttons.
        /// </summary>
        private Rect talkToggleRect;
        private Rect skipRect;
        private GUIStyle titleStyle;
        private GUIStyle speakerStyle;
        private GUIStyle bodyStyle;
        private GUIStyle messageBodyStyle;
        private GUIStyle hintStyle;
        private GUIStyle choiceButtonStyle;
        private Texture2D whiteTex;
        private EventSequenceData.LineChoice[] currentLineChoices = Array.Empty<EventSequenceData.LineChoice>();
        private bool lineChoiceActive;
        private int lineChoiceSelectedIndex;
        /// <summary>
        /// Used to space keyframe segments by default and as a telop's lifetime when it has no
        /// duration of its own.
        /// </summary>
        private float currentLineDurationSeconds = 1f;
        /// <summary>
        /// Seconds of unscaled time since the current line was rendered. All per-line triggers,
        /// segments, scrolls and text timings are measured against it.
        /// </summary>
        private float currentLineElapsedTime;
        /// <summary>
        /// Incremented for every effect sprite to build unique actor ids. It resets on Begin, so
        /// ids repeat only across runs.
        /// </summary>
        private int effectSpawnCounter;

        public bool IsActive => active;

        /// <summary>
        /// Timers and overlay ticks run before input is read, so triggers for this frame still fire
        /// on the frame the player skips or advances. Skip is checked before choices, so it also
        /// works while a choice is shown. While choices are active, confirm input selects a choice
        /// instead of advancing.
        /// </summary>
        private void Update()
        {
            if (!active)
            {
                return;
            }

            TickPortraitAnimations(Time.unscaledDeltaTime);

            if (screenFlashAlpha > 0f)
            {
                screenFlashAlpha = Mathf.Max(0f, screenFlashAlpha - (Time.unscaledDeltaTime * 1.8f));
            }

            // Incremented before the Tick calls, so their trigger comparisons use this frame's
            // elapsed time.
            currentLineElapsedTime += Time.unscaledDeltaTime;
            TickOverlayCollisions();
            TickOverlayEffects();
            TickOverlayClears();

            if (Input.GetKeyDown(skipKey) || GameSettingsState.IsUiSkipPressed())
            {
                SfxDirector.Play(buttonSubmitCue);
                Finish();
                return;
            }

            if (lineChoiceActive)
            {
                TickLineChoiceInput();
                return;
            }

            if (IsNextPressed())
            {
                AdvanceLineOrFinish();
            }
        }

        /// <summary>
        /// A null sequence invokes onFinished immediately and never activates the overlay.
        /// Otherwise all run state is reset. Calling Begin while already active overwrites the
        /// pending callback without invoking it. Both portraits start as still images, because
        /// animation is only requested by portrait actions. A sequence with no lines finishes
        /// immediately, which still invokes the callback.
        /// </summary>
        public void Begin(EventSequenceData sequence, Action onFinished)
        {
            if (sequence == null)
            {
                onFinished?.Invoke();
                return;
            }

            activeSequence = sequence;
            // Null lines are treated as an empty array, which leads to the immediate Finish below.
            lines = sequence.Lines ?? Array.Empty<EventSequenceData.EventLine>();
            lineIndex = 0;
            active = true;
            finishedCallback = onFinished;
            runtimeLeftPortrait = sequence.LeftPortrait;
            runtimeRightPortrait = sequence.RightPortrait;
            runtimeOverlaySprites.Clear();
            runtimeOverlayCollisionRules.Clear();
            runtimeOverlayClearActions.Clear();
            runtimeOverlayEffectActions.Clear();
            lineKeyframeSegments.Clear();
            lineTextActions.Clear();
            lineChoiceActive = false;
            currentLineChoices = Array.Empty<EventSequenceData.LineChoice>();
            effectSpawnCounter = 0;
            runtimePlayAreaBackground = null;
            runtimePortraitAreaBackground = null;
            runtimeFullScreenBackground = null;
            // Sets all three areas back to a centred, non-moving scroll before any line can start
            // a new one.
            ResetBackgroundScrollStates();
            showDialogueOverlay = true;
            screenFlashAlpha = 0f;
            currentSpeakerSide = EventSequenceData.SpeakerSide.Center;
            // With playAnimation false no clip is chosen, so each side shows its still portrait.
            StartPortraitAnimation(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait, playAnimation: false);
            StartPortraitAnimation(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait, playAnimation: false);

            if (lines.Length == 0)
            {
                Finish();
                return;
            }

            RenderCurrentLine();
        }

        /// <summary>
        /// Lets outside code end the sequence. The active check keeps the finished callback from
        /// firing a second time after the sequence has already ended.
        /// </summary>
        public void ForceFinish()
        {
            if (!active)
            {
                return;
            }

            Finish();
        }

        /// <summary>
        /// Snapping must happen before lineIndex changes, because CommitCurrentLineKeyframesToEnd
        /// only touches segments tagged with the current line. The next-line cue plays even when
        /// this advance ends the sequence.
        /// </summary>
        private void AdvanceLineOrFinish()
        {
            SfxDirector.Play(eventLineNextCue);
            CommitCurrentLineKeyframesToEnd();
            lineChoiceActive = false;
            lineIndex++;
            if (lines == null || lineIndex >= lines.Length)
            {
                Finish();
                return;
            }

            RenderCurrentLine();
        }

        /// <summary>
        /// Clears runtime lists and flags but leaves portraits, backgrounds and scroll states for
        /// Begin to reset. The callback is copied and the field nulled before invoking it, so a
        /// callback that calls Begin keeps the new callback it sets.
        /// </summary>
        private void Finish()
        {
            active = false;
            activeSequence = null;
            lines = null;
            runtimeOverlaySprites.Clear();
            runtimeOverlayCollisionRules.Clear();
            runtimeOverlayClearActions.Clear();
            runtimeOverlayEffectActions.Clear();
            lineKeyframeSegments.Clear();
            lineTextActions.Clear();
            lineChoiceActive = false;
            var callback = finishedCallback;
            finishedCallback = null;
            callback?.Invoke();
        }

        /// <summary>
        /// An out-of-range index is a no-op. Background scrolls are committed before the elapsed
        /// time resets, because committing reads currentLineElapsedTime to freeze each area at the
        /// point its scroll had reached. Collision rules and overlay sprites are carried over from
        /// the previous line.
        /// </summary>
        private void RenderCurrentLine()
        {
            if (lines == null || lineIndex < 0 || lineIndex >= lines.Length)
            {
                return;
            }

            var line = lines[lineIndex];
            lineKeyframeSegments.Clear();
            runtimeOverlayClearActions.Clear();
            runtimeOverlayEffectActions.Clear();
            lineTextActions.Clear();
            lineChoiceActive = false;
            currentLineChoices = Array.Empty<EventSequenceData.LineChoice>();
            lineChoiceSelectedIndex = 0;
            CommitBackgroundScrollStates();
            currentLineElapsedTime = 0f;
            currentLineDurationSeconds = ResolveLineDuration(line);
            currentSpeakerSide = line.side;
            ExecuteLineActions(line);
        }

        /// <summary>
        /// A line's own duration wins when above 0.01 s. Otherwise the sequence default is used,
        /// floored at 0.01, or 1 s with no sequence. For example, a line duration of 0 with a
        /// default of 2.5 gives 2.5.
        /// </summary>
        private float ResolveLineDuration(EventSequenceData.EventLine line)
        {
            if (line.durationSeconds > 0.01f)
            {
                return line.durationSeconds;
            }

            return activeSequence != null ? Mathf.Max(0.01f, activeSequence.DefaultLineDurationSeconds) : 1f;
        }

        /// <summary>
        /// Shared by line advancing and choice confirming.
        /// </summary>
        private bool IsNextPressed()
        {
            return GameSettingsState.IsUiSubmitPressed() || Input.GetKeyDown(nextKey) || Input.GetKeyDown(altNextKey);
        }

        /// <summary>
        /// Runs at the end of OnGUI, so any left mouse-down in the overlay advances the line.
        /// Clicks are ignored while choices are shown, letting the choice buttons take them, and on
        /// the Talk and Skip rects recorded this pass. Use marks the event as consumed.
        /// </summary>
        private void HandleClickAdvance()
        {
            var ev = Event.current;
            if (ev == null || ev.type != EventType.MouseDown || ev.button != 0)
            {
                return;
            }

            if (lineChoiceActive)
            {
                return;
            }

            var p = ev.mousePosition;
            if (talkToggleRect.Contains(p) || skipRect.Contains(p))
            {
                return;
            }

            AdvanceLineOrFinish();
            ev.Use();
        }

        /// <summary>
        /// Draw order is back to front: a full-screen dim, then full-screen background and sprites,
        /// the play and portrait areas with their sprites, the portrait, the buttons and the
        /// message. The flash comes next, covering all of these, and text overlays and choices are
        /// drawn above it. Every rect is recomputed on each call from the current screen size.
        /// </summary>
        private void OnGUI()
        {
            if (!active)
            {
                return;
            }

            EnsureGuiResources();
            var full = new Rect(0f, 0f, Screen.width, Screen.height);
            DrawSolid(full, new Color(0.02f, 0.025f, 0.035f, 0.62f));
            DrawAreaBackground(full, runtimeFullScreenBackground, EventSequenceData.LineVisualArea.FullScreen);
            DrawRuntimeOverlaySprites(full, EventSequenceData.LineVisualArea.FullScreen);

            var playRect = ComputePlayAreaRect();
            // Takes everything right of the play area, but never narrower than 140 px. For
            // example, on a 1920 px screen with a play area ending at 1200, it is 720 px wide.
            var portraitRect = new Rect(playRect.xMax, 0f, Mathf.Max(140f, Screen.width - playRect.xMax), Screen.height);

            DrawAreaBackground(playRect, runtimePlayAreaBackground, EventSequenceData.LineVisualArea.PlayArea);
            DrawSolid(portraitRect, new Color(0.07f, 0.09f, 0.12f, 0.88f));
            DrawAreaBackground(portraitRect, runtimePortraitAreaBackground, EventSequenceData.LineVisualArea.PortraitArea);
            DrawRuntimeOverlaySprites(playRect, EventSequenceData.LineVisualArea.PlayArea);
            DrawRuntimeOverlaySprites(portraitRect, EventSequenceData.LineVisualArea.PortraitArea);
            DrawFramedPortrait(portraitRect, CurrentPortraitSprite(), portraitPadding);
            DrawControlButtons();

            if (showDialogueOverlay)
            {
                DrawMessage(portraitRect);
            }

            if (screenFlashAlpha > 0f)
            {
                var flashColor = screenFlashColor;
                flashColor.a = screenFlashAlpha;
                DrawSolid(full, flashColor);
            }

            DrawLineTextOverlays(full);
            if (lineChoiceActive)
            {
                DrawLineChoices();
            }

            HandleClickAdvance();
        }

        private Rect ComputePlayAreaRect()
        {
            return PlayAreaLayoutUtility.ComputePlayAreaScreenRect(
                gameOverlayStageTimelineData,
                fallbackPlayAreaX,
                fallbackPlayAreaY,
                gameplayCameraWorldPosition,
                gameplayCameraOrthographicSize,
                Screen.width,
                Screen.height,
                80f,
                140f);
        }

        /// <summary>
        /// A null sprite draws nothing. Otherwise the sprite covers the area, centred on that
        /// area's current scroll position.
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
        /// Both buttons share the left margin, with the Talk button 96 px above the bottom. For
        /// example, on a 1080 px screen Talk spans y 984 to 1018 and Skip spans 1026 to 1060. The
        /// rects are stored so click-advance can exclude them.
        /// </summary>
        private void DrawControlButtons()
        {
            var margin = 20f;
            var leftX = margin;
            var bottomY = Screen.height - 68f - 8f - 20f;
            talkToggleRect = new Rect(leftX, bottomY, 112f, 34f);
            skipRect = new Rect(leftX, bottomY + 34f + 8f, 112f, 34f);

            // Toggling hides only the message panel. Text overlays and choices are still drawn.
            if (GUI.Button(talkToggleRect, showDialogueOverlay ? "Talk ON" : "Talk OFF"))
            {
                SfxDirector.Play(buttonSubmitCue);
                showDialogueOverlay = !showDialogueOverlay;
            }

            // Ends the run directly through Finish, like the skip key.
            if (GUI.Button(skipRect, "Skip Event"))
            {
                SfxDirector.Play(buttonSubmitCue);
                Finish();
            }
        }

        /// <summary>
        /// Padding is clamped to 0–1 and applied as a fraction of the frame on each side. The inner
        /// rect never shrinks below 1 by 1 px. A null sprite draws nothing inside
        /// DrawSpriteContain.
        /// </summary>
        private void DrawFramedPortrait(Rect frameRect, Sprite sprite, float padding)
        {
            var clampedPadding = Mathf.Clamp01(padding);
            var paddingX = frameRect.width * clampedPadding;
            var paddingY = frameRect.height * clampedPadding;
            var innerRect = new Rect(
                frameRect.x + paddingX,
                frameRect.y + paddingY,
                Mathf.Max(1f, frameRect.width - (paddingX * 2f)),
                Mathf.Max(1f, frameRect.height - (paddingY * 2f)));
            DrawSpriteContain(sprite, innerRect);
        }

        /// <summary>
        /// The panel runs from 72% to 94% of screen height. Its side margin is the larger of 18 px
        /// or 6% of the portrait panel's width. For example, a 720 px panel gets a 43.2 px margin
        /// and is 633.6 px wide. On a 1080 px screen, the 237.6 px panel leaves 133.6 px for the
        /// body text.
        /// </summary>
        private void DrawMessage(Rect rightPanel)
        {
            var sideMargin = Mathf.Max(18f, rightPanel.width * 0.06f);
            var panelHeight = Screen.height * 0.22f;
            var panel = new Rect(rightPanel.x + sideMargin, Screen.height * 0.72f, Mathf.Max(120f, rightPanel.width - (sideMargin * 2f)), panelHeight);
            DrawSolid(panel, new Color(0.07f, 0.08f, 0.11f, 0.94f));
            DrawSolid(new Rect(panel.x, panel.y, panel.width, 3f), new Color(0.55f, 0.75f, 1f, 0.9f));

            // Falls back to the literal title when no sequence is set.
            var title = activeSequence != null ? activeSequence.ResolvedDisplayName : "Combat Event";
            var speaker = CurrentSpeaker();
            var body = CurrentMessage();
            GUI.Label(new Rect(panel.x + 18f, panel.y + 8f, panel.width - 36f, 28f), title, titleStyle);
            GUI.Label(new Rect(panel.x + 18f, panel.y + 38f, panel.width - 36f, 30f), speaker, speakerStyle);
            GUI.Label(new Rect(panel.x + 18f, panel.y + 72f, panel.width - 36f, panel.height - 104f), body, ResolveMessageStyle());
            GUI.Label(new Rect(panel.x + 18f, panel.yMax - 28f, panel.width - 36f, 22f), "Click / Enter / Z / Space: Next    Tab: Skip", hintStyle);
        }

        /// <summary>
        /// Returns an empty string whenever lineIndex is out of range, for example after Finish
        /// nulls lines.
        /// </summary>
        private string CurrentSpeaker()
        {
            return lines != null && lineIndex >= 0 && lineIndex < lines.Length ? lines[lineIndex].ResolveSpeakerName() : string.Empty;
        }

        private string CurrentMessage()
        {
            return lines != null && lineIndex >= 0 && lineIndex < lines.Length ? lines[lineIndex].ResolveMessage() : string.Empty;
        }

        private Sprite CurrentPortraitSprite()
        {
            return ResolveCurrentPortraitSpriteForSide(currentSpeakerSide);
        }

        /// <summary>
        /// The speaker's side is used when it has a portrait. Otherwise, for example with a Center
        /// speaker or a missing portrait, it falls back to the left portrait and then the right.
        /// With both portraits null the result is null, and nothing is drawn.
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
        /// The animated frame is used only while the side's animation was started for this same
        /// still sprite and has a non-null current frame. Otherwise the still sprite is returned.
        /// </summary>
        private Sprite ResolveAnimatedPortraitSprite(EventSequenceData.SpeakerSide side, Sprite stillSprite)
        {
            var animation = side == EventSequenceData.SpeakerSide.Right ? rightPortraitAnimation : leftPortraitAnimation;
            return animation.stillSprite == stillSprite && animation.currentSprite != null
                ? animation.currentSprite
                : stillSprite;
        }

        /// <summary>
        /// Builds a fresh state that replaces the side's previous one, discarding its progress.
        /// Frame-in playback is enabled only when the chosen clip has frame-in frames. The first
        /// frame, frame-in or loop, is shown at once. If that frame is missing or null, the still
        /// sprite stays.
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
            };
            animation.frameInActive = animation.clip != null
                && animation.clip.frameInFrames != null
                && animation.clip.frameInFrames.Length > 0;

            if (animation.clip != null && TryGetPortraitAnimationFrame(animation.clip, animation.frameInActive, 0, out var firstFrame))
            {
                animation.currentSprite = firstFrame;
            }

            if (side == EventSequenceData.SpeakerSide.Right)
            {
                rightPortraitAnimation = animation;
                return;
            }

            leftPortraitAnimation = animation;
        }

        /// <summary>
        /// Sums the weights of valid clips, rolls a value in that total and subtracts weights in
        /// array order until the roll drops to zero or below. For example, with weights 1 and 3 a
        /// roll of 2.5 goes to 1.5 and then to -1.5, picking the second clip. If every valid weight
        /// is zero, the first valid clip is returned.
        /// </summary>
        private EventPortraitAnimationClip SelectPortraitAnimationClip(Sprite stillSprite)
        {
            if (!enablePortraitAnimation || stillSprite == null || portraitAnimationClips == null)
            {
                return null;
            }

            var totalWeight = 0f;
            for (var i = 0; i < portraitAnimationClips.Length; i++)
            {
                var clip = portraitAnimationClips[i];
                if (IsValidPortraitAnimationClipForSprite(clip, stillSprite))
                {
                    totalWeight += Mathf.Max(0f, clip.randomWeight);
                }
            }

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

            var roll = UnityEngine.Random.value * totalWeight;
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

            return null;
        }

        /// <summary>
        /// A clip must reference this exact still sprite and have at least one loop frame. A clip
        /// with only frame-in frames never qualifies.
        /// </summary>
        private static bool IsValidPortraitAnimationClipForSprite(EventPortraitAnimationClip clip, Sprite stillSprite)
        {
            return clip != null
                && clip.fallbackSprite == stillSprite
                && clip.frames != null
                && clip.frames.Length > 0;
        }

        private void TickPortraitAnimations(float deltaTime)
        {
            TickPortraitAnimation(ref leftPortraitAnimation, deltaTime);
            TickPortraitAnimation(ref rightPortraitAnimation, deltaTime);
        }

        /// <summary>
        /// Accumulates time and moves as many frames as whole frame durations have passed. For
        /// example, at 12 fps (0.0833 s per frame) a 0.2 s tick moves 2 frames and keeps 0.0333 s.
        /// Running past the end of frame-in switches to the loop at frame 0 and drops the leftover
        /// time. Loop playback wraps with modulo.
        /// </summary>
        private void TickPortraitAnimation(ref RuntimePortraitAnimation animation, float deltaTime)
        {
            var clip = animation.clip;
            if (clip == null)
            {
                return;
            }

            var frames = animation.frameInActive ? clip.frameInFrames : clip.frames;
            if (frames == null || frames.Length == 0)
            {
                // Frame-in was flagged but has no frames, so loop playback starts instead.
                if (animation.frameInActive)
                {
                    StartPortraitLoopPlayback(ref animation);
                }

                return;
            }

            var fps = ResolvePortraitPlaybackFps(clip, animation.frameInActive);
            var frameDuration = 1f / Mathf.Max(0.1f, fps);
            animation.frameTimer += Mathf.Max(0f, deltaTime);
            if (animation.frameTimer < frameDuration)
            {
                return;
            }

            var steps = Mathf.FloorToInt(animation.frameTimer / frameDuration);
            animation.frameTimer -= steps * frameDuration;
            var nextIndex = animation.frameIndex + steps;
            if (animation.frameInActive)
            {
                if (nextIndex >= frames.Length)
                {
                    StartPortraitLoopPlayback(ref animation);
                    return;
                }
            }
            else
            {
                nextIndex %= frames.Length;
            }

            // The index is unchanged when the steps are an exact multiple of the loop length.
            if (nextIndex == animation.frameIndex)
            {
                return;
            }

            animation.frameIndex = nextIndex;
            // A null entry in frames makes currentSprite null, and ResolveAnimatedPortraitSprite
            // then shows the still sprite.
            animation.currentSprite = frames[animation.frameIndex];
        }

        /// <summary>
        /// Resets to the first loop frame and shows it. If that frame is null, the last shown
        /// sprite is kept.
        /// </summary>
        private void StartPortraitLoopPlayback(ref RuntimePortraitAnimation animation)
        {
            animation.frameInActive = false;
            animation.frameIndex = 0;
            animation.frameTimer = 0f;
            if (animation.clip != null && TryGetPortraitAnimationFrame(animation.clip, false, 0, out var firstFrame))
            {
                animation.currentSprite = firstFrame;
            }
        }

        /// <summary>
        /// Fails on a null clip, an out-of-range index or a null frame, leaving frame null.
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
        /// Frame-in uses its own rate when positive. Otherwise it shares the loop rate, and a loop
        /// rate of zero or less falls back to the default. TickPortraitAnimation also floors the
        /// result at 0.1 fps.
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
        /// Walks the actions once in array order. Portrait, background, scroll, flash, choice and
        /// collision actions apply immediately, so with duplicates the last one wins. Spawns, timed
        /// clears, effects and text are collected and then processed as spawns, effects, clears.
        /// Spawns go first so effects and clears can see this line's actors and keyframe segments.
        /// Effects go before clears so an immediate effect anchored to an actor still finds it
        /// before an immediate clear removes it.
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
                        if (action.sprite != null)
                        {
                            runtimeLeftPortrait = action.sprite;
                            StartPortraitAnimation(EventSequenceData.SpeakerSide.Left, runtimeLeftPortrait, action.playPortraitAnimation);
                        }
                        break;
                    case EventSequenceData.LineActionType.SetRightPortrait:
                        if (action.sprite != null)
                        {
                            runtimeRightPortrait = action.sprite;
                            StartPortraitAnimation(EventSequenceData.SpeakerSide.Right, runtimeRightPortrait, action.playPortraitAnimation);
                        }
                        break;
                    case EventSequenceData.LineActionType.SpawnOverlaySprite:
                        lineSpawnActions.Add(action);
                        break;
                    case EventSequenceData.LineActionType.ClearOverlaySprites:
                        // An untimed clear-all runs inside the loop, before this line's spawns are
                        // processed, so it removes earlier lines' sprites but not the ones this
                        // line spawns. Named or delayed clears are queued instead.
                        if (string.IsNullOrEmpty(action.actorId)
                            && action.transitionDurationSeconds <= 0.001f)
                        {
                            ApplyOverlayClear(action.actorId);
                        }
                        else
                        {
                            lineClearActions.Add(action);
                        }
                        break;
                    case EventSequenceData.LineActionType.PlayScreenFlash:
                        // A tint with near-zero alpha means white at 0.65. The tint's alpha
                        // becomes the starting flash strength, which Update then decays.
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
        /// A null sprite removes that area's background, because DrawAreaBackground skips null. Any
        /// area other than Portrait or FullScreen maps to the play area.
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
        /// Assigning the struct copies it, so the three areas start equal but are independent
        /// values.
        /// </summary>
        private void ResetBackgroundScrollStates()
        {
            playAreaBackgroundScroll = new RuntimeBackgroundScroll
            {
                current = new Vector2(0.5f, 0.5f),
                from = new Vector2(0.5f, 0.5f),
                target = new Vector2(0.5f, 0.5f),
                duration = 0f,
                easing = EventSequenceData.OverlayTimelineEasing.EaseInOut,
            };
            portraitAreaBackgroundScroll = playAreaBackgroundScroll;
            fullScreenBackgroundScroll = playAreaBackgroundScroll;
        }

        private void CommitBackgroundScrollStates()
        {
            CommitBackgroundScrollState(ref playAreaBackgroundScroll);
            CommitBackgroundScrollState(ref portraitAreaBackgroundScroll);
            CommitBackgroundScrollState(ref fullScreenBackgroundScroll);
        }

        /// <summary>
        /// Freezes an in-progress scroll at the point it reached on the line being left. For
        /// example, a 2 s scroll from (0.5, 0.5) to (1, 0.5) with EaseInOut, left after 1 s, eases
        /// 0.5 to 0.5 and stays at (0.75, 0.5). A zero duration simply settles from and target onto
        /// current.
        /// </summary>
        private void CommitBackgroundScrollState(ref RuntimeBackgroundScroll scroll)
        {
            if (scroll.duration <= 0.001f)
            {
                scroll.from = scroll.current;
                scroll.target = scroll.current;
                return;
            }

            var normalized = Mathf.Clamp01(currentLineElapsedTime / scroll.duration);
            var eased = EvaluateTimelineEasing(scroll.easing, normalized);
            scroll.current = Vector2.LerpUnclamped(scroll.from, scroll.target, eased);
            scroll.from = scroll.current;
            scroll.target = scroll.current;
            scroll.duration = 0f;
        }

        /// <summary>
        /// The struct copy from GetBackgroundScroll must be written back with SetBackgroundScroll.
        /// The start point is the area's currently resolved position, so a new scroll continues
        /// from wherever the old one was. The target is clamped to 0–1. Progress is timed from the
        /// line's start, and a zero duration jumps straight to the target.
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
        /// Returns the settled centre, or the eased point between from and target at the current
        /// line time. Progress is clamped, so after the duration it holds at the target.
        /// </summary>
        private Vector2 ResolveBackgroundScroll(EventSequenceData.LineVisualArea targetArea)
        {
            var scroll = GetBackgroundScroll(targetArea);
            if (scroll.duration <= 0.001f)
            {
                return scroll.current;
            }

            var normalized = Mathf.Clamp01(currentLineElapsedTime / scroll.duration);
            var eased = EvaluateTimelineEasing(scroll.easing, normalized);
            return Vector2.LerpUnclamped(scroll.from, scroll.target, eased);
        }

        /// <summary>
        /// Returns a copy. Changes only persist through SetBackgroundScroll.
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
        /// An empty actor id gets a random GUID, so unnamed spawns never replace anything. A spawn
        /// whose id matches an existing actor replaces it in place, keeping its draw position in
        /// the list and restarting its motion clock. A duration of 0.01 s or less gives endTime -1,
        /// which never expires. A tint with near-zero alpha becomes opaque white.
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
                endTime = action.durationSeconds > 0.01f ? Time.unscaledTime + action.durationSeconds : -1f,
                tint = action.tint.a > 0.001f ? action.tint : Color.white,
                targetArea = action.targetArea,
                fitToTargetArea = action.fitToTargetArea,
            };

            for (var i = 0; i < runtimeOverlaySprites.Count; i++)
            {
                if (runtimeOverlaySprites[i].actorId == runtime.actorId)
                {
                    runtimeOverlaySprites[i] = runtime;
                    return;
                }
            }

            runtimeOverlaySprites.Add(runtime);
        }

        /// <summary>
        /// Null or empty choices leave choice mode off. A later ShowChoices action on the same line
        /// replaces an earlier one.
        /// </summary>
        private void ShowLineChoices(EventSequenceData.LineAction action)
        {
            currentLineChoices = action.choices ?? Array.Empty<EventSequenceData.LineChoice>();
            lineChoiceActive = currentLineChoices.Length > 0;
            lineChoiceSelectedIndex = 0;
        }

        /// <summary>
        /// Both actor ids are required, or the action is ignored. Radii are floored at zero. Rules
        /// are appended without checking for duplicates, and they persist across lines.
        /// </summary>
        private void RegisterOverlayCollision(EventSequenceData.LineAction action)
        {
            if (string.IsNullOrEmpty(action.collisionActorIdA)
                || string.IsNullOrEmpty(action.collisionActorIdB))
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
                effectDurationSeconds = action.collisionEffectDurationSeconds,
            };

            runtimeOverlayCollisionRules.Add(rule);
        }

        /// <summary>
        /// After sorting by actionIndex, each unnamed spawn creates its own sprite. The first spawn
        /// of a named actor handles all of that actor's spawns on this line: a single spawn creates
        /// or replaces the sprite, and several spawns become keyframes. For example, three spawns
        /// of the same actor create the sprite from the first and two segments from the rest.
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
                var action = lineSpawnActions[i];
                if (string.IsNullOrEmpty(action.actorId))
                {
                    SpawnRuntimeOverlaySprite(action);
                    continue;
                }

                if (HasEarlierSpawnForActor(i, action.actorId))
                {
                    continue;
                }

                var count = CountLineSpawnsForActor(action.actorId);
                if (count <= 1)
                {
                    SpawnRuntimeOverlaySprite(action);
                }
                else
                {
                    BuildSameLineKeyframes(action.actorId, count);
                }
            }
        }

        /// <summary>
        /// Insertion sort by actionIndex, in place without allocating, and stable, so equal indices
        /// keep their authored order.
        /// </summary>
        private void SortLineSpawnActions()
        {
            for (var i = 1; i < lineSpawnActions.Count; i++)
            {
                var action = lineSpawnActions[i];
                var j = i - 1;
                while (j >= 0 && lineSpawnActions[j].actionIndex > action.actionIndex)
                {
                    lineSpawnActions[j + 1] = lineSpawnActions[j];
                    j--;
                }

                lineSpawnActions[j + 1] = action;
            }
        }

        /// <summary>
        /// Ordinal comparison, so the first occurrence of an id in the sorted list is the only one
        /// that builds its spawns.
        /// </summary>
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
        /// Spawns the actor from its first action, then links each later spawn to the previous one
        /// by a segment on the line clock. A segment uses its own transition duration when set, or
        /// an even share of the line duration. For example, a 3 s line with three spawns gives
        /// segments 0–1.5 s and 1.5–3 s. The sprite's image, tint colour and motion come only from
        /// the first spawn. Later spawns add position, size, alpha, easing and the snap flag.
        /// </summary>
        private void BuildSameLineKeyframes(string actorId, int count)
        {
            var hasPrevious = false;
            var previousAction = default(EventSequenceData.LineAction);
            var previousTime = 0f;
            // Divides by count minus one, floored at one, and floors the result at 0.001 s so a
            // segment's length is never zero.
            var defaultSegmentDuration = Mathf.Max(0.001f, currentLineDurationSeconds / Mathf.Max(1, count - 1));

            for (var actionIndex = 0; actionIndex < lineSpawnActions.Count; actionIndex++)
            {
                var action = lineSpawnActions[actionIndex];
                if (!string.Equals(action.actorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!hasPrevious)
                {
                    SpawnRuntimeOverlaySprite(action);
                    previousAction = action;
                    previousTime = 0f;
                    hasPrevious = true;
                    continue;
                }

                var segmentDuration = action.transitionDurationSeconds > 0.001f
                    ? action.transitionDurationSeconds
                    : defaultSegmentDuration;
                var startLineTime = previousTime;
                var endLineTime = startLineTime + segmentDuration;
                var segment = new RuntimeLineKeyframeSegment
                {
                    actorId = actorId,
                    lineIndex = lineIndex,
                    targetActionIndex = action.actionIndex,
                    startLineTime = startLineTime,
                    endLineTime = endLineTime,
                    fromPosition = previousAction.normalizedPosition,
                    toPosition = action.normalizedPosition,
                    fromSize = previousAction.normalizedSize,
                    toSize = action.normalizedSize,
                    fromAlpha = previousAction.tint.a > 0.001f ? previousAction.tint.a : 1f,
                    toAlpha = action.tint.a > 0.001f ? action.tint.a : 1f,
                    easing = action.lineTransitionEasing,
                    snapToEndOnLineExit = action.snapToEndOnLineExit,
                };
                lineKeyframeSegments.Add(segment);
                previousAction = action;
                previousTime = endLineTime;
            }
        }

        /// <summary>
        /// Clears whose trigger time is effectively zero apply now. The rest are queued and tagged
        /// with this line, for TickOverlayClears to apply once the line clock reaches them.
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

                var clearAction = new RuntimeOverlayClearAction
                {
                    actorId = action.actorId,
                    lineIndex = lineIndex,
                    triggerLineTime = triggerLineTime,
                    triggered = false,
                };
                runtimeOverlayClearActions.Add(clearAction);
            }
        }

        /// <summary>
        /// Same split as clears: effects due at time zero play immediately, and later ones are
        /// queued for TickOverlayEffects.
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

                var effectAction = new RuntimeOverlayEffectAction
                {
                    action = action,
                    lineIndex = lineIndex,
                    triggerLineTime = triggerLineTime,
                    triggered = false,
                };
                runtimeOverlayEffectActions.Add(effectAction);
            }
        }

        private void SortLineClearActions()
        {
            for (var i = 1; i < lineClearActions.Count; i++)
            {
                var action = lineClearActions[i];
                var j = i - 1;
                while (j >= 0 && lineClearActions[j].actionIndex > action.actionIndex)
                {
                    lineClearActions[j + 1] = lineClearActions[j];
                    j--;
                }

                lineClearActions[j + 1] = action;
            }
        }

        private void SortLineEffectActions()
        {
            for (var i = 1; i < lineEffectActions.Count; i++)
            {
                var action = lineEffectActions[i];
                var j = i - 1;
                while (j >= 0 && lineEffectActions[j].actionIndex > action.actionIndex)
                {
                    lineEffectActions[j + 1] = lineEffectActions[j];
                    j--;
                }

                lineEffectActions[j + 1] = action;
            }
        }

        private float ResolveClearTriggerLineTime(EventSequenceData.LineAction action)
        {
            return ResolveTimedActionTriggerLineTime(action);
        }

        /// <summary>
        /// An explicit transition duration is used as the delay. Otherwise the action waits until
        /// the latest end among this line's keyframe segments whose target action comes at or
        /// before it, limited to its own actor when it names one. For example, segments ending at
        /// 1.5 s (target index 2) and 3 s (index 4) give an action at index 3 a trigger of 1.5 s.
        /// With no matching segments the result is 0, which means immediate.
        /// </summary>
        private float ResolveTimedActionTriggerLineTime(EventSequenceData.LineAction action)
        {
            if (action.transitionDurationSeconds > 0.001f)
            {
                return action.transitionDurationSeconds;
            }

            var hasActorId = !string.IsNullOrEmpty(action.actorId);
            var triggerLineTime = 0f;
            for (var i = 0; i < lineKeyframeSegments.Count; i++)
            {
                var segment = lineKeyframeSegments[i];
                if (segment.lineIndex != lineIndex || segment.targetActionIndex > action.actionIndex)
                {
                    continue;
                }

                if (hasActorId && !string.Equals(segment.actorId, action.actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                triggerLineTime = Mathf.Max(triggerLineTime, segment.endLineTime);
            }

            return triggerLineTime;
        }

        /// <summary>
        /// Iterates backwards so expired entries can be removed while looping. As a result, earlier
        /// entries are drawn last, on top. Expiry is only checked for sprites in the area being
        /// drawn, and it happens during drawing, not in Update.
        /// </summary>
        private void DrawRuntimeOverlaySprites(Rect area, EventSequenceData.LineVisualArea targetArea)
        {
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

                if (runtime.sprite == null)
                {
                    continue;
                }

                // Fit-to-area sprites ignore position, size and motion offsets and cover the whole
                // area, centred. Only the keyframed alpha is applied to their tint.
                if (runtime.fitToTargetArea)
                {
                    BuildRuntimeActorVisual(runtime, now, out _, out _, out var coverAlpha);
                    var previousCoverColor = GUI.color;
                    var coverColor = runtime.tint;
                    coverColor.a = Mathf.Clamp01(coverAlpha);
                    GUI.color = coverColor;
                    DrawSpriteCover(runtime.sprite, area);
                    GUI.color = previousCoverColor;
                    continue;
                }

                BuildRuntimeActorVisual(runtime, now, out var position, out var size, out var alpha);
                // A size component of zero or less defaults to 14% of that area dimension. The
                // centre is clamped inside the area, but the sprite itself can extend past its
                // edges.
                var width = size.x > 0f ? area.width * size.x : area.width * 0.14f;
                var height = size.y > 0f ? area.height * size.y : area.height * 0.14f;

                var drawRect = new Rect(
                    area.x + (area.width * Mathf.Clamp01(position.x)) - (width * 0.5f),
                    area.y + (area.height * Mathf.Clamp01(position.y)) - (height * 0.5f),
                    width,
                    height);

                var previousColor = GUI.color;
                var color = runtime.tint;
                color.a = Mathf.Clamp01(alpha);
                GUI.color = color;
                DrawSpriteContain(runtime.sprite, drawRect);
                GUI.color = previousColor;
            }
        }

        /// <summary>
        /// Up and down wrap around. For example, with three choices, up from index 0 selects 2.
        /// Both pressed in the same frame cancel out, though the hover cue plays twice. An empty
        /// choice list turns choice mode off.
        /// </summary>
        private void TickLineChoiceInput()
        {
            if (currentLineChoices == null || currentLineChoices.Length == 0)
            {
                lineChoiceActive = false;
                return;
            }

            if (GameSettingsState.IsUiUpPressed())
            {
                SfxDirector.Play(SfxCueId.ButtonHover);
                lineChoiceSelectedIndex--;
                if (lineChoiceSelectedIndex < 0)
                {
                    lineChoiceSelectedIndex = currentLineChoices.Length - 1;
                }
            }

            if (GameSettingsState.IsUiDownPressed())
            {
                SfxDirector.Play(SfxCueId.ButtonHover);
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
        /// The panel height is 28 + n × 52 + 18, so three choices give 202 px, centred at 48% of
        /// the screen height. A clicked button confirms at once, and the loop stops because
        /// SelectLineChoice replaces the current choice list.
        /// </summary>
        private void DrawLineChoices()
        {
            if (currentLineChoices == null || currentLineChoices.Length == 0)
            {
                return;
            }

            var panelWidth = Mathf.Min(520f, Screen.width * 0.52f);
            var buttonHeight = 44f;
            var buttonGap = 8f;
            var panelHeight = 28f + (currentLineChoices.Length * (buttonHeight + buttonGap)) + 18f;
            var panel = new Rect((Screen.width - panelWidth) * 0.5f, (Screen.height * 0.48f) - (panelHeight * 0.5f), panelWidth, panelHeight);
            DrawSolid(panel, new Color(0.06f, 0.075f, 0.1f, 0.96f));
            GUI.Label(new Rect(panel.x + 16f, panel.y + 7f, panel.width - 32f, 26f), "Choose", titleStyle);

            var buttonStyle = ResolveChoiceButtonStyle();
            var y = panel.y + 40f;
            for (var i = 0; i < currentLineChoices.Length; i++)
            {
                var choice = currentLineChoices[i];
                var selected = i == lineChoiceSelectedIndex;
                var buttonRect = new Rect(panel.x + 16f, y, panel.width - 32f, buttonHeight);
                DrawSolid(buttonRect, selected ? new Color(0.25f, 0.3f, 0.38f, 0.98f) : new Color(0.12f, 0.14f, 0.18f, 0.98f));
                var label = choice.ResolveLabel();
                // An empty label becomes an ellipsis so the button stays visible and clickable.
                if (string.IsNullOrEmpty(label))
                {
                    label = "...";
                }

                if (GUI.Button(buttonRect, label, buttonStyle))
                {
                    lineChoiceSelectedIndex = i;
                    SelectLineChoice(i);
                    return;
                }

                y += buttonHeight + buttonGap;
            }
        }

        /// <summary>
        /// A narration panel first tints the whole screen with its panel tint, by default black at
        /// 0.58 alpha, and then draws its text. Telops draw only their text and its backing box.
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

                if (action.actionType == EventSequenceData.LineActionType.ShowNarrationPanel)
                {
                    var panelTint = action.panelTint.a > 0.001f ? action.panelTint : new Color(0f, 0f, 0f, 0.58f);
                    DrawSolid(full, panelTint);
                }

                DrawLineTextAction(full, action);
            }
        }

        /// <summary>
        /// The transition duration is reused as a start delay and durationSeconds as the visible
        /// time, where zero or less means until the line changes. For example, a delay of 1 and a
        /// duration of 2 show the text from 1 s to 3 s into the line. Empty text is never drawn.
        /// </summary>
        private bool ShouldDrawLineTextAction(EventSequenceData.LineAction action)
        {
            var text = action.ResolveText();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var startTime = Mathf.Max(0f, action.transitionDurationSeconds);
            if (currentLineElapsedTime < startTime)
            {
                return false;
            }

            return action.durationSeconds <= 0.001f || currentLineElapsedTime <= startTime + action.durationSeconds;
        }

        /// <summary>
        /// Panels default to 28 pt text at 72% by 22% of the screen, centred at (0.5, 0.48). Telops
        /// default to 17 pt text near the top at (0.5, 0.16) and fade and slide. A position of
        /// exactly zero selects the default placement, so (0, 0) cannot be authored. A tint with
        /// near-zero alpha becomes white, and the telop fade scales the text alpha.
        /// </summary>
        private void DrawLineTextAction(Rect full, EventSequenceData.LineAction action)
        {
            var text = action.ResolveText();
            var isPanel = action.actionType == EventSequenceData.LineActionType.ShowNarrationPanel;
            var fontSize = action.textFontSize > 0 ? action.textFontSize : (isPanel ? 28 : 17);
            var telopAlpha = 1f;
            var telopSlide = 0f;
            if (!isPanel)
            {
                ResolveTelopMotion(action, fontSize, out telopAlpha, out telopSlide);
            }

            var size = action.normalizedSize;
            var width = full.width * (size.x > 0f ? size.x : (isPanel ? 0.72f : 0.3f));
            var height = full.height * (size.y > 0f ? size.y : (isPanel ? 0.22f : 0.075f));
            var position = action.normalizedPosition;
            if (position == Vector2.zero)
            {
                position = isPanel ? new Vector2(0.5f, 0.48f) : new Vector2(0.5f, 0.16f);
            }

            var style = new GUIStyle(isPanel ? titleStyle : hintStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                fontSize = fontSize,
                fontStyle = isPanel ? FontStyle.Bold : FontStyle.Normal,
            };
            var textColor = action.tint.a > 0.001f ? action.tint : Color.white;
            textColor.a *= telopAlpha;
            style.normal.textColor = textColor;

            Rect rect;
            if (isPanel)
            {
                rect = new Rect(
                    full.x + (full.width * Mathf.Clamp01(position.x)) - (width * 0.5f),
                    full.y + (full.height * Mathf.Clamp01(position.y)) - (height * 0.5f),
                    width,
                    height);
            }
            else
            {
                // A telop is sized to its measured text plus 2 px, clamped between twice the font
                // size and the maximum width. For example, 17 pt text is never narrower than 34
                // px. Its height is at least 1.5 times the font size.
                var maxWidth = size.x > 0f ? width : full.width * 0.72f;
                var preferredWidth = Mathf.Clamp(style.CalcSize(new GUIContent(text)).x + 2f, fontSize * 2f, maxWidth);
                var preferredHeight = style.CalcHeight(new GUIContent(text), preferredWidth);
                width = Mathf.Clamp(preferredWidth, fontSize * 2f, maxWidth);
                height = Mathf.Max(preferredHeight, fontSize * 1.5f);
                rect = new Rect(
                    full.x + (full.width * Mathf.Clamp01(position.x)) - (width * 0.5f) + telopSlide,
                    full.y + (full.height * Mathf.Clamp01(position.y)) - (height * 0.5f),
                    width,
                    height);
            }

            if (!isPanel)
            {
                // The telop backing box is padded by the larger of 10 px or 0.65 × font size
                // horizontally, and the larger of 6 px or 0.35 × font size vertically. For
                // example, 17 pt text gets 11.05 px and 6 px. The box fades with the text.
                var padX = Mathf.Max(10f, fontSize * 0.65f);
                var padY = Mathf.Max(6f, fontSize * 0.35f);
                DrawSolid(
                    new Rect(rect.x - padX, rect.y - padY, rect.width + (padX * 2f), rect.height + (padY * 2f)),
                    new Color(0.02f, 0.025f, 0.035f, 0.62f * telopAlpha));
            }

            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// The fade length is the smaller of 0.28 s or 35% of the lifetime. While entering, the
        /// text slides from -travel to 0, and while exiting from 0 to +travel, both smoothstepped.
        /// For example, 17 pt text has a travel of 15.3 px. With a 2 s lifetime, 0.14 s in gives
        /// enter 0.5, so alpha is 0.5 and the slide is -7.65 px. Without its own duration, a telop
        /// lives until the line's nominal duration ends.
        /// </summary>
        private void ResolveTelopMotion(EventSequenceData.LineAction action, int fontSize, out float alpha, out float slide)
        {
            var startTime = Mathf.Max(0f, action.transitionDurationSeconds);
            var activeTime = Mathf.Max(0f, currentLineElapsedTime - startTime);
            var lifetime = action.durationSeconds > 0.001f
                ? action.durationSeconds
                : Mathf.Max(0.001f, currentLineDurationSeconds - startTime);
            var travel = Mathf.Max(14f, fontSize * 0.9f);
            var fade = Mathf.Min(0.28f, lifetime * 0.35f);
            var enter = fade > 0.001f ? Mathf.Clamp01(activeTime / fade) : 1f;
            var exit = fade > 0.001f ? Mathf.Clamp01((lifetime - activeTime) / fade) : 1f;
            alpha = Mathf.SmoothStep(0f, 1f, Mathf.Min(enter, exit));

            if (enter < 1f)
            {
                slide = Mathf.Lerp(-travel, 0f, Mathf.SmoothStep(0f, 1f, enter));
                return;
            }

            if (exit < 1f)
            {
                slide = Mathf.Lerp(0f, travel, 1f - Mathf.SmoothStep(0f, 1f, exit));
                return;
            }

            slide = 0f;
        }

        /// <summary>
        /// The index is clamped, and the choice's own cue plays, or the submit cue when it is None.
        /// The current line's snap keyframes are committed before jumping. The target is clamped
        /// into range, so a choice can never end the sequence directly, and targeting the current
        /// line re-renders it. The line-next cue does not play here.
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
            lineIndex = lines != null ? Mathf.Clamp(choice.targetLineIndex, 0, lines.Length - 1) : 0;
            RenderCurrentLine();
        }

        /// <summary>
        /// Starts from the spawn values, lets this line's keyframes override position, size and
        /// alpha, then adds motion timed from the spawn. Float and Rotate move the position along
        /// an ellipse scaled by amplitude, in normalized area units, with sine and cosine swapped
        /// between them. Pulse scales size by up to ±10% and ignores amplitude.
        /// </summary>
        private void BuildRuntimeActorVisual(RuntimeOverlaySprite runtime, float now, out Vector2 position, out Vector2 size, out float alpha)
        {
            position = runtime.normalizedPosition;
            size = runtime.normalizedSize;
            alpha = runtime.tint.a;
            ApplyLineKeyframes(runtime.actorId, ref position, ref size, ref alpha);

            var amplitude = runtime.motionAmplitude;
            var speed = runtime.motionSpeed;
            var elapsed = now - runtime.startTime;
            switch (runtime.motionType)
            {
                case EventSequenceData.OverlayMotionType.Float:
                    position += new Vector2(
                        amplitude.x * Mathf.Sin(elapsed * speed),
                        amplitude.y * Mathf.Cos(elapsed * speed));
                    break;
                case EventSequenceData.OverlayMotionType.Pulse:
                    var pulse = 1f + (0.1f * Mathf.Sin(elapsed * speed));
                    size *= pulse;
                    break;
                case EventSequenceData.OverlayMotionType.Rotate:
                    position += new Vector2(
                        amplitude.x * Mathf.Cos(elapsed * speed),
                        amplitude.y * Mathf.Sin(elapsed * speed));
                    break;
            }
        }

        /// <summary>
        /// Resolves to the first sprite with the id, which is unique for spawned actors because
        /// spawning replaces by id.
        /// </summary>
        private bool TryGetActorVisual(string actorId, out EventSequenceData.LineVisualArea area, out Vector2 position)
        {
            return TryGetActorVisual(actorId, out area, out position, out _, out _);
        }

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
        /// Distances are compared in normalized area coordinates, not pixels, and only between
        /// actors in the same area. When both radii are zero, the threshold is 0.04. For example,
        /// (0.5, 0.5) and (0.52, 0.53) are 0.0013 apart squared, below 0.0016, so they hit. Rules
        /// that are not trigger-once fire on every tick while the actors overlap. A rule stays in
        /// the list after removing its actors, but it stops matching once either actor is gone.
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

                if (!TryGetActorVisual(rule.actorIdA, out var areaA, out var posA))
                {
                    continue;
                }

                if (!TryGetActorVisual(rule.actorIdB, out var areaB, out var posB))
                {
                    continue;
                }

                if (areaA != areaB)
                {
                    continue;
                }

                var threshold = rule.radiusA + rule.radiusB;
                if (threshold <= 0f)
                {
                    threshold = 0.04f;
                }

                // Comparing squared lengths avoids a square root.
                if ((posA - posB).sqrMagnitude > threshold * threshold)
                {
                    continue;
                }

                if (rule.sfxCue != SfxCueId.None)
                {
                    SfxDirector.Play(rule.sfxCue);
                }

                if (rule.effectSprite != null)
                {
                    // Spawned at the midpoint of the two actors, in their shared area.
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
                // The rule is a struct, so the triggered flag is only kept by writing it back into
                // the list.
                runtimeOverlayCollisionRules[i] = rule;
            }
        }

        /// <summary>
        /// Each queued effect plays once, when the line clock reaches its trigger. The flag is
        /// written back because the entries are structs.
        /// </summary>
        private void TickOverlayEffects()
        {
            if (runtimeOverlayEffectActions.Count == 0)
            {
                return;
            }

            for (var i = 0; i < runtimeOverlayEffectActions.Count; i++)
            {
                var effectAction = runtimeOverlayEffectActions[i];
                if (effectAction.triggered || effectAction.lineIndex != lineIndex)
                {
                    continue;
                }

                if (currentLineElapsedTime < effectAction.triggerLineTime)
                {
                    continue;
                }

                PlayLineEffectAndSfx(effectAction.action);
                effectAction.triggered = true;
                runtimeOverlayEffectActions[i] = effectAction;
            }
        }

        /// <summary>
        /// Works like TickOverlayEffects, applying each queued clear once when its trigger time is
        /// reached.
        /// </summary>
        private void TickOverlayClears()
        {
            if (runtimeOverlayClearActions.Count == 0)
            {
                return;
            }

            for (var i = 0; i < runtimeOverlayClearActions.Count; i++)
            {
                var clearAction = runtimeOverlayClearActions[i];
                if (clearAction.triggered || clearAction.lineIndex != lineIndex)
                {
                    continue;
                }

                if (currentLineElapsedTime < clearAction.triggerLineTime)
                {
                    continue;
                }

                ApplyOverlayClear(clearAction.actorId);
                clearAction.triggered = true;
                runtimeOverlayClearActions[i] = clearAction;
            }
        }

        /// <summary>
        /// An empty id removes every overlay sprite and every collision rule. A named id removes
        /// that actor and any rule that references it. Pending timed clears and effects are left in
        /// place.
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
        /// A configured effectSfx takes priority over the cue id. With no sprite, only the sound
        /// plays. When the named actor exists, the effect takes that actor's area and current
        /// position once at spawn and does not follow it afterwards. It also inherits the actor's
        /// size and alpha if its own are unset. The default size is 0.12, and the lifetime defaults
        /// to 0.35 s with a minimum of 0.05 s.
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
            var effectPosition = action.normalizedPosition;
            var effectSize = action.normalizedSize;
            var effectAlpha = action.tint.a > 0.001f ? action.tint.a : 1f;
            if (!string.IsNullOrEmpty(action.actorId)
                && TryGetActorVisual(action.actorId, out var anchorArea, out var anchorPosition, out var anchorSize, out var anchorAlpha))
            {
                area = anchorArea;
                effectPosition = anchorPosition;
                if (effectSize.x <= 0f && effectSize.y <= 0f)
                {
                    effectSize = anchorSize;
                }

                if (action.tint.a <= 0.001f)
                {
                    effectAlpha = anchorAlpha;
                }
            }

            if (effectSize.x <= 0f && effectSize.y <= 0f)
            {
                effectSize = new Vector2(0.12f, 0.12f);
            }

            effectSpawnCounter++;
            var tint = action.tint.a > 0.001f ? action.tint : Color.white;
            tint.a = Mathf.Clamp01(effectAlpha);
            var runtime = new RuntimeOverlaySprite
            {
                actorId = $"combat_line_effect_{effectSpawnCounter}",
                sprite = action.sprite,
                normalizedPosition = effectPosition,
                normalizedSize = effectSize,
                motionType = action.motionType,
                motionSpeed = Mathf.Max(0.01f, action.motionSpeed),
                motionAmplitude = action.motionAmplitude,
                startTime = Time.unscaledTime,
                endTime = Time.unscaledTime + Mathf.Max(0.05f, action.durationSeconds > 0.001f ? action.durationSeconds : 0.35f),
                tint = tint,
                targetArea = area,
                fitToTargetArea = false,
            };
            runtimeOverlaySprites.Add(runtime);
        }

        /// <summary>
        /// A fixed white, motionless sprite at 0.12 of the area's size. The lifetime follows the
        /// same 0.35 s default and 0.05 s minimum as line effects.
        /// </summary>
        private void SpawnCollisionEffect(EventSequenceData.LineVisualArea area, Vector2 position, Sprite sprite, float durationSeconds)
        {
            effectSpawnCounter++;
            var runtime = new RuntimeOverlaySprite
            {
                actorId = $"combat_collision_effect_{effectSpawnCounter}",
                sprite = sprite,
                normalizedPosition = position,
                normalizedSize = new Vector2(0.12f, 0.12f),
                motionType = EventSequenceData.OverlayMotionType.None,
                motionSpeed = 1f,
                motionAmplitude = Vector2.zero,
                startTime = Time.unscaledTime,
                endTime = Time.unscaledTime + Mathf.Max(0.05f, durationSeconds > 0.001f ? durationSeconds : 0.35f),
                tint = Color.white,
                targetArea = area,
                fitToTargetArea = false,
            };
            runtimeOverlaySprites.Add(runtime);
        }

        /// <summary>
        /// Removes every entry with the id, walking backwards so RemoveAt does not skip entries.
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
                if (string.Equals(rule.actorIdA, actorId, StringComparison.Ordinal) || string.Equals(rule.actorIdB, actorId, StringComparison.Ordinal))
                {
                    runtimeOverlayCollisionRules.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Segments are applied in list order. Those not yet started are skipped, and any started
        /// segment overwrites the earlier ones, so the latest one in effect wins. A finished
        /// segment holds its end values until the next begins. For example, halfway through a
        /// linear 0–1.5 s segment, at 0.75 s, the actor sits midway between the two positions.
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
                if (segment.lineIndex != lineIndex || !string.Equals(segment.actorId, actorId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (currentLineElapsedTime < segment.startLineTime)
                {
                    continue;
                }

                var segmentDuration = Mathf.Max(0.001f, segment.endLineTime - segment.startLineTime);
                var normalized = Mathf.Clamp01((currentLineElapsedTime - segment.startLineTime) / segmentDuration);
                var eased = EvaluateTimelineEasing(segment.easing, normalized);
                normalizedPosition = Vector2.LerpUnclamped(segment.fromPosition, segment.toPosition, eased);
                normalizedSize = Vector2.LerpUnclamped(segment.fromSize, segment.toSize, eased);
                alpha = Mathf.LerpUnclamped(segment.fromAlpha, segment.toAlpha, eased);
            }
        }

        /// <summary>
        /// Writes the end values of every snap-flagged segment on this line into the base sprite,
        /// so the last flagged segment wins. Progress on unflagged segments is lost when the next
        /// render clears them, and the actor returns to its stored base values.
        /// </summary>
        private void CommitCurrentLineKeyframesToEnd()
        {
            for (var i = 0; i < lineKeyframeSegments.Count; i++)
            {
                var keyframe = lineKeyframeSegments[i];
                if (keyframe.lineIndex != lineIndex || !keyframe.snapToEndOnLineExit)
                {
                    continue;
                }

                for (var j = 0; j < runtimeOverlaySprites.Count; j++)
                {
                    var runtime = runtimeOverlaySprites[j];
                    if (!string.Equals(runtime.actorId, keyframe.actorId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    runtime.normalizedPosition = keyframe.toPosition;
                    runtime.normalizedSize = keyframe.toSize;
                    var tint = runtime.tint;
                    tint.a = keyframe.toAlpha;
                    runtime.tint = tint;
                    runtimeOverlaySprites[j] = runtime;
                }
            }
        }

        /// <summary>
        /// Input is clamped to 0–1, and an unknown easing is linear. For example, at t = 0.25 the
        /// results are EaseIn 0.0625, EaseOut 0.4375, EaseInOut 0.125 and SmoothStep 0.15625.
        /// </summary>
        private static float EvaluateTimelineEasing(EventSequenceData.OverlayTimelineEasing easing, float t)
        {
            t = Mathf.Clamp01(t);
            switch (easing)
            {
                case EventSequenceData.OverlayTimelineEasing.EaseIn:
                    return t * t;
                case EventSequenceData.OverlayTimelineEasing.EaseOut:
                    return 1f - ((1f - t) * (1f - t));
                case EventSequenceData.OverlayTimelineEasing.EaseInOut:
                    return t < 0.5f ? (2f * t * t) : (1f - (Mathf.Pow((-2f * t) + 2f, 2f) * 0.5f));
                case EventSequenceData.OverlayTimelineEasing.SmoothStep:
                    return t * t * (3f - (2f * t));
                default:
                    return t;
            }
        }

        /// <summary>
        /// Styles are built from GUI.skin, which can only be used inside OnGUI, so they are created
        /// lazily on the first GUI pass. The null check on titleStyle stands for all the styles.
        /// </summary>
        private void EnsureGuiResources()
        {
            if (whiteTex == null) whiteTex = Texture2D.whiteTexture;
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.85f, 0.92f, 1f, 1f) } };
            speakerStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, normal = { textColor = new Color(0.93f, 0.94f, 0.98f, 1f) } };
            messageBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, normal = { textColor = new Color(0.93f, 0.94f, 0.98f, 1f) } };
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.LowerRight, normal = { textColor = new Color(0.72f, 0.78f, 0.86f, 1f) } };
            choiceButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, wordWrap = true, alignment = TextAnchor.MiddleCenter };
        }

        /// <summary>
        /// The font size is reapplied on every call because the style object is shared across runs.
        /// It uses the active sequence's size when positive, or 20 otherwise.
        /// </summary>
        private GUIStyle ResolveMessageStyle()
        {
            EnsureGuiResources();
            messageBodyStyle.fontSize = activeSequence != null && activeSequence.DefaultMessageFontSize > 0
                ? activeSequence.DefaultMessageFontSize
                : 20;
            return messageBodyStyle;
        }

        /// <summary>
        /// Same per-call refresh as the message style, using the sequence's choice font size.
        /// </summary>
        private GUIStyle ResolveChoiceButtonStyle()
        {
            EnsureGuiResources();
            choiceButtonStyle.fontSize = activeSequence != null && activeSequence.DefaultChoiceFontSize > 0
                ? activeSequence.DefaultChoiceFontSize
                : 20;
            return choiceButtonStyle;
        }

        /// <summary>
        /// Tints the white texture with the colour and then restores GUI.color, so later draws are
        /// not affected.
        /// </summary>
        private void DrawSolid(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, whiteTex);
            GUI.color = previous;
        }


        /// <summary>
        /// The UVs come from textureRect divided by the texture size, so atlas-packed sprites draw
        /// only their own region. The sprite is scaled to fit inside the rect and centred, leaving
        /// bars on the other axis. For example, a 400 by 800 sprite (aspect 0.5) in a 600 by 1000
        /// rect (aspect 0.6) draws 500 px wide, offset 50 px.
        /// </summary>
        private static void DrawSpriteContain(Sprite sprite, Rect rect)
        {
            if (sprite == null || sprite.texture == null) return;
            var r = sprite.textureRect;
            var uv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height);
            var spriteAspect = r.width / Mathf.Max(1f, r.height);
            var rectAspect = rect.width / Mathf.Max(1f, rect.height);
            var drawRect = rect;
            if (spriteAspect > rectAspect)
            {
                var h = rect.width / spriteAspect;
                drawRect.y += (rect.height - h) * 0.5f;
                drawRect.height = h;
            }
            else
            {
                var w = rect.height * spriteAspect;
                drawRect.x += (rect.width - w) * 0.5f;
                drawRect.width = w;
            }
            GUI.DrawTextureWithTexCoords(drawRect, sprite.texture, uv, true);
        }

        private static void DrawSpriteCover(Sprite sprite, Rect rect)
        {
            DrawSpriteCover(sprite, rect, new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Scales the sprite to fill the rect on both axes and clips the overflow with a GUI group.
        /// The group offsets coordinates, which is why rect.position is subtracted. The normalized
        /// centre selects which sprite point sits at the rect's middle, and y is measured from the
        /// bottom, hence 1 - centerY. For example, a 2:1 sprite in an 800 by 600 rect is 1200 px
        /// wide, and a centre of 0.5 places it 200 px left of the rect's left edge.
        /// </summary>
        private static void DrawSpriteCover(Sprite sprite, Rect rect, Vector2 normalizedCenter)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            var r = sprite.textureRect;
            var uv = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height);
            var spriteAspect = r.width / Mathf.Max(1f, r.height);
            var rectAspect = rect.width / Mathf.Max(1f, rect.height);
            var coverRect = rect;
            var centerX = Mathf.Clamp01(normalizedCenter.x);
            var centerY = Mathf.Clamp01(normalizedCenter.y);
            if (spriteAspect > rectAspect)
            {
                var coverWidth = rect.height * spriteAspect;
                coverRect.x = rect.x + (rect.width * 0.5f) - (coverWidth * centerX);
                coverRect.width = coverWidth;
            }
            else
            {
                var coverHeight = rect.width / spriteAspect;
                coverRect.y = rect.y + (rect.height * 0.5f) - (coverHeight * (1f - centerY));
                coverRect.height = coverHeight;
            }

            GUI.BeginGroup(rect);
            coverRect.position -= rect.position;
            GUI.DrawTextureWithTexCoords(coverRect, sprite.texture, uv, true);
            GUI.EndGroup();
        }

        /// <summary>
        /// Serialized authoring data. Frames and sizes are used exactly as assigned, and clips are
        /// matched to portraits by sprite reference.
        /// </summary>
        [Serializable]
        private sealed class EventPortraitAnimationClip
        {
            [Tooltip("The still portrait this animation replaces. SetLeft/RightPortrait.sprite is matched against this.")]
            public Sprite fallbackSprite;
            [Tooltip("Frame rate for frame-in playback. Uses loop FPS when unset or invalid.")]
            [Min(0f)] public float frameInFramesPerSecond;
            [Tooltip("Loop frames assigned in authoring. Runtime never scans folders or loads these by path.")]
            public Sprite[] frames = Array.Empty<Sprite>();
            [Tooltip("Optional one-shot frame-in frames played before the loop.")]
            public Sprite[] frameInFrames = Array.Empty<Sprite>();
            [Min(0.1f)] public float framesPerSecond = 12f;
            /// <summary>
            /// A relative weight among the valid clips for the same portrait. Zero weights only
            /// matter when all of them are zero, in which case the first valid clip is used.
            /// </summary>
            [Min(0f)] public float randomWeight = 1f;
        }

        /// <summary>
        /// A struct state that TickPortraitAnimation updates through ref, so the changes land in
        /// the field. stillSprite records which portrait this state belongs to.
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

        /// <summary>
        /// current is the settled normalized centre. from, target, duration and easing describe a
        /// scroll in progress, timed from the start of the current line.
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
        /// Times are seconds on the current line's clock. targetActionIndex is the spawn action
        /// this segment ends at, which timed clears and effects use to wait for it.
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
        /// Queued clear for one line. The lineIndex tag keeps it from firing after a choice moves
        /// to another line.
        /// </summary>
        private struct RuntimeOverlayClearAction
        {
            public string actorId;
            public int lineIndex;
            public float triggerLineTime;
            public bool triggered;
        }

        /// <summary>
        /// Persistent pair rule. triggered is kept even for repeating rules, but only trigger-once
        /// rules skip on it.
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
        /// Holds a copy of the whole line action so the effect can be played later, unchanged.
        /// </summary>
        private struct RuntimeOverlayEffectAction
        {
            public EventSequenceData.LineAction action;
            public int lineIndex;
            public float triggerLineTime;
            public bool triggered;
        }

        /// <summary>
        /// One drawn actor. An endTime of zero or less never expires, and normalized position and
        /// size are relative to targetArea's rect.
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
    }
}
