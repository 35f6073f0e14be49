/*
 * Moves the title screen's child parallax layers from a pointer and fades them in on a timed
 * schedule. In play mode the pointer comes from the mouse; in edit mode it comes from the
 * serialized preview value. An idle sine bob is added and the result is smoothed over time. Layers
 * found among the children are cached, then sorted by name into background, actor
 * (Boss/Enemy/Player) and Danmaku groups. Each Update refreshes that cache, applies the pointer,
 * and then advances an unscaled reveal clock. The clock sets each layer's alpha and fires a
 * one-shot title BGM cue and title call voice at times derived from the same schedule.
 */
namespace Game.Systems
{
    using Game.Data;
    using UnityEngine;

    /// <summary>
    /// Because Update also runs in edit mode, every path that touches playback, audio or the reveal
    /// clock checks Application.isPlaying first.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class TitleParallaxController : MonoBehaviour
    {
        /// <summary>
        /// Chooses the reveal moment at which the title BGM cue is requested, once per enable. With
        /// Disabled this component never requests it. OnEnable and RevealStart fire from those
        /// calls directly; the other values are compared against elapsed reveal time.
        /// </summary>
        private enum TitleBgmRequestTiming
        {
            Disabled,
            OnEnable,
            RevealStart,
            BackgroundRevealStart,
            ActorRevealStart,
            DanmakuRevealStart,
            RevealComplete
        }

        [SerializeField] private Camera targetCamera;
        [SerializeField] private bool useMouseInput = true;
        [SerializeField] private bool useSceneViewMouseInEditMode = true;
        [SerializeField] private bool invertX;
        [SerializeField] private bool invertY = true;
        [SerializeField] private Vector2 editorPreviewPointer;
        /// <summary>
        /// Time constant of the exponential pointer smoothing; 0 makes layers follow the pointer
        /// with no lag.
        /// </summary>
        [SerializeField, Min(0f)] private float smoothingSeconds = 0.08f;
        /// <summary>
        /// Added to the clock before the idle sine is evaluated, shifting where in the cycle the
        /// bob starts.
        /// </summary>
        [SerializeField] private float idlePhaseOffsetSeconds;
        [Header("Idle Motion")]
        [SerializeField] private bool enableIdleVerticalMotion = true;
        [SerializeField, Min(0f)] private float idleVerticalAmplitude = 0.18f;
        [SerializeField, Min(0.01f)] private float idleCycleSeconds = 7f;
        [Header("Timed Reveal")]
        [SerializeField] private bool enableTimedReveal = true;
        [SerializeField, Min(0f)] private float revealInitialDelaySeconds = 0.1f;
        [SerializeField, Min(0.01f)] private float bgFadeSeconds = 1.1f;
        [Header("Actor Reveal")]
        [SerializeField, Min(0f)] private float actorStartDelaySeconds = 0.15f;
        /// <summary>
        /// Multiplied by each actor's reveal order, so order 2 starts two steps after order 0;
        /// equal orders start together.
        /// </summary>
        [SerializeField, Min(0f)] private float actorOrderStepDelaySeconds = 0.25f;
        [SerializeField, Min(0.01f)] private float bossFadeSeconds = 0.75f;
        [SerializeField, Min(0)] private int bossRevealOrder;
        [SerializeField, Min(0f)] private float bossDelaySeconds;
        [SerializeField, Min(0.01f)] private float enemyFadeSeconds = 0.75f;
        [SerializeField, Min(0)] private int enemyRevealOrder = 1;
        [SerializeField, Min(0f)] private float enemyDelaySeconds;
        [SerializeField, Min(0.01f)] private float playerFadeSeconds = 0.75f;
        [SerializeField, Min(0)] private int playerRevealOrder = 2;
        [SerializeField, Min(0f)] private float playerDelaySeconds;
        [Header("Danmaku Reveal")]
        [SerializeField, Min(0f)] private float danmakuStartDelaySeconds = 0.15f;
        [SerializeField, Min(0f)] private float danmakuStaggerSeconds = 0.08f;
        [SerializeField, Min(0.01f)] private float danmakuFadeSeconds = 0.45f;
        [Header("Title BGM")]
        [SerializeField] private TitleBgmRequestTiming titleBgmRequestTiming;
        /// <summary>
        /// Added to the computed trigger time; a negative sum is clamped to 0, so the cue fires on
        /// the first tick.
        /// </summary>
        [SerializeField] private float titleBgmTimingOffsetSeconds;
        [SerializeField] private bool restartTitleBgmIfSame;
        [Header("TitleCall Voice")]
        [SerializeField] private SfxPlaybackSpec titleCall;
        /// <summary>
        /// Measured from the start of the actor sequence, not from the end of the actor fades.
        /// </summary>
        [SerializeField, Min(0f)] private float titleCallDelayAfterActorRevealSeconds;

        /// <summary>
        /// Stays null until RefreshLayers runs. It can hold destroyed entries, which is why every
        /// loop checks for null.
        /// </summary>
        private TitleParallaxLayer[] layers;
        private Vector2 currentPointer;
        private bool hasPointer;
        /// <summary>
        /// Set by enable, validation and child changes; RefreshLayerCacheIfNeeded rebuilds and
        /// re-sorts the cache while it is set.
        /// </summary>
        private bool layerCacheDirty = true;
        private float revealElapsedSeconds;
        /// <summary>
        /// Cleared by ShowAllTimedRevealLayers; in play mode TickTimedReveal restarts the reveal
        /// from zero when it finds this false.
        /// </summary>
        private bool revealStarted;
        private bool titleBgmRequested;
        private bool titleCallRequested;

        /// <summary>
        /// False only for Disabled, meaning this component never plays the title cue.
        /// </summary>
        public bool ControlsTitleBgmRequest => titleBgmRequestTiming != TitleBgmRequestTiming.Disabled;

        /// <summary>
        /// Clears both one-shot flags and starts the reveal. Start then calls BeginTimedReveal
        /// again, resetting the clock and alphas a second time. The BGM flag stays set, so a
        /// RevealStart cue is not repeated.
        /// </summary>
        private void OnEnable()
        {
            layerCacheDirty = true;
            titleBgmRequested = false;
            titleCallRequested = false;
            ResolveCamera();
            if (Application.isPlaying)
            {
                BeginTimedReveal();
                TryRequestTitleBgm(TitleBgmRequestTiming.OnEnable);
            }
            else
            {
                // Outside play mode the layers are shown fully opaque, so the scene can be edited
                // normally.
                ShowAllTimedRevealLayers();
            }
        }

        private void OnDisable()
        {
            // Restores full alpha so a disabled controller never leaves its layers half faded.
            ShowAllTimedRevealLayers();
        }

        private void OnValidate()
        {
            layerCacheDirty = true;
            if (!Application.isPlaying)
            {
                // Snaps the layers to the preview pointer so inspector edits show at once in the
                // scene.
                ApplyPointer(editorPreviewPointer, true, 1f);
                // IsEditModeRevealPreviewEnabled always returns false, so validation in edit mode
                // always ends with every layer shown.
                if (!IsEditModeRevealPreviewEnabled())
                {
                    ShowAllTimedRevealLayers();
                }
            }
        }

        private void OnTransformChildrenChanged()
        {
            layerCacheDirty = true;
        }

        private void Start()
        {
            if (Application.isPlaying)
            {
                BeginTimedReveal();
            }
        }

        private void Update()
        {
            RefreshLayerCacheIfNeeded();

            Vector2 pointer = Application.isPlaying
                ? ResolveRuntimePointer()
                : editorPreviewPointer;
            pointer = ApplyIdleMotion(pointer);
            // Unscaled time keeps the motion and reveal running when timeScale is 0; edit mode
            // uses a fixed step of 1/60.
            float deltaTime = Application.isPlaying ? Time.unscaledDeltaTime : 1f / 60f;
            // Frame-rate independent smoothing: with dt = 1/60 and smoothingSeconds = 0.08, the
            // factor is 1 - exp(-0.208) ≈ 0.19 of the remaining gap per frame.
            float lerpFactor = smoothingSeconds <= 0f
                ? 1f
                : 1f - Mathf.Exp(-deltaTime / Mathf.Max(0.0001f, smoothingSeconds));
            // The first application after a reset snaps to the pointer instead of easing in from
            // zero.
            ApplyPointer(pointer, !hasPointer, lerpFactor);
            TickTimedReveal(deltaTime);
        }

        [ContextMenu("Refresh Layers")]
        public void RefreshLayers()
        {
            // Passing true includes inactive children, so hidden layers are still driven and
            // revealed.
            layers = GetComponentsInChildren<TitleParallaxLayer>(true);
            SortLayersForTimedReveal(layers);
            layerCacheDirty = false;
        }

        [ContextMenu("Capture Children As Base")]
        public void CaptureChildrenAsBase()
        {
            // Forces a rebuild even when the cache is clean, so newly added children are captured
            // too.
            RefreshLayers();
            if (layers == null)
            {
                return;
            }

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].CaptureCurrentTransformAsBase();
                }
            }
        }

        [ContextMenu("Capture Children As Defaults")]
        public void CaptureChildrenAsDefaults()
        {
            RefreshLayers();
            if (layers == null)
            {
                return;
            }

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].CaptureCurrentValuesAsDefault();
                }
            }
        }

        [ContextMenu("Reset Layers To Defaults")]
        public void ResetLayersToDefaults()
        {
            editorPreviewPointer = Vector2.zero;
            currentPointer = Vector2.zero;
            hasPointer = false;
            RefreshLayerCacheIfNeeded();
            if (layers == null)
            {
                return;
            }

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].ResetToDefaultValues();
                }
            }
        }

        [ContextMenu("Reset Preview")]
        public void ResetPreview()
        {
            editorPreviewPointer = Vector2.zero;
            currentPointer = Vector2.zero;
            hasPointer = false;
            RefreshLayerCacheIfNeeded();
            if (layers == null)
            {
                return;
            }

            // Also resolves the camera (and may cache it) before the layers reset their visuals.
            Camera camera = ResolveCamera();
            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].ResetVisual(camera);
                }
            }
        }

        [ContextMenu("Restart Timed Reveal")]
        public void BeginTimedReveal()
        {
            revealElapsedSeconds = 0f;
            revealStarted = true;
            titleCallRequested = false;
            RefreshLayerCacheIfNeeded();
            if (layers == null)
            {
                return;
            }

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    // Layers start hidden only when the timed reveal is enabled and playing;
                    // otherwise they are fully shown.
                    layers[i].SetRevealAlpha(enableTimedReveal && Application.isPlaying ? 0f : 1f);
                }
            }

            TryRequestTitleBgm(TitleBgmRequestTiming.RevealStart);
        }

        [ContextMenu("Show All Timed Reveal Layers")]
        public void ShowAllTimedRevealLayers()
        {
            revealStarted = false;
            RefreshLayerCacheIfNeeded();
            if (layers == null)
            {
                return;
            }

            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].SetRevealAlpha(1f);
                }
            }
        }

        private Vector2 ResolveRuntimePointer()
        {
            // Maps the mouse to [-1, 1] on each axis: x = 1440 on a 1920-wide screen gives 0.75 *
            // 2 - 1 = 0.5. Positions outside the window clamp to the edges.
            if (!useMouseInput || Screen.width <= 0 || Screen.height <= 0)
            {
                return Vector2.zero;
            }

            Vector3 mouse = Input.mousePosition;
            float normalizedX = Mathf.Clamp01(mouse.x / Screen.width) * 2f - 1f;
            float normalizedY = Mathf.Clamp01(mouse.y / Screen.height) * 2f - 1f;
            return NormalizePointer(new Vector2(normalizedX, normalizedY));
        }

        private Vector2 ApplyIdleMotion(Vector2 pointer)
        {
            if (!enableIdleVerticalMotion || idleVerticalAmplitude <= 0f)
            {
                return pointer;
            }

            float cycleSeconds = Mathf.Max(0.01f, idleCycleSeconds);
            float time = Application.isPlaying ? Time.unscaledTime : ResolveEditModeIdleTime();
            // With amplitude 0.18 and a 7 s cycle, at t = 1.75 s the phase is π/2, so the
            // pointer's y rises by the full 0.18 before clamping.
            float phase = (time + idlePhaseOffsetSeconds) / cycleSeconds * Mathf.PI * 2f;
            pointer.y += Mathf.Sin(phase) * idleVerticalAmplitude;
            return ClampPointer(pointer);
        }

        private static float ResolveEditModeIdleTime()
        {
            // A constant 0 keeps the edit-mode idle offset still at the phase given by
            // idlePhaseOffsetSeconds.
            return 0f;
        }

        private void TickTimedReveal(float deltaTime)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Restarts the reveal after ShowAllTimedRevealLayers cleared it, which hides the
            // layers again.
            if (!revealStarted)
            {
                BeginTimedReveal();
            }

            revealElapsedSeconds += Mathf.Max(0f, deltaTime);
            if (enableTimedReveal)
            {
                ApplyTimedReveal(revealElapsedSeconds);
            }

            // The BGM and title call checks run even with the timed reveal disabled, because they
            // only read the clock.
            TryRequestTitleBgmForElapsed(revealElapsedSeconds);
            TryRequestTitleCallForElapsed(revealElapsedSeconds);
        }

        private void ApplyTimedReveal(float elapsedSeconds)
        {
            RefreshLayerCacheIfNeeded();
            if (layers == null)
            {
                return;
            }

            float bgStart = revealInitialDelaySeconds;
            // With the defaults, 0.1 + 1.1 + 0.15 = 1.35 s. Boss (order 0) fades 1.35–2.1, Enemy
            // 1.6–2.35 and Player 1.85–2.6, so danmaku opens at 2.6 + 0.15 = 2.75 s.
            float actorSequenceStart = bgStart + bgFadeSeconds + actorStartDelaySeconds;
            float danmakuOpeningStart = ResolveActorRevealEndSeconds(actorSequenceStart) + danmakuStartDelaySeconds;
            int danmakuIndex = 0;

            for (int i = 0; i < layers.Length; i++)
            {
                TitleParallaxLayer layer = layers[i];
                if (layer == null)
                {
                    continue;
                }

                string layerName = layer.name;
                float alpha;
                // Danmaku is checked first, so a name with both "Danmaku" and an actor word counts
                // as danmaku; names matching neither fade with the background.
                if (IsDanmakuLayer(layerName))
                {
                    // The index follows the sorted order, so danmaku layers stagger by ascending
                    // fit scale, each 0.08 s after the one before by default.
                    float start = danmakuOpeningStart + danmakuIndex * danmakuStaggerSeconds;
                    alpha = EvaluateRevealAlpha(elapsedSeconds, start, danmakuFadeSeconds);
                    danmakuIndex++;
                }
                else if (TryResolveActorRevealTiming(layerName, actorSequenceStart, out float actorStart, out float actorFade))
                {
                    alpha = EvaluateRevealAlpha(elapsedSeconds, actorStart, actorFade);
                }
                else
                {
                    alpha = EvaluateRevealAlpha(elapsedSeconds, bgStart, bgFadeSeconds);
                }

                layer.SetRevealAlpha(alpha);
            }
        }

        private static float EvaluateRevealAlpha(float elapsedSeconds, float startSeconds, float durationSeconds)
        {
            float duration = Mathf.Max(0.01f, durationSeconds);
            float normalized = Mathf.Clamp01((elapsedSeconds - startSeconds) / duration);
            // Smoothstep easing: halfway (0.5) gives 0.5 and a quarter of the way (0.25) gives
            // 0.15625. The duration floor of 0.01 avoids dividing by zero.
            return normalized * normalized * (3f - 2f * normalized);
        }

        private void TryRequestTitleBgmForElapsed(float elapsedSeconds)
        {
            // These timings are fired from OnEnable or BeginTimedReveal, not from the clock.
            if (titleBgmRequestTiming == TitleBgmRequestTiming.Disabled ||
                titleBgmRequestTiming == TitleBgmRequestTiming.OnEnable ||
                titleBgmRequestTiming == TitleBgmRequestTiming.RevealStart)
            {
                return;
            }

            float triggerTime = ResolveTitleBgmTriggerTime(titleBgmRequestTiming) + titleBgmTimingOffsetSeconds;
            if (elapsedSeconds >= Mathf.Max(0f, triggerTime))
            {
                TryRequestTitleBgm(titleBgmRequestTiming);
            }
        }

        private float ResolveTitleBgmTriggerTime(TitleBgmRequestTiming timing)
        {
            float bgStart = revealInitialDelaySeconds;
            float actorSequenceStart = bgStart + bgFadeSeconds + actorStartDelaySeconds;
            float danmakuOpeningStart = ResolveActorRevealEndSeconds(actorSequenceStart) + danmakuStartDelaySeconds;
            switch (timing)
            {
                case TitleBgmRequestTiming.BackgroundRevealStart:
                    return bgStart;
                case TitleBgmRequestTiming.ActorRevealStart:
                    return actorSequenceStart;
                case TitleBgmRequestTiming.DanmakuRevealStart:
                    return danmakuOpeningStart;
                case TitleBgmRequestTiming.RevealComplete:
                    return ResolveTimedRevealEndSeconds();
                default:
                    // Only reached for the timings filtered out above.
                    return 0f;
            }
        }

        private void TryRequestTitleBgm(TitleBgmRequestTiming timing)
        {
            // The cue fires at most once per enable, and only when the caller's timing matches the
            // configured one.
            if (!Application.isPlaying || titleBgmRequested || titleBgmRequestTiming != timing)
            {
                return;
            }

            titleBgmRequested = true;
            BgmDirector.PlayCue(BgmCueId.A1TitleAndLoopEvent, restartTitleBgmIfSame);
        }

        private void TryRequestTitleCallForElapsed(float elapsedSeconds)
        {
            if (titleCallRequested || !titleCall.IsConfigured)
            {
                return;
            }

            // With the defaults and no extra delay this is 1.35 s, the moment the first actor
            // begins to fade.
            float titleCallStart = revealInitialDelaySeconds +
                bgFadeSeconds +
                actorStartDelaySeconds +
                Mathf.Max(0f, titleCallDelayAfterActorRevealSeconds);
            if (elapsedSeconds < titleCallStart)
            {
                return;
            }

            titleCallRequested = true;
            SfxDirector.PlayVoice(titleCall);
        }

        private float ResolveTimedRevealEndSeconds()
        {
            // Counts danmaku layers so the end time includes the whole stagger: with three layers
            // it is 2.75 + 2 * 0.08 + 0.45 = 3.36 s under the defaults.
            int danmakuLayerCount = 0;
            RefreshLayerCacheIfNeeded();
            if (layers != null)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    if (layers[i] != null && IsDanmakuLayer(layers[i].name))
                    {
                        danmakuLayerCount++;
                    }
                }
            }

            float bgStart = revealInitialDelaySeconds;
            float actorSequenceStart = bgStart + bgFadeSeconds + actorStartDelaySeconds;
            float danmakuOpeningStart = ResolveActorRevealEndSeconds(actorSequenceStart) + danmakuStartDelaySeconds;
            float danmakuFinalStart = danmakuOpeningStart + Mathf.Max(0, danmakuLayerCount - 1) * danmakuStaggerSeconds;
            return danmakuFinalStart + danmakuFadeSeconds;
        }

        private float ResolveActorRevealEndSeconds(float actorSequenceStart)
        {
            float bossEnd = ResolveActorStart(actorSequenceStart, bossRevealOrder, bossDelaySeconds) +
                Mathf.Max(0.01f, bossFadeSeconds);
            float enemyEnd = ResolveActorStart(actorSequenceStart, enemyRevealOrder, enemyDelaySeconds) +
                Mathf.Max(0.01f, enemyFadeSeconds);
            float playerEnd = ResolveActorStart(actorSequenceStart, playerRevealOrder, playerDelaySeconds) +
                Mathf.Max(0.01f, playerFadeSeconds);
            // Fade times are floored at 0.01 as in the per-layer path. Including
            // actorSequenceStart keeps the result from falling before the sequence starts.
            return Mathf.Max(Mathf.Max(Mathf.Max(actorSequenceStart, bossEnd), enemyEnd), playerEnd);
        }

        private bool TryResolveActorRevealTiming(string layerName, float actorSequenceStart, out float start, out float fade)
        {
            if (IsBossLayer(layerName))
            {
                start = ResolveActorStart(actorSequenceStart, bossRevealOrder, bossDelaySeconds);
                fade = Mathf.Max(0.01f, bossFadeSeconds);
                return true;
            }

            if (IsEnemyLayer(layerName))
            {
                start = ResolveActorStart(actorSequenceStart, enemyRevealOrder, enemyDelaySeconds);
                fade = Mathf.Max(0.01f, enemyFadeSeconds);
                return true;
            }

            if (IsPlayerLayer(layerName))
            {
                start = ResolveActorStart(actorSequenceStart, playerRevealOrder, playerDelaySeconds);
                fade = Mathf.Max(0.01f, playerFadeSeconds);
                return true;
            }

            // Placeholder outputs; ApplyTimedReveal ignores them when this returns false.
            start = actorSequenceStart;
            fade = 0.01f;
            return false;
        }

        private float ResolveActorStart(float actorSequenceStart, int order, float delaySeconds)
        {
            // Negative orders and delays are clamped to zero, so no actor starts before the
            // sequence.
            return actorSequenceStart +
                Mathf.Max(0, order) * actorOrderStepDelaySeconds +
                Mathf.Max(0f, delaySeconds);
        }

        private static bool IsActorLayer(string layerName)
        {
            return IsBossLayer(layerName) || IsEnemyLayer(layerName) || IsPlayerLayer(layerName);
        }

        private static bool IsBossLayer(string layerName)
        {
            // The match is ordinal and case-sensitive: "BOSS" and "Boss" match, but "boss" does
            // not.
            return ContainsOrdinal(layerName, "BOSS") || ContainsOrdinal(layerName, "Boss");
        }

        private static bool IsEnemyLayer(string layerName)
        {
            return ContainsOrdinal(layerName, "Enemy");
        }

        private static bool IsPlayerLayer(string layerName)
        {
            return ContainsOrdinal(layerName, "Player");
        }

        private static bool IsDanmakuLayer(string layerName)
        {
            return ContainsOrdinal(layerName, "Danmaku");
        }

        private static bool ContainsOrdinal(string source, string value)
        {
            // Null or empty names never match, which also covers the empty name given to null
            // layers during sorting.
            return !string.IsNullOrEmpty(source) && source.IndexOf(value, System.StringComparison.Ordinal) >= 0;
        }

        private Vector2 NormalizePointer(Vector2 pointer)
        {
            // Clamps before and after inversion, so the result always stays within [-1, 1].
            pointer = ClampPointer(pointer);
            if (invertX)
            {
                pointer.x = -pointer.x;
            }

            if (invertY)
            {
                pointer.y = -pointer.y;
            }

            return ClampPointer(pointer);
        }

        private static Vector2 ClampPointer(Vector2 pointer)
        {
            pointer.x = Mathf.Clamp(pointer.x, -1f, 1f);
            pointer.y = Mathf.Clamp(pointer.y, -1f, 1f);
            return pointer;
        }

        private void ApplyPointer(Vector2 pointer, bool immediate, float lerpFactor)
        {
            RefreshLayerCacheIfNeeded();
            if (layers == null)
            {
                return;
            }

            currentPointer = immediate
                ? pointer
                : Vector2.Lerp(currentPointer, pointer, Mathf.Clamp01(lerpFactor));
            hasPointer = true;

            Camera camera = ResolveCamera();
            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null)
                {
                    layers[i].Apply(currentPointer, camera, immediate, 1f);
                }
            }
        }

        private void RefreshLayerCacheIfNeeded()
        {
            if (!layerCacheDirty && layers != null)
            {
                return;
            }

            RefreshLayers();
        }

        /// <summary>
        /// Insertion sort that keeps the original child order within a group. The result is
        /// background, then actors, then danmaku, with danmaku ordered by ascending
        /// FitScaleMultiplier. Null entries sort as background.
        /// </summary>
        private static void SortLayersForTimedReveal(TitleParallaxLayer[] target)
        {
            if (target == null || target.Length <= 1)
            {
                return;
            }

            for (int i = 1; i < target.Length; i++)
            {
                TitleParallaxLayer incoming = target[i];
                float incomingFit = incoming != null ? incoming.FitScaleMultiplier : 0f;
                int j = i - 1;
                while (j >= 0 && ShouldMoveAfter(target[j], incoming, incomingFit))
                {
                    target[j + 1] = target[j];
                    j--;
                }

                target[j + 1] = incoming;
            }
        }

        private static bool ShouldMoveAfter(TitleParallaxLayer current, TitleParallaxLayer incoming, float incomingFit)
        {
            string currentName = current != null ? current.name : string.Empty;
            string incomingName = incoming != null ? incoming.name : string.Empty;
            int currentGroup = ResolveRevealGroup(currentName);
            int incomingGroup = ResolveRevealGroup(incomingName);
            if (currentGroup != incomingGroup)
            {
                // A higher group shifts right past a lower one, so the lower group ends up first.
                return currentGroup > incomingGroup;
            }

            // Only danmaku layers are ordered by fit; a larger multiplier moves later. Equal
            // values keep their order.
            if (incomingGroup == 2)
            {
                float currentFit = current != null ? current.FitScaleMultiplier : 0f;
                return currentFit > incomingFit;
            }

            return false;
        }

        private static int ResolveRevealGroup(string layerName)
        {
            if (IsDanmakuLayer(layerName))
            {
                return 2;
            }

            return IsActorLayer(layerName) ? 1 : 0;
        }

        private Camera ResolveCamera()
        {
            if (targetCamera != null)
            {
                return targetCamera;
            }

            // The result is written into the serialized field, so the lookup runs only until a
            // camera is found. It tries Camera.main, then the first Camera object found.
            targetCamera = Camera.main;
            if (targetCamera == null)
            {
                targetCamera = FindFirstObjectByType<Camera>();
            }

            return targetCamera;
        }

        private bool IsEditModeRevealPreviewEnabled()
        {
            return false;
        }
    }
}
