/*
 * Keeps the play area, the projectile despawn bounds and the side picture-in-picture (PiP) panel
 * in step with the background sprite and the camera view. TrySync runs on every LateUpdate and on
 * forced calls from the public methods. It measures the background in world units, clips that
 * rectangle to the camera view, and writes it to the stage timeline data. It then fits the
 * projectile mask, the backfill, the PiP frame, the boss portrait and the portrait mask to that
 * result, and skips the work when none of its inputs has changed. Boss state arrives through
 * UpdateBossPipPortrait and UpdateBossBackgroundTransition. These pick a still portrait, which a
 * sprite or video loop can replace, and latch a one-time low-HP background swap with a fading
 * screen flash. A preview override can replace the background sprite while sizing keeps following
 * the sprite it replaced.
 */
using System;
using Game.Data;
using Game.Controllers;
using UnityEngine;
using UnityEngine.Video;

namespace Game.Systems
{
    /// <summary>
    /// Binds spawn/despawn bounds to normalized background width and world-edge container positioning.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class PlayAreaBackgroundSync : MonoBehaviour
    {
        /// <summary>
        /// Receives the play area and despawn bounds. While it is null, TrySync returns at once, so
        /// no bounds, masks, frame or portrait layout are updated.
        /// </summary>
        [SerializeField] private StageTimelineData stageTimelineData;
        /// <summary>
        /// Its sprite and transform define the play area. When empty, Reset, Awake and OnValidate
        /// fill it from the SpriteRenderer on this object.
        /// </summary>
        [SerializeField] private SpriteRenderer backgroundRenderer;
        /// <summary>
        /// If no low-HP sprite is assigned, crossing the threshold still latches the trigger,
        /// starts the flash and swaps the backfill sprite. Only the background sprite stays as it
        /// is.
        /// </summary>
        [Header("Optional Boss Low HP Background Transition")]
        [SerializeField] private Sprite lowHpBackgroundSprite;
        /// <summary>
        /// Compared with the boss HP after both are clamped to 0..1, using &lt;=. With 0.3, the
        /// swap happens at exactly 30% HP or below.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float lowHpBackgroundThreshold = 0.3f;
        /// <summary>
        /// The alpha of this color is the opacity at the start of the flash. OnGUI scales it
        /// linearly down to zero as the flash runs out.
        /// </summary>
        [SerializeField] private Color lowHpFlashColor = new Color(1f, 1f, 1f, 0.72f);
        /// <summary>
        /// ActivateLowHpBackground also clamps the duration to at least 0.01 when it starts the
        /// flash, so the countdown is never zero at start.
        /// </summary>
        [Min(0.01f)]
        [SerializeField] private float lowHpFlashDuration = 0.24f;
        /// <summary>
        /// When left empty, Awake and ResolveCamera fill this from Camera.main. ResolveCamera keeps
        /// retrying while it is still null.
        /// </summary>
        [Header("Optional Layout Sync")]
        [SerializeField] private Camera targetCamera;
        /// <summary>
        /// Paddings widen the despawn rectangle beyond the visible play area on each side. With 1.5
        /// and a play area from -4.8 to 4.8, projectiles despawn outside -6.3 to 6.3. Negative
        /// values are treated as zero.
        /// </summary>
        [Header("Projectile Visibility / Despawn")]
        [Min(0f)]
        [SerializeField] private float projectileDespawnPaddingX = 1.5f;
        [Min(0f)]
        [SerializeField] private float projectileDespawnPaddingY = 1.5f;
        /// <summary>
        /// The mask is created only in play mode, and only when projectileVisualMask is unassigned.
        /// Otherwise the projectile mask stays absent and projectiles are told it is inactive.
        /// </summary>
        [SerializeField] private bool createRuntimeProjectileVisualMask = true;
        /// <summary>
        /// SyncProjectileVisualMask can only widen the mask's sorting range. The back order is
        /// capped at -128 or lower and the front order raised to 256 or higher.
        /// </summary>
        [SerializeField] private int projectileMaskBackSortingOrder = -128;
        [SerializeField] private int projectileMaskFrontSortingOrder = 256;
        /// <summary>
        /// Stretched over the whole camera view at backfillZ, and its sorting order is forced to
        /// -1000 or lower so it draws behind the rest.
        /// </summary>
        [SerializeField] private SpriteRenderer backfillRenderer;
        [SerializeField] private Sprite lowHpBackfillSprite;
        /// <summary>
        /// A single stretched frame sprite, used only when any of the eight nine-slice renderers
        /// below is missing.
        /// </summary>
        [SerializeField] private SpriteRenderer pipFrameRenderer;
        [SerializeField] private SpriteMask projectileVisualMask;
        /// <summary>
        /// The nine-slice layout is used only when all eight of these renderers are assigned, and
        /// it is drawn only when all of them have sprites with a positive size.
        /// </summary>
        [Header("Optional PiP Frame 9-Slice")]
        [SerializeField] private SpriteRenderer pipFrameUpperLeft;
        [SerializeField] private SpriteRenderer pipFrameUpperRight;
        [SerializeField] private SpriteRenderer pipFrameUnderLeft;
        [SerializeField] private SpriteRenderer pipFrameUnderRight;
        [SerializeField] private SpriteRenderer pipFrameAbove;
        [SerializeField] private SpriteRenderer pipFrameUnder;
        [SerializeField] private SpriteRenderer pipFrameLeft;
        [SerializeField] private SpriteRenderer pipFrameRight;
        /// <summary>
        /// The still or looping boss portrait shown inside the PiP panel. While null,
        /// UpdateBossPipPortrait clears the boss state and stops any loop.
        /// </summary>
        [SerializeField] private SpriteRenderer pipBossRenderer;
        /// <summary>
        /// Created as a hidden child in play mode when unassigned and createRuntimePipBossMask is
        /// set. It clips the portrait to the panel minus a one-pixel inset.
        /// </summary>
        [SerializeField] private SpriteMask pipBossMask;
        [SerializeField] private bool createRuntimePipBossMask = true;
        /// <summary>
        /// The fraction removed from both panel dimensions when fitting a still portrait. With 0.04
        /// the portrait fits into 96% of the panel width and height. It is ignored while a loop
        /// clip is active.
        /// </summary>
        [Range(0f, 0.4f)]
        [SerializeField] private float pipBossPadding = 0.04f;
        /// <summary>
        /// The Z position given to the backfill. The PiP frame, the portrait and its mask use Z 0.
        /// </summary>
        [SerializeField] private float backfillZ = 1f;
        /// <summary>
        /// Together with angerHpThreshold, this splits boss HP into three emotion bands. If the two
        /// are in the wrong order, ResolveBossPipEmotion swaps them.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float sadSmileHpThreshold = 0.7f;
        [Range(0f, 1f)]
        [SerializeField] private float angerHpThreshold = 0.3f;
        /// <summary>
        /// Any of these can be left empty. The resolvers fall back to sibling poses, then to the
        /// portrait sprite the renderer had first, then to its current sprite.
        /// </summary>
        [Header("Optional Boss PiP Portraits")]
        [SerializeField] private Sprite sittingStraightPortrait;
        [SerializeField] private Sprite sittingSmirkPortrait;
        [SerializeField] private Sprite floatingSadSmilePortrait;
        [SerializeField] private Sprite floatingNormalPortrait;
        [SerializeField] private Sprite floatingAngerPortrait;
        [SerializeField] private Sprite floatingSadSmileSpellPortrait;
        [SerializeField] private Sprite floatingNormalSpellPortrait;
        [SerializeField] private Sprite floatingAngerSpellPortrait;
        /// <summary>
        /// When disabled, SelectBossPipLoopClip always returns null and only still portraits are
        /// shown.
        /// </summary>
        [Header("Optional Boss PiP Loop Animation")]
        [SerializeField] private bool enableBossPipLoopAnimation = true;
        /// <summary>
        /// Used when a clip's framesPerSecond is not positive, or when no clip is given.
        /// </summary>
        [Min(0.1f)]
        [SerializeField] private float defaultBossPipLoopFps = 12f;
        /// <summary>
        /// A clip applies to a portrait only when its fallbackSprite is the same sprite reference
        /// as the resolved still portrait. When several clips match, one is drawn at random by
        /// weight.
        /// </summary>
        [SerializeField] private BossPipLoopClip[] bossPipLoopClips = Array.Empty<BossPipLoopClip>();

        /// <summary>
        /// lastPosition through lastSprite hold the inputs of the last full TrySync, so an unforced
        /// call can return early when none of them has moved.
        /// </summary>
        private Vector3 lastPosition;
        private Vector3 lastLossyScale;
        private Vector3 lastCameraPosition;
        private float lastCameraSize;
        private float lastCameraAspect;
        private float lastProjectileDespawnPaddingX;
        private float lastProjectileDespawnPaddingY;
        /// <summary>
        /// Set to null by ResetCachedSpriteState, which makes the next unforced TrySync see a
        /// change and do a full sync.
        /// </summary>
        private Sprite lastSprite;
        /// <summary>
        /// The first non-null background sprite seen. Because every cache call checks for null
        /// first, low-HP and preview swaps never overwrite it.
        /// </summary>
        private Sprite defaultBackgroundSprite;
        private Sprite defaultBackfillSprite;
        /// <summary>
        /// The sprite that was shown before the first preview override. Sizing keeps using it while
        /// the override is active, and clearing the override restores it.
        /// </summary>
        private Sprite previewOverrideOriginalSprite;
        private Sprite previewOverrideSprite;
        private bool previewBackgroundOverrideActive;
        private Sprite fallbackBossPortraitSprite;
        /// <summary>
        /// False until a portrait has been resolved for an active boss. The equality check in
        /// UpdateBossPipPortrait only trusts the current presentation, emotion and pose when this
        /// is set.
        /// </summary>
        private bool hasBossPipState;
        private BossPipPresentation currentBossPipPresentation = BossPipPresentation.Sitting;
        private BossPipEmotion currentBossPipEmotion;
        private BossData.BossPipMobPose currentBossPipMobPose;
        /// <summary>
        /// Latched by ActivateLowHpBackground so the swap and flash happen once per battle.
        /// Resetting the battle and setting or clearing a preview override clear it.
        /// </summary>
        private bool lowHpBackgroundTriggered;
        /// <summary>
        /// Seconds of flash left, counting down to zero. Zero means no flash is drawn.
        /// </summary>
        private float lowHpFlashElapsed;
        private Vector3 cachedBackgroundCenter;
        private float cachedBackgroundWidth;
        private float cachedBackgroundHeight;
        /// <summary>
        /// The loop clip chosen for the current still portrait. Null means the portrait is shown as
        /// a plain still sprite.
        /// </summary>
        private BossPipLoopClip activeBossPipLoopClip;
        private Sprite activeBossPipStillSprite;
        private int activeBossPipLoopFrameIndex;
        private float activeBossPipLoopFrameTimer;
        /// <summary>
        /// The widest frame or video of the active clip in world units. Every frame is scaled
        /// against this one width, so a frame change does not resize the portrait.
        /// </summary>
        private float activeBossPipClipFitSpriteWidth;
        /// <summary>
        /// Set while the one-shot frameInFrames sprites are playing. TickBossPipLoopAnimation
        /// clears it when it moves on to the loop frames.
        /// </summary>
        private bool activeBossPipFrameInActive;
        /// <summary>
        /// Set while the frame-in video is playing. OnBossPipVideoLoopPointReached uses it to
        /// switch to the looping clip once.
        /// </summary>
        private bool activeBossPipVideoFrameInActive;
        /// <summary>
        /// The video player, quad renderer, mesh, material and render texture are created lazily by
        /// the Resolve and Ensure methods. ReleaseBossPipVideoResources frees the texture, material
        /// and mesh.
        /// </summary>
        private VideoPlayer runtimeBossPipVideoPlayer;
        private MeshRenderer runtimeBossPipVideoRenderer;
        private MeshFilter runtimeBossPipVideoMeshFilter;
        private Material runtimeBossPipVideoMaterial;
        private RenderTexture runtimeBossPipVideoTexture;
        /// <summary>
        /// While set, portrait changes show the still sprite without a loop clip, and the video
        /// player is paused.
        /// </summary>
        private bool bossPipAnimationPaused;
        /// <summary>
        /// A 1×1 white sprite shared by every instance as the shape of the PiP boss mask. It is
        /// created once on first use.
        /// </summary>
        private static Sprite sharedRuntimeRectMaskSprite;

        /// <summary>
        /// One optional animation variant for a still portrait. It can be driven by sprite frames
        /// or by video clips, each with an optional one-shot frame-in part before the loop.
        /// </summary>
        [Serializable]
        private sealed class BossPipLoopClip
        {
            [Tooltip("The still portrait this loop replaces. Missing frames fall back to this sprite.")]
            public Sprite fallbackSprite;
            [Tooltip("Optional WebM clip used instead of PNG loop frames when assigned.")]
            public VideoClip videoClip;
            [Tooltip("Optional WebM clip played once before videoClip when assigned.")]
            public VideoClip frameInVideoClip;
            [Tooltip("Frame rate for frame-in playback. Uses loop FPS when unset or invalid.")]
            [Min(0f)]
            public float frameInFramesPerSecond;
            [Tooltip("Offset from the PiP panel center, in panel-size units. X=0.1 moves 10% of panel width right.")]
            public Vector2 positionOffsetNormalized;
            [Tooltip("Preassigned animation frames. Runtime never scans folders or loads these by path.")]
            public Sprite[] frames = Array.Empty<Sprite>();
            [Tooltip("Optional one-shot frame-in frames played before this loop variant. Runtime never scans folders or loads these by path.")]
            public Sprite[] frameInFrames = Array.Empty<Sprite>();
            [Min(0.1f)]
            public float framesPerSecond = 12f;
            /// <summary>
            /// The relative chance among the clips that match the same portrait. Negative values
            /// count as zero, and if every matching clip sums to zero, one is picked uniformly.
            /// </summary>
            [Min(0f)]
            public float randomWeight = 1f;
            /// <summary>
            /// Applies to the sprite frames only. When false, playback stops on the last frame; the
            /// loop video always loops.
            /// </summary>
            public bool loop = true;
            /// <summary>
            /// Multiplies the width-based scale of the portrait, or of the video quad, while this
            /// clip is active.
            /// </summary>
            [Min(0.01f)]
            public float displayScaleMultiplier = 1f;
        }

        /// <summary>
        /// Sitting is used for mob phases, and the two floating variants for normal and spell-card
        /// phases.
        /// </summary>
        private enum BossPipPresentation
        {
            Sitting,
            Floating,
            FloatingSpell
        }

        /// <summary>
        /// Ordered from highest to lowest boss HP band: above the sad-smile threshold, between the
        /// two thresholds, and at or below the anger threshold.
        /// </summary>
        private enum BossPipEmotion
        {
            SadSmile,
            Normal,
            Anger
        }

        /// <summary>
        /// Because lastSprite starts as null, this unforced call still does a full sync whenever
        /// the renderer has a sprite and timeline data is assigned.
        /// </summary>
        private void Reset()
        {
            backgroundRenderer = GetComponent<SpriteRenderer>();
            TrySync(force: false);
        }

        /// <summary>
        /// The defaults must be cached here, before any low-HP or preview swap can run. Otherwise a
        /// swapped-in sprite would be cached as the default and restores would bring back the wrong
        /// sprite.
        /// </summary>
        private void Awake()
        {
            if (backgroundRenderer == null) backgroundRenderer = GetComponent<SpriteRenderer>();
            if (targetCamera == null) targetCamera = Camera.main;
            CacheDefaultBackgroundSprite();
            CacheDefaultBackfillSprite();
            CacheFallbackBossPortraitSprite();
            ResetLowHpFlash();
        }

        /// <summary>
        /// OnDisable stops the video, so a clip that was active when the component was disabled is
        /// started again here, unless animation is paused.
        /// </summary>
        private void OnEnable()
        {
            CacheFallbackBossPortraitSprite();
            TrySync(force: true);
            if (activeBossPipLoopClip != null && !bossPipAnimationPaused)
            {
                TryStartBossPipVideoPlayback(activeBossPipLoopClip, activeBossPipStillSprite);
            }
        }

        /// <summary>
        /// Turns off the projectile mask flag, then puts the portrait renderer back to unmasked and
        /// visible. This undoes what SyncBossPipMask and the video start set.
        /// </summary>
        private void OnDisable()
        {
            StopBossPipVideoPlayback();
            PooledProjectile.SetPlayAreaVisualMaskActive(false);
            if (pipBossRenderer != null)
            {
                pipBossRenderer.maskInteraction = SpriteMaskInteraction.None;
                pipBossRenderer.enabled = true;
            }
        }

        /// <summary>
        /// The runtime video texture, material and mesh are hidden, unsaved objects, so they are
        /// destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseBossPipVideoResources();
        }

        /// <summary>
        /// In edit mode the forced sync makes inspector changes to bounds, paddings or renderers
        /// show at once. In play mode, LateUpdate picks up the changes through the dirty check.
        /// </summary>
        private void OnValidate()
        {
            if (backgroundRenderer == null)
            {
                backgroundRenderer = GetComponent<SpriteRenderer>();
            }

            CacheDefaultBackgroundSprite();
            CacheDefaultBackfillSprite();
            CacheFallbackBossPortraitSprite();

            if (!Application.isPlaying)
            {
                TrySync(force: true);
            }
        }

        /// <summary>
        /// The animation ticks before the sync. The TrySync dirty check never looks at the portrait
        /// sprite; while a loop clip with a positive fit width is active, the portrait scale
        /// depends only on that width, so frame swaps need no new layout.
        /// </summary>
        private void LateUpdate()
        {
            if (!bossPipAnimationPaused)
            {
                TickBossPipLoopAnimation(Time.deltaTime);
            }

            TrySync(force: false);
            TickLowHpFlash();
        }

        /// <summary>
        /// Pausing keeps the current frame. Resuming a still portrait calls ApplyBossPipPortrait
        /// again, so a loop clip can be chosen that was skipped while paused.
        /// </summary>
        public void SetBossPipAnimationPaused(bool paused)
        {
            bool wasPaused = bossPipAnimationPaused;
            bossPipAnimationPaused = paused;

            // The player is only touched while the video quad is visible, so a pause during
            // sprite-frame playback does not start a stopped player.
            if (runtimeBossPipVideoPlayer != null &&
                runtimeBossPipVideoRenderer != null &&
                runtimeBossPipVideoRenderer.enabled)
            {
                if (paused)
                {
                    runtimeBossPipVideoPlayer.Pause();
                }
                else
                {
                    runtimeBossPipVideoPlayer.Play();
                }
            }

            if (wasPaused && !paused && hasBossPipState && activeBossPipLoopClip == null)
            {
                // Resume static portraits immediately; video playback (if any) is resumed via VideoPlayer.Play.
                ApplyBossPipPortrait(currentBossPipPresentation, currentBossPipEmotion, currentBossPipMobPose);
            }
        }

        /// <summary>
        /// Draws the low-HP flash as a full-screen tinted quad on top of the scene. Only in play
        /// mode, and only while time is left.
        /// </summary>
        private void OnGUI()
        {
            if (!Application.isPlaying || lowHpFlashElapsed <= 0f || lowHpFlashDuration <= 0f)
            {
                return;
            }

            // The alpha falls linearly with the time left. With a duration of 0.24 and 0.12 left,
            // alpha is 0.5, so a color alpha of 0.72 is drawn at 0.36.
            float alpha = Mathf.Clamp01(lowHpFlashElapsed / Mathf.Max(0.01f, lowHpFlashDuration));
            Color previousColor = GUI.color;
            Color flashColor = lowHpFlashColor;
            flashColor.a *= alpha;
            GUI.color = flashColor;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            // GUI.color is global IMGUI state, so it is restored to keep other OnGUI drawing
            // untinted.
            GUI.color = previousColor;
        }

        /// <summary>
        /// Recomputes the play area from the background and the camera and pushes it to every
        /// dependent. The early return avoids this work when nothing it reads has changed, unless
        /// force is set.
        /// </summary>
        private void TrySync(bool force = false)
        {
            if (stageTimelineData == null || backgroundRenderer == null)
            {
                return;
            }

            Sprite displaySprite = backgroundRenderer.sprite;
            if (displaySprite == null)
            {
                return;
            }

            // During a preview override, the size comes from the sprite that was replaced. The
            // play area therefore keeps its size while the previewed image is shown.
            Sprite syncReferenceSprite = ResolveSyncReferenceSprite(displaySprite);

            Transform t = backgroundRenderer.transform;
            Vector3 pos = t.position;
            Vector3 scale = t.lossyScale;

            Camera cam = ResolveCamera();
            Vector3 camPos = Vector3.zero;
            float camSize = 0f;
            float camAspect = 0f;
            bool hasCamera = cam != null;
            if (hasCamera)
            {
                camPos = cam.transform.position;
                camSize = cam.orthographicSize;
                camAspect = cam.aspect;
            }

            // The camera inputs are compared only when a camera exists. The Approximately checks
            // keep float noise in paddings, size or aspect from causing a resync every frame.
            if (!force
                && lastSprite == displaySprite
                && lastPosition == pos
                && lastLossyScale == scale
                && Mathf.Approximately(lastProjectileDespawnPaddingX, projectileDespawnPaddingX)
                && Mathf.Approximately(lastProjectileDespawnPaddingY, projectileDespawnPaddingY)
                && (!hasCamera
                    || (lastCameraPosition == camPos
                        && Mathf.Approximately(lastCameraSize, camSize)
                        && Mathf.Approximately(lastCameraAspect, camAspect))))
            {
                return;
            }

            // The content rectangle is centered on the transform position. For a 1920×1080 px
            // sprite at 100 ppu with a scale of 0.5, it is 9.6×5.4 world units, or -4.8..4.8 by
            // -2.7..2.7 around the origin.
            Rect rect = syncReferenceSprite.rect;
            float spriteWidthInUnits = rect.width / syncReferenceSprite.pixelsPerUnit;
            float spriteHeightInUnits = rect.height / syncReferenceSprite.pixelsPerUnit;

            // Abs keeps a mirrored (negative) scale from producing negative widths, which would
            // flip left and right.
            float worldWidth = spriteWidthInUnits * Mathf.Abs(scale.x);
            float worldHeight = spriteHeightInUnits * Mathf.Abs(scale.y);

            float halfWidth = worldWidth * 0.5f;
            float halfHeight = worldHeight * 0.5f;
            float centerX = pos.x;
            float centerY = pos.y;

            float contentLeft = centerX - halfWidth;
            float contentRight = centerX + halfWidth;
            float contentBottom = centerY - halfHeight;
            float contentTop = centerY + halfHeight;
            cachedBackgroundCenter = pos;
            cachedBackgroundWidth = worldWidth;
            cachedBackgroundHeight = worldHeight;

            float layoutLeft = contentLeft;
            float layoutRight = contentRight;
            float layoutBottom = contentBottom;
            float layoutTop = contentTop;

            // The play area is the overlap of the background and the camera view. Without a
            // camera, or if the bounds lookup fails, the full background rectangle is used.
            if (PlayAreaLayoutUtility.TryGetCameraWorldBounds(
                    cam,
                    out float viewLeft,
                    out float viewRight,
                    out float viewBottom,
                    out float viewTop))
            {
                layoutLeft = Mathf.Max(contentLeft, viewLeft);
                layoutRight = Mathf.Min(contentRight, viewRight);
                layoutBottom = Mathf.Max(contentBottom, viewBottom);
                layoutTop = Mathf.Min(contentTop, viewTop);

                // With no overlap, the rectangle shrinks to a line inside the view. With content
                // at 10..12 and a view at -5..5, the midpoint 11 clamps to 5, so left and right
                // both become 5.
                if (layoutRight <= layoutLeft)
                {
                    layoutLeft = layoutRight = Mathf.Clamp((contentLeft + contentRight) * 0.5f, viewLeft, viewRight);
                }
                if (layoutTop <= layoutBottom)
                {
                    layoutBottom = layoutTop = Mathf.Clamp((contentBottom + contentTop) * 0.5f, viewBottom, viewTop);
                }
            }

            stageTimelineData.SetPlayAreaBounds(
                layoutLeft,
                layoutRight,
                layoutBottom,
                layoutTop);
            // The despawn box is the play area grown by the non-negative paddings. Layout
            // -4.8..4.8 with a padding of 1.5 gives -6.3..6.3.
            stageTimelineData.SetProjectileDespawnBounds(
                layoutLeft - Mathf.Max(0f, projectileDespawnPaddingX),
                layoutRight + Mathf.Max(0f, projectileDespawnPaddingX),
                layoutBottom - Mathf.Max(0f, projectileDespawnPaddingY),
                layoutTop + Mathf.Max(0f, projectileDespawnPaddingY));
            // The mask takes its shape from the displayed sprite, which may be a preview, but is
            // stretched to the layout rectangle taken from the reference sprite.
            SyncProjectileVisualMask(displaySprite, layoutLeft, layoutRight, layoutBottom, layoutTop);
            // The right edge of the play area becomes the left edge of the PiP strip. The strip
            // fills the view to its right at full view height.
            SyncLayoutWithCamera(cam, layoutRight);

            // The snapshot is taken only after a sync has finished. An early return for a missing
            // sprite or missing data leaves the old values, so the next call tries again.
            lastSprite = displaySprite;
            lastPosition = pos;
            lastLossyScale = scale;
            lastCameraPosition = camPos;
            lastCameraSize = camSize;
            lastCameraAspect = camAspect;
            lastProjectileDespawnPaddingX = projectileDespawnPaddingX;
            lastProjectileDespawnPaddingY = projectileDespawnPaddingY;
        }

        /// <summary>
        /// Turns boss phase and HP into a presentation, an emotion and a pose, and restarts the
        /// portrait only when that triple changes. Without a boss, renderer or phases, it clears
        /// the state and stops any loop.
        /// </summary>
        public void UpdateBossPipPortrait(BossData bossConfig, int phaseIndex, float bossHpNormalized, bool hasActiveBoss)
        {
            CacheFallbackBossPortraitSprite();

            if (pipBossRenderer == null || bossConfig == null || !hasActiveBoss || bossConfig.PhaseCount <= 0)
            {
                hasBossPipState = false;
                StopBossPipLoopAnimation();
                return;
            }

            // An out-of-range phase index is clamped. With 3 phases, an index of 7 uses phase 2
            // and -1 uses phase 0.
            int safePhaseIndex = Mathf.Clamp(phaseIndex, 0, bossConfig.PhaseCount - 1);
            BossData.PhaseData phase = bossConfig.GetPhase(safePhaseIndex);
            BossPipPresentation presentation = ResolveBossPipPresentation(phase);
            BossPipEmotion emotion = ResolveBossPipEmotion(bossHpNormalized);
            BossData.BossPipMobPose mobPose = phase.mobPhasePipPose;
            // Returning early when nothing changed keeps the random clip choice and the playback
            // position. Calling this every frame does not restart the animation.
            if (hasBossPipState
                && currentBossPipPresentation == presentation
                && currentBossPipEmotion == emotion
                && currentBossPipMobPose == mobPose)
            {
                return;
            }

            currentBossPipPresentation = presentation;
            currentBossPipEmotion = emotion;
            currentBossPipMobPose = mobPose;
            hasBossPipState = true;
            ApplyBossPipPortrait(presentation, emotion, mobPose);
        }

        /// <summary>
        /// Call this each frame with the boss HP. The low-HP swap happens at most once, and losing
        /// the boss resets the background. The default sprite is cached first so there is something
        /// to restore.
        /// </summary>
        public void UpdateBossBackgroundTransition(float bossHpNormalized, bool hasActiveBoss, float deltaTime)
        {
            CacheDefaultBackgroundSprite();
            if (backgroundRenderer == null)
            {
                return;
            }

            if (!hasActiveBoss)
            {
                ResetBattleBackgroundState();
                return;
            }

            // The latch makes the swap fire once. HP rising back above the threshold does not undo
            // it; only ResetBattleBackgroundState or a preview change does.
            if (!lowHpBackgroundTriggered
                && Mathf.Clamp01(bossHpNormalized) <= Mathf.Clamp01(lowHpBackgroundThreshold))
            {
                ActivateLowHpBackground();
            }
        }

        /// <summary>
        /// Clears the latch and the flash, and restores the background and backfill sprites. While
        /// a preview is active, the preview sprite is restored instead of the default.
        /// </summary>
        public void ResetBattleBackgroundState()
        {
            lowHpBackgroundTriggered = false;
            ResetLowHpFlash();
            RestoreDefaultBackgroundSprite();
            RestoreDefaultBackfillSprite();
            TrySync(force: true);
        }

        /// <summary>
        /// Shows a different background without changing the play area, because TrySync keeps
        /// sizing from the sprite that was replaced. A null sprite is ignored.
        /// </summary>
        public void SetPreviewBackgroundOverride(Sprite sprite)
        {
            if (backgroundRenderer == null || sprite == null)
            {
                return;
            }

            CacheDefaultBackgroundSprite();
            // The original sprite is captured only on the first override. Stacked overrides still
            // restore the sprite shown before the first one.
            if (!previewBackgroundOverrideActive)
            {
                previewOverrideOriginalSprite = backgroundRenderer.sprite;
            }

            previewBackgroundOverrideActive = true;
            previewOverrideSprite = sprite;
            // Clearing the latch lets the low-HP swap happen again, on top of the preview
            // background.
            lowHpBackgroundTriggered = false;
            ResetLowHpFlash();
            backgroundRenderer.sprite = sprite;
            ResetCachedSpriteState();
            TrySync(force: true);
        }

        /// <summary>
        /// Restores the sprite captured when the override started, or the cached default if none
        /// was captured. Does nothing when no override is active.
        /// </summary>
        public void ClearPreviewBackgroundOverride()
        {
            if (!previewBackgroundOverrideActive || backgroundRenderer == null)
            {
                return;
            }

            previewBackgroundOverrideActive = false;
            lowHpBackgroundTriggered = false;
            ResetLowHpFlash();
            if (previewOverrideOriginalSprite != null)
            {
                backgroundRenderer.sprite = previewOverrideOriginalSprite;
            }
            else if (defaultBackgroundSprite != null)
            {
                backgroundRenderer.sprite = defaultBackgroundSprite;
            }

            previewOverrideOriginalSprite = null;
            previewOverrideSprite = null;
            ResetCachedSpriteState();
            TrySync(force: true);
        }

        /// <summary>
        /// Retries Camera.main on every call while no camera is set, so a camera that appears later
        /// is still picked up.
        /// </summary>
        private Camera ResolveCamera()
        {
            if (targetCamera != null) return targetCamera;
            targetCamera = Camera.main;
            return targetCamera;
        }

        /// <summary>
        /// Chooses the sprite whose size defines the play area. Without an override it is the
        /// displayed sprite; during one it is the replaced sprite, then the default, then the
        /// displayed sprite.
        /// </summary>
        private Sprite ResolveSyncReferenceSprite(Sprite displaySprite)
        {
            if (!previewBackgroundOverrideActive)
            {
                return displaySprite;
            }

            if (previewOverrideOriginalSprite != null)
            {
                return previewOverrideOriginalSprite;
            }

            if (defaultBackgroundSprite != null)
            {
                return defaultBackgroundSprite;
            }

            return displaySprite;
        }

        private void CacheDefaultBackgroundSprite()
        {
            if (defaultBackgroundSprite == null
                && backgroundRenderer != null
                && backgroundRenderer.sprite != null)
            {
                defaultBackgroundSprite = backgroundRenderer.sprite;
            }
        }

        /// <summary>
        /// Only called after UpdateBossBackgroundTransition has checked backgroundRenderer. It
        /// latches the trigger, starts the flash, swaps the sprites and forces a resync, since the
        /// new sprite may differ in size.
        /// </summary>
        private void ActivateLowHpBackground()
        {
            lowHpBackgroundTriggered = true;
            lowHpFlashElapsed = Mathf.Max(0.01f, lowHpFlashDuration);
            if (lowHpBackgroundSprite != null)
            {
                backgroundRenderer.sprite = lowHpBackgroundSprite;
            }

            ApplyLowHpBackfillSprite();
            ResetCachedSpriteState();
            TrySync(force: true);
        }

        /// <summary>
        /// Skips the assignment when the sprite is already in place, so the cached sprite state is
        /// only reset on a real change.
        /// </summary>
        private void RestoreDefaultBackgroundSprite()
        {
            if (backgroundRenderer == null)
            {
                return;
            }

            Sprite restoreSprite = previewBackgroundOverrideActive
                ? previewOverrideSprite
                : defaultBackgroundSprite;

            if (restoreSprite != null && backgroundRenderer.sprite != restoreSprite)
            {
                backgroundRenderer.sprite = restoreSprite;
                ResetCachedSpriteState();
            }
        }

        /// <summary>
        /// Like the background default, this keeps the first non-null backfill sprite so the low-HP
        /// swap can be undone.
        /// </summary>
        private void CacheDefaultBackfillSprite()
        {
            if (defaultBackfillSprite == null
                && backfillRenderer != null
                && backfillRenderer.sprite != null)
            {
                defaultBackfillSprite = backfillRenderer.sprite;
            }
        }

        private void ApplyLowHpBackfillSprite()
        {
            if (backfillRenderer != null
                && lowHpBackfillSprite != null
                && backfillRenderer.sprite != lowHpBackfillSprite)
            {
                backfillRenderer.sprite = lowHpBackfillSprite;
            }
        }

        private void RestoreDefaultBackfillSprite()
        {
            if (backfillRenderer != null
                && defaultBackfillSprite != null
                && backfillRenderer.sprite != defaultBackfillSprite)
            {
                backfillRenderer.sprite = defaultBackfillSprite;
            }
        }

        private void ResetLowHpFlash()
        {
            lowHpFlashElapsed = 0f;
        }

        private void TickLowHpFlash()
        {
            TickLowHpFlash(Time.deltaTime);
        }

        /// <summary>
        /// Counts the flash down in play mode only. Negative deltas are ignored and the value never
        /// drops below zero.
        /// </summary>
        private void TickLowHpFlash(float deltaTime)
        {
            if (!Application.isPlaying || lowHpFlashElapsed <= 0f)
            {
                return;
            }

            lowHpFlashElapsed = Mathf.Max(0f, lowHpFlashElapsed - Mathf.Max(0f, deltaTime));
        }

        /// <summary>
        /// Forces the next TrySync to run in full, even when the new sprite happens to equal the
        /// cached one.
        /// </summary>
        private void ResetCachedSpriteState()
        {
            lastSprite = null;
        }

        /// <summary>
        /// Remembers the portrait the renderer started with as the last fallback for missing
        /// portrait assets.
        /// </summary>
        private void CacheFallbackBossPortraitSprite()
        {
            if (fallbackBossPortraitSprite == null
                && pipBossRenderer != null
                && pipBossRenderer.sprite != null)
            {
                fallbackBossPortraitSprite = pipBossRenderer.sprite;
            }
        }

        /// <summary>
        /// Mob phases always sit, whatever their spell-card flag. Other phases float, using the
        /// spell variant when spellCardStyle is set.
        /// </summary>
        private BossPipPresentation ResolveBossPipPresentation(BossData.PhaseData phase)
        {
            if (phase.enableMobPhase)
            {
                return BossPipPresentation.Sitting;
            }

            return phase.spellCardStyle ? BossPipPresentation.FloatingSpell : BossPipPresentation.Floating;
        }

        /// <summary>
        /// With thresholds of 0.7 and 0.3: HP 0.8 gives SadSmile, 0.5 gives Normal, and 0.3 or
        /// lower gives Anger. Both bounds are inclusive toward the lower band.
        /// </summary>
        private BossPipEmotion ResolveBossPipEmotion(float bossHpNormalized)
        {
            float safeSadSmileThreshold = Mathf.Clamp01(sadSmileHpThreshold);
            float safeAngerThreshold = Mathf.Clamp01(angerHpThreshold);
            // Swapping keeps the bands in order when the inspector values are reversed. Sad-smile
            // 0.2 and anger 0.6 behave like 0.6 and 0.2.
            if (safeSadSmileThreshold < safeAngerThreshold)
            {
                float swap = safeSadSmileThreshold;
                safeSadSmileThreshold = safeAngerThreshold;
                safeAngerThreshold = swap;
            }

            float clampedHp = Mathf.Clamp01(bossHpNormalized);
            if (clampedHp <= safeAngerThreshold)
            {
                return BossPipEmotion.Anger;
            }

            if (clampedHp <= safeSadSmileThreshold)
            {
                return BossPipEmotion.Normal;
            }

            return BossPipEmotion.SadSmile;
        }

        /// <summary>
        /// Resolves the still portrait and starts its loop or still display. The forced sync then
        /// places and scales the new sprite, or the video quad, inside the panel.
        /// </summary>
        private void ApplyBossPipPortrait(
            BossPipPresentation presentation,
            BossPipEmotion emotion,
            BossData.BossPipMobPose mobPose)
        {
            if (pipBossRenderer == null)
            {
                return;
            }

            Sprite portraitSprite = ResolveBossPipSprite(presentation, emotion, mobPose);
            if (portraitSprite == null)
            {
                StopBossPipLoopAnimation();
                return;
            }

            StartBossPipLoopAnimation(portraitSprite);
            TrySync(force: true);
        }

        /// <summary>
        /// The fallback order is the pose-specific asset, then the sprite the renderer started
        /// with, then whatever the renderer shows now.
        /// </summary>
        private Sprite ResolveBossPipSprite(
            BossPipPresentation presentation,
            BossPipEmotion emotion,
            BossData.BossPipMobPose mobPose)
        {
            Sprite portrait = presentation == BossPipPresentation.Sitting
                ? ResolveSittingPortrait(mobPose)
                : ResolveFloatingPortrait(
                    emotion,
                    presentation == BossPipPresentation.FloatingSpell);
            if (portrait != null)
            {
                return portrait;
            }

            if (fallbackBossPortraitSprite != null)
            {
                return fallbackBossPortraitSprite;
            }

            return pipBossRenderer != null ? pipBossRenderer.sprite : null;
        }

        /// <summary>
        /// Smirk falls back to straight, and any other pose falls back to smirk when straight is
        /// missing. A null result lets ResolveBossPipSprite apply its own fallbacks.
        /// </summary>
        private Sprite ResolveSittingPortrait(BossData.BossPipMobPose mobPose)
        {
            if (mobPose == BossData.BossPipMobPose.SittingSmirk)
            {
                if (sittingSmirkPortrait != null)
                {
                    return sittingSmirkPortrait;
                }
            }
            else if (sittingStraightPortrait != null)
            {
                return sittingStraightPortrait;
            }

            if (mobPose != BossData.BossPipMobPose.SittingSmirk && sittingSmirkPortrait != null)
            {
                return sittingSmirkPortrait;
            }

            return mobPose == BossData.BossPipMobPose.SittingSmirk ? sittingStraightPortrait : null;
        }

        /// <summary>
        /// The spell variant is used only when it is assigned. Otherwise the normal variant for the
        /// same emotion is used, which may also be null.
        /// </summary>
        private Sprite ResolveFloatingPortrait(BossPipEmotion emotion, bool spellStyle)
        {
            Sprite normalPortrait = null;
            Sprite spellPortrait = null;

            switch (emotion)
            {
                case BossPipEmotion.SadSmile:
                    normalPortrait = floatingSadSmilePortrait;
                    spellPortrait = floatingSadSmileSpellPortrait;
                    break;
                case BossPipEmotion.Normal:
                    normalPortrait = floatingNormalPortrait;
                    spellPortrait = floatingNormalSpellPortrait;
                    break;
                case BossPipEmotion.Anger:
                    normalPortrait = floatingAngerPortrait;
                    spellPortrait = floatingAngerSpellPortrait;
                    break;
            }

            if (spellStyle && spellPortrait != null)
            {
                return spellPortrait;
            }

            return normalPortrait;
        }

        /// <summary>
        /// Picks a loop clip for the still sprite and shows its first frame, starting video when
        /// the clip has one. While paused, only the still sprite is shown.
        /// </summary>
        private void StartBossPipLoopAnimation(Sprite stillSprite)
        {
            activeBossPipStillSprite = stillSprite;
            if (bossPipAnimationPaused)
            {
                StopBossPipLoopAnimation();
                if (pipBossRenderer.sprite != stillSprite)
                {
                    pipBossRenderer.sprite = stillSprite;
                }
                return;
            }

            activeBossPipLoopClip = SelectBossPipLoopClip(stillSprite);
            activeBossPipClipFitSpriteWidth = ResolveBossPipClipFitSpriteWidth(activeBossPipLoopClip, stillSprite);
            activeBossPipLoopFrameIndex = 0;
            activeBossPipLoopFrameTimer = 0f;
            // Sprite frame-in plays only when frameInFrames has entries. The video path decides on
            // frame-in video separately.
            activeBossPipFrameInActive = activeBossPipLoopClip != null
                && activeBossPipLoopClip.frameInFrames != null
                && activeBossPipLoopClip.frameInFrames.Length > 0;
            // A video clip takes over the display. The sprite renderer is hidden and sprite-frame
            // ticking stops while the video quad is enabled.
            if (TryStartBossPipVideoPlayback(activeBossPipLoopClip, stillSprite))
            {
                return;
            }

            // Stopping the video here also re-enables the sprite renderer, which an earlier video
            // clip may have hidden.
            StopBossPipVideoPlayback();
            Sprite initialSprite = stillSprite;
            if (activeBossPipLoopClip != null
                && TryGetBossPipPlaybackFrame(
                    activeBossPipLoopClip,
                    activeBossPipFrameInActive,
                    0,
                    out Sprite firstFrame))
            {
                initialSprite = firstFrame;
            }

            if (pipBossRenderer.sprite != initialSprite)
            {
                pipBossRenderer.sprite = initialSprite;
            }
        }

        /// <summary>
        /// Clears all loop state and stops the video. The portrait keeps whatever sprite it was
        /// last showing.
        /// </summary>
        private void StopBossPipLoopAnimation()
        {
            activeBossPipLoopClip = null;
            activeBossPipStillSprite = null;
            activeBossPipLoopFrameIndex = 0;
            activeBossPipLoopFrameTimer = 0f;
            activeBossPipClipFitSpriteWidth = 0f;
            activeBossPipFrameInActive = false;
            activeBossPipVideoFrameInActive = false;
            StopBossPipVideoPlayback();
        }

        /// <summary>
        /// Draws one clip at random by weight from those valid for this still sprite. It returns
        /// null when loops are disabled, the sprite is null or no clip matches.
        /// </summary>
        private BossPipLoopClip SelectBossPipLoopClip(Sprite stillSprite)
        {
            if (!enableBossPipLoopAnimation || stillSprite == null || bossPipLoopClips == null)
            {
                return null;
            }

            float totalWeight = 0f;
            int validClipCount = 0;
            for (int i = 0; i < bossPipLoopClips.Length; i++)
            {
                BossPipLoopClip clip = bossPipLoopClips[i];
                if (!IsValidBossPipLoopClipForSprite(clip, stillSprite))
                {
                    continue;
                }

                validClipCount++;
                totalWeight += Mathf.Max(0f, clip.randomWeight);
            }

            if (validClipCount <= 0)
            {
                return null;
            }

            // When every matching weight is zero, the draw counts through the valid clips. A
            // uniformIndex of 2 returns the third valid clip in array order.
            if (totalWeight <= 0f)
            {
                int uniformIndex = UnityEngine.Random.Range(0, validClipCount);
                for (int i = 0; i < bossPipLoopClips.Length; i++)
                {
                    BossPipLoopClip clip = bossPipLoopClips[i];
                    if (!IsValidBossPipLoopClipForSprite(clip, stillSprite))
                    {
                        continue;
                    }

                    if (uniformIndex == 0)
                    {
                        return clip;
                    }

                    uniformIndex--;
                }

                return null;
            }

            // Walks the valid clips, subtracting each weight from the roll. With weights 1 and 3,
            // a roll of 2.5 drops to 1.5 and then to -1.5, so the second clip is chosen.
            float roll = UnityEngine.Random.value * totalWeight;
            for (int i = 0; i < bossPipLoopClips.Length; i++)
            {
                BossPipLoopClip clip = bossPipLoopClips[i];
                if (!IsValidBossPipLoopClipForSprite(clip, stillSprite))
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
        /// A clip must belong to this exact portrait sprite and have something to play: sprite
        /// frames or a loop video.
        /// </summary>
        private static bool IsValidBossPipLoopClipForSprite(BossPipLoopClip clip, Sprite stillSprite)
        {
            return clip != null
                && clip.fallbackSprite == stillSprite
                && ((clip.frames != null && clip.frames.Length > 0) || clip.videoClip != null);
        }

        /// <summary>
        /// Advances sprite-frame playback by the elapsed time and returns true only when the
        /// portrait sprite changed. It does nothing outside play mode or while the video quad is
        /// active.
        /// </summary>
        private bool TickBossPipLoopAnimation(float deltaTime)
        {
            BossPipLoopClip activeClip = activeBossPipLoopClip;
            if (!Application.isPlaying || pipBossRenderer == null || activeClip == null)
            {
                return false;
            }

            if (runtimeBossPipVideoRenderer != null && runtimeBossPipVideoRenderer.enabled)
            {
                return false;
            }

            Sprite[] playbackFrames = activeBossPipFrameInActive
                ? activeClip.frameInFrames
                : activeClip.frames;
            // A frame-in with no frames goes straight to the loop frames. An empty loop has
            // nothing to advance.
            if (playbackFrames == null || playbackFrames.Length == 0)
            {
                if (activeBossPipFrameInActive)
                {
                    StartBossPipLoopPlayback();
                    return true;
                }

                return false;
            }

            // At 12 fps a frame lasts about 0.083 s. A 0.2 s delta advances 2 frames and carries
            // about 0.033 s into the next tick, so slow frames skip rather than drift.
            float fps = ResolveBossPipPlaybackFps(activeClip, activeBossPipFrameInActive);
            float frameDuration = 1f / Mathf.Max(0.1f, fps);
            activeBossPipLoopFrameTimer += Mathf.Max(0f, deltaTime);
            if (activeBossPipLoopFrameTimer < frameDuration)
            {
                return false;
            }

            int advanceFrames = Mathf.FloorToInt(activeBossPipLoopFrameTimer / frameDuration);
            activeBossPipLoopFrameTimer -= advanceFrames * frameDuration;
            int candidateFrameIndex = activeBossPipLoopFrameIndex + advanceFrames;
            // Passing the end of frame-in switches to the loop frames from frame 0. Any leftover
            // time is dropped.
            if (activeBossPipFrameInActive)
            {
                if (candidateFrameIndex >= playbackFrames.Length)
                {
                    StartBossPipLoopPlayback();
                    return true;
                }
            }
            else if (activeClip.loop)
            {
                // Looping wraps the index. With 8 frames, index 7 advanced by 3 becomes 2.
                candidateFrameIndex %= playbackFrames.Length;
            }
            else if (candidateFrameIndex >= playbackFrames.Length)
            {
                // Without loop, playback holds the last frame, and later ticks return false
                // because the index stops changing.
                candidateFrameIndex = playbackFrames.Length - 1;
            }

            if (candidateFrameIndex == activeBossPipLoopFrameIndex)
            {
                return false;
            }

            activeBossPipLoopFrameIndex = candidateFrameIndex;
            Sprite nextFrame = playbackFrames[activeBossPipLoopFrameIndex];
            // A missing frame shows the still portrait, matching the fallbackSprite tooltip.
            if (nextFrame == null)
            {
                nextFrame = activeBossPipStillSprite;
            }

            if (nextFrame == null || pipBossRenderer.sprite == nextFrame)
            {
                return false;
            }

            pipBossRenderer.sprite = nextFrame;
            return true;
        }

        /// <summary>
        /// Ends frame-in and shows the first loop frame. If that frame is missing, the still sprite
        /// is shown instead.
        /// </summary>
        private void StartBossPipLoopPlayback()
        {
            activeBossPipFrameInActive = false;
            activeBossPipLoopFrameIndex = 0;
            activeBossPipLoopFrameTimer = 0f;

            if (pipBossRenderer == null || activeBossPipLoopClip == null)
            {
                return;
            }

            Sprite firstFrame = activeBossPipStillSprite;
            if (TryGetBossPipPlaybackFrame(activeBossPipLoopClip, false, 0, out Sprite loopFrame))
            {
                firstFrame = loopFrame;
            }

            if (firstFrame != null && pipBossRenderer.sprite != firstFrame)
            {
                pipBossRenderer.sprite = firstFrame;
            }
        }

        /// <summary>
        /// Starts the clip's video in play mode, creating the player and quad on first use. It
        /// returns false when there is no video, so the caller falls back to sprite frames.
        /// </summary>
        private bool TryStartBossPipVideoPlayback(BossPipLoopClip clip, Sprite stillSprite)
        {
            if (!Application.isPlaying || clip == null || clip.videoClip == null)
            {
                return false;
            }

            VideoPlayer player = ResolveBossPipVideoPlayer();
            MeshRenderer renderer = ResolveBossPipVideoRenderer();
            if (player == null || renderer == null)
            {
                return false;
            }

            // The sprite renderer is hidden but keeps the still sprite. Stopping the video
            // re-enables it, and it then shows the portrait again.
            if (pipBossRenderer != null)
            {
                pipBossRenderer.sprite = stillSprite;
                pipBossRenderer.enabled = false;
            }

            // A frame-in video plays once without looping; its end event starts the looping clip.
            // Without one, the loop clip starts looping right away.
            activeBossPipVideoFrameInActive = clip.frameInVideoClip != null;
            VideoClip videoToPlay = activeBossPipVideoFrameInActive ? clip.frameInVideoClip : clip.videoClip;
            bool loop = !activeBossPipVideoFrameInActive;
            PlayBossPipVideoClip(videoToPlay, loop, ResolveBossPipPlaybackFps(clip, activeBossPipVideoFrameInActive));
            renderer.enabled = true;
            return true;
        }

        /// <summary>
        /// The render texture is sized to the clip before being assigned. Stop comes before the
        /// clip swap so playback restarts from the beginning.
        /// </summary>
        private void PlayBossPipVideoClip(VideoClip clip, bool loop, float targetFps)
        {
            if (runtimeBossPipVideoPlayer == null || clip == null)
            {
                return;
            }

            EnsureBossPipVideoTexture(clip);
            runtimeBossPipVideoPlayer.Stop();
            runtimeBossPipVideoPlayer.clip = clip;
            runtimeBossPipVideoPlayer.isLooping = loop;
            runtimeBossPipVideoPlayer.playbackSpeed = ResolveBossPipVideoPlaybackSpeed(clip, targetFps);
            runtimeBossPipVideoPlayer.targetTexture = runtimeBossPipVideoTexture;
            runtimeBossPipVideoPlayer.Play();
        }

        /// <summary>
        /// Hides the quad and shows the sprite renderer again. The player and its objects stay
        /// allocated for reuse.
        /// </summary>
        private void StopBossPipVideoPlayback()
        {
            activeBossPipVideoFrameInActive = false;
            if (runtimeBossPipVideoPlayer != null)
            {
                runtimeBossPipVideoPlayer.Stop();
                runtimeBossPipVideoPlayer.clip = null;
            }

            if (runtimeBossPipVideoRenderer != null)
            {
                runtimeBossPipVideoRenderer.enabled = false;
            }

            if (pipBossRenderer != null)
            {
                pipBossRenderer.enabled = true;
            }
        }

        /// <summary>
        /// Unsubscribes first so a stopping player cannot call back into this component. The
        /// texture is released before being destroyed to free its GPU memory.
        /// </summary>
        private void ReleaseBossPipVideoResources()
        {
            if (runtimeBossPipVideoPlayer != null)
            {
                runtimeBossPipVideoPlayer.loopPointReached -= OnBossPipVideoLoopPointReached;
                runtimeBossPipVideoPlayer.Stop();
            }

            if (runtimeBossPipVideoTexture != null)
            {
                runtimeBossPipVideoTexture.Release();
                DestroyRuntimeObject(runtimeBossPipVideoTexture);
                runtimeBossPipVideoTexture = null;
            }

            if (runtimeBossPipVideoMaterial != null)
            {
                DestroyRuntimeObject(runtimeBossPipVideoMaterial);
                runtimeBossPipVideoMaterial = null;
            }

            if (runtimeBossPipVideoMeshFilter != null && runtimeBossPipVideoMeshFilter.sharedMesh != null)
            {
                DestroyRuntimeObject(runtimeBossPipVideoMeshFilter.sharedMesh);
            }
        }

        /// <summary>
        /// Destroy is deferred and only allowed in play mode. DestroyImmediate is used in edit
        /// mode, where this component also runs.
        /// </summary>
        private static void DestroyRuntimeObject(UnityEngine.Object target)
        {
            if (target == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(target);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(target);
            }
        }

        /// <summary>
        /// The player lives on the quad's object and renders into a texture without audio.
        /// waitForFirstFrame holds playback until a frame is ready, and skipOnDrop lets it skip
        /// frames to keep time.
        /// </summary>
        private VideoPlayer ResolveBossPipVideoPlayer()
        {
            if (runtimeBossPipVideoPlayer != null)
            {
                return runtimeBossPipVideoPlayer;
            }

            MeshRenderer renderer = ResolveBossPipVideoRenderer();
            if (renderer == null)
            {
                return null;
            }

            runtimeBossPipVideoPlayer = renderer.gameObject.AddComponent<VideoPlayer>();
            runtimeBossPipVideoPlayer.playOnAwake = false;
            runtimeBossPipVideoPlayer.renderMode = VideoRenderMode.RenderTexture;
            runtimeBossPipVideoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            runtimeBossPipVideoPlayer.waitForFirstFrame = true;
            runtimeBossPipVideoPlayer.skipOnDrop = true;
            runtimeBossPipVideoPlayer.loopPointReached += OnBossPipVideoLoopPointReached;
            return runtimeBossPipVideoPlayer;
        }

        /// <summary>
        /// Creates a hidden, unsaved child holding a unit quad. It starts disabled and copies the
        /// portrait's sorting layer and order so it draws where the portrait would.
        /// </summary>
        private MeshRenderer ResolveBossPipVideoRenderer()
        {
            if (runtimeBossPipVideoRenderer != null)
            {
                return runtimeBossPipVideoRenderer;
            }

            GameObject videoRendererObject = new GameObject("PiP_BossVideo");
            videoRendererObject.hideFlags = HideFlags.HideAndDontSave;
            videoRendererObject.transform.SetParent(transform, false);
            runtimeBossPipVideoMeshFilter = videoRendererObject.AddComponent<MeshFilter>();
            runtimeBossPipVideoMeshFilter.sharedMesh = CreateBossPipVideoQuadMesh();
            runtimeBossPipVideoRenderer = videoRendererObject.AddComponent<MeshRenderer>();
            runtimeBossPipVideoRenderer.sharedMaterial = ResolveBossPipVideoMaterial();
            runtimeBossPipVideoRenderer.enabled = false;
            if (pipBossRenderer != null)
            {
                runtimeBossPipVideoRenderer.sortingLayerID = pipBossRenderer.sortingLayerID;
                runtimeBossPipVideoRenderer.sortingOrder = pipBossRenderer.sortingOrder;
            }

            return runtimeBossPipVideoRenderer;
        }

        /// <summary>
        /// Falls back to the second shader when the first cannot be found. The material is hidden
        /// and unsaved, and EnsureBossPipVideoTexture gives it its main texture.
        /// </summary>
        private Material ResolveBossPipVideoMaterial()
        {
            if (runtimeBossPipVideoMaterial != null)
            {
                return runtimeBossPipVideoMaterial;
            }

            Shader shader = Shader.Find("Unlit/Transparent");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            runtimeBossPipVideoMaterial = new Material(shader);
            runtimeBossPipVideoMaterial.hideFlags = HideFlags.HideAndDontSave;
            return runtimeBossPipVideoMaterial;
        }

        /// <summary>
        /// A unit quad centered on its origin, with UVs covering the whole texture. Its world scale
        /// is therefore its world width and height.
        /// </summary>
        private static Mesh CreateBossPipVideoQuadMesh()
        {
            Mesh mesh = new Mesh();
            mesh.name = "Runtime_PiP_BossVideoQuad";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            };
            mesh.uv = new Vector2[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            };
            // Two triangles sharing the 1–2 diagonal, wound so they face the default 2D camera.
            mesh.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Reuses the texture when the size matches and rebuilds it when the clip dimensions
        /// change. Sizes are at least 16 px, and a null clip gives 1024×1024.
        /// </summary>
        private void EnsureBossPipVideoTexture(VideoClip clip)
        {
            int width = Mathf.Max(16, clip != null ? (int)clip.width : 1024);
            int height = Mathf.Max(16, clip != null ? (int)clip.height : 1024);
            if (runtimeBossPipVideoTexture != null
                && runtimeBossPipVideoTexture.width == width
                && runtimeBossPipVideoTexture.height == height)
            {
                return;
            }

            if (runtimeBossPipVideoTexture != null)
            {
                runtimeBossPipVideoTexture.Release();
                DestroyRuntimeObject(runtimeBossPipVideoTexture);
            }

            runtimeBossPipVideoTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            runtimeBossPipVideoTexture.hideFlags = HideFlags.HideAndDontSave;
            runtimeBossPipVideoTexture.wrapMode = TextureWrapMode.Clamp;
            runtimeBossPipVideoTexture.filterMode = FilterMode.Bilinear;
            runtimeBossPipVideoTexture.Create();

            // The material normally exists here, because the renderer, and with it the material,
            // is created before playback asks for a texture.
            if (runtimeBossPipVideoMaterial != null)
            {
                runtimeBossPipVideoMaterial.mainTexture = runtimeBossPipVideoTexture;
            }
        }

        /// <summary>
        /// Reacts only to the end of the frame-in video from this component's own player. It then
        /// plays the looping clip at the loop frame rate.
        /// </summary>
        private void OnBossPipVideoLoopPointReached(VideoPlayer source)
        {
            if (source != runtimeBossPipVideoPlayer
                || activeBossPipLoopClip == null
                || !activeBossPipVideoFrameInActive)
            {
                return;
            }

            activeBossPipVideoFrameInActive = false;
            PlayBossPipVideoClip(activeBossPipLoopClip.videoClip, true, ResolveBossPipPlaybackFps(activeBossPipLoopClip, false));
        }

        /// <summary>
        /// Speed is the target frame rate divided by the clip's own rate. A 30 fps clip targeted at
        /// 12 fps plays at 0.4. An unknown source rate keeps 1.
        /// </summary>
        private static float ResolveBossPipVideoPlaybackSpeed(VideoClip clip, float targetFps)
        {
            if (clip == null)
            {
                return 1f;
            }

            double sourceFps = clip.frameRate;
            if (sourceFps <= 0d)
            {
                return 1f;
            }

            float safeTargetFps = Mathf.Max(0.1f, targetFps);
            return Mathf.Max(0.01f, safeTargetFps / (float)sourceFps);
        }

        /// <summary>
        /// Returns false both for an out-of-range index and for a null entry, so callers keep their
        /// fallback sprite.
        /// </summary>
        private static bool TryGetBossPipPlaybackFrame(
            BossPipLoopClip clip,
            bool frameIn,
            int frameIndex,
            out Sprite frame)
        {
            frame = null;
            if (clip == null || frameIndex < 0)
            {
                return false;
            }

            Sprite[] frames = frameIn ? clip.frameInFrames : clip.frames;
            if (frames == null || frameIndex >= frames.Length)
            {
                return false;
            }

            frame = frames[frameIndex];
            return frame != null;
        }

        /// <summary>
        /// A frame-in rate is used only when it is positive; otherwise frame-in uses the loop rate.
        /// The loop rate falls back to the default when not positive.
        /// </summary>
        private float ResolveBossPipPlaybackFps(BossPipLoopClip clip, bool frameIn)
        {
            if (clip == null)
            {
                return defaultBossPipLoopFps;
            }

            if (frameIn && clip.frameInFramesPerSecond > 0f)
            {
                return clip.frameInFramesPerSecond;
            }

            return clip.framesPerSecond > 0f ? clip.framesPerSecond : defaultBossPipLoopFps;
        }

        /// <summary>
        /// Takes the widest of all frame-in frames, loop frames and both videos in world units, so
        /// every variant shares one scale. With no width found, the still sprite's width is used.
        /// </summary>
        private static float ResolveBossPipClipFitSpriteWidth(BossPipLoopClip clip, Sprite fallbackSprite)
        {
            float maxWidth = 0f;
            AccumulateMaxSpriteWorldWidth(clip != null ? clip.frameInFrames : null, ref maxWidth);
            AccumulateMaxSpriteWorldWidth(clip != null ? clip.frames : null, ref maxWidth);
            AccumulateVideoWorldWidth(clip != null ? clip.frameInVideoClip : null, fallbackSprite, ref maxWidth);
            AccumulateVideoWorldWidth(clip != null ? clip.videoClip : null, fallbackSprite, ref maxWidth);
            if (maxWidth <= 0f && fallbackSprite != null)
            {
                maxWidth = fallbackSprite.rect.width / fallbackSprite.pixelsPerUnit;
            }

            return maxWidth;
        }

        /// <summary>
        /// Converts video pixels to world units with the still sprite's pixels per unit, or 100
        /// without a sprite. A 512 px clip at 100 ppu counts as 5.12.
        /// </summary>
        private static void AccumulateVideoWorldWidth(VideoClip clip, Sprite fallbackSprite, ref float maxWidth)
        {
            if (clip == null)
            {
                return;
            }

            float pixelsPerUnit = fallbackSprite != null ? Mathf.Max(1f, fallbackSprite.pixelsPerUnit) : 100f;
            float worldWidth = Mathf.Max(1f, clip.width) / pixelsPerUnit;
            if (worldWidth > maxWidth)
            {
                maxWidth = worldWidth;
            }
        }

        private static void AccumulateMaxSpriteWorldWidth(Sprite[] frames, ref float maxWidth)
        {
            if (frames == null)
            {
                return;
            }

            for (int i = 0; i < frames.Length; i++)
            {
                Sprite sprite = frames[i];
                if (sprite == null)
                {
                    continue;
                }

                float worldWidth = sprite.rect.width / sprite.pixelsPerUnit;
                if (worldWidth > maxWidth)
                {
                    maxWidth = worldWidth;
                }
            }
        }

        /// <summary>
        /// Lays out the backfill over the whole view and then the PiP strip from the play area's
        /// right edge to the view's right edge. Nothing happens without camera bounds.
        /// </summary>
        private void SyncLayoutWithCamera(Camera cam, float playAreaRight)
        {
            if (!PlayAreaLayoutUtility.TryGetCameraWorldBounds(
                cam,
                out float viewLeft,
                out float viewRight,
                out float viewBottom,
                out float viewTop))
            {
                return;
            }

            if (backfillRenderer != null)
            {
                SyncBackfill(
                    backfillRenderer,
                    viewLeft,
                    viewRight,
                    viewBottom,
                    viewTop,
                    backfillZ);
            }

            float pipFrameZ = 0f;
            float bossZ = 0f;

            float frameLeft = playAreaRight;
            float frameRight = viewRight;
            float frameBottom = viewBottom;
            float frameTop = viewTop;

            // If the play area reaches the right edge of the view, the strip is under 0.01 wide.
            // The frame, portrait and mask are then left where they were, while the backfill is
            // still updated.
            if (frameRight <= frameLeft + 0.01f)
            {
                return;
            }

            if (HasNineSliceFrame())
            {
                SyncNineSliceFrame(frameLeft, frameRight, frameBottom, frameTop, pipFrameZ);
            }
            else if (pipFrameRenderer != null)
            {
                SyncRendererToRect(
                    pipFrameRenderer,
                    frameLeft,
                    frameRight,
                    frameBottom,
                    frameTop,
                    pipFrameZ);
            }

            // The portrait is placed as a video quad while video is visible, otherwise as a
            // sprite. Only the sprite path applies pipBossPadding.
            if (pipBossRenderer != null)
            {
                if (runtimeBossPipVideoRenderer != null && runtimeBossPipVideoRenderer.enabled)
                {
                    SyncBossVideoToRect(
                        runtimeBossPipVideoRenderer,
                        frameLeft,
                        frameRight,
                        frameBottom,
                        frameTop,
                        bossZ,
                        activeBossPipLoopClip,
                        activeBossPipClipFitSpriteWidth);
                }
                else
                {
                    SyncBossToRect(
                        pipBossRenderer,
                        frameLeft,
                        frameRight,
                        frameBottom,
                        frameTop,
                        bossZ,
                        pipBossPadding,
                        activeBossPipLoopClip,
                        activeBossPipClipFitSpriteWidth);
                }
            }
            // The mask is synced last, from the same panel rectangle as the frame.
            SyncBossPipMask(frameLeft, frameRight, frameBottom, frameTop, pipFrameZ);
        }

        /// <summary>
        /// Clips the portrait to the panel shrunk by one frame pixel on each side, so it cannot
        /// draw over the outer edge of the frame. Whenever the mask cannot be set up, the portrait
        /// is left unmasked.
        /// </summary>
        private void SyncBossPipMask(float frameLeft, float frameRight, float frameBottom, float frameTop, float z)
        {
            if (pipBossRenderer == null)
            {
                return;
            }

            SpriteMask mask = ResolvePipBossMask();
            if (mask == null)
            {
                pipBossRenderer.maskInteraction = SpriteMaskInteraction.None;
                return;
            }

            float insetWorld = ResolvePipFrameOnePixelInsetWorld(frameLeft, frameRight, frameBottom, frameTop);
            float maskLeft = frameLeft + insetWorld;
            float maskRight = frameRight - insetWorld;
            float maskBottom = frameBottom + insetWorld;
            float maskTop = frameTop - insetWorld;
            if (maskRight <= maskLeft || maskTop <= maskBottom)
            {
                pipBossRenderer.maskInteraction = SpriteMaskInteraction.None;
                return;
            }

            mask.sprite = ResolveRuntimeRectMaskSprite();
            if (mask.sprite == null)
            {
                pipBossRenderer.maskInteraction = SpriteMaskInteraction.None;
                return;
            }

            // The mask's custom range covers only the portrait's own sorting order (order ±1).
            // Renderers at other orders ignore the mask.
            int frameSortingOrder = pipBossRenderer.sortingOrder;
            mask.isCustomRangeActive = true;
            mask.backSortingOrder = frameSortingOrder - 1;
            mask.frontSortingOrder = frameSortingOrder + 1;
            SyncMaskToRect(mask, maskLeft, maskRight, maskBottom, maskTop, z);
            pipBossRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
        }

        /// <summary>
        /// Creates a hidden child mask on demand in play mode. In edit mode, or when creation is
        /// off, it returns the assigned mask, which may be null.
        /// </summary>
        private SpriteMask ResolvePipBossMask()
        {
            if (pipBossMask != null || !Application.isPlaying || !createRuntimePipBossMask)
            {
                return pipBossMask;
            }

            GameObject maskObject = new GameObject("PiP_BossMask");
            maskObject.hideFlags = HideFlags.HideAndDontSave;
            maskObject.transform.SetParent(transform, false);
            pipBossMask = maskObject.AddComponent<SpriteMask>();
            return pipBossMask;
        }

        /// <summary>
        /// Returns the world size of one pixel of the upper-left corner sprite. Without that sprite
        /// it uses one screen pixel of an orthographic camera, and otherwise 0.01.
        /// </summary>
        private float ResolvePipFrameOnePixelInsetWorld(
            float frameLeft,
            float frameRight,
            float frameBottom,
            float frameTop)
        {
            float width = Mathf.Max(0.01f, frameRight - frameLeft);
            float height = Mathf.Max(0.01f, frameTop - frameBottom);
            if (TryGetSpriteSize(pipFrameUpperLeft, out float cornerWidth, out float cornerHeight))
            {
                Sprite cornerSprite = pipFrameUpperLeft.sprite;
                float pixelsPerUnit = cornerSprite != null ? Mathf.Max(1f, cornerSprite.pixelsPerUnit) : 100f;
                float sourcePixelSize = Mathf.Max(
                    cornerSprite != null ? cornerSprite.rect.width : 1f,
                    cornerSprite != null ? cornerSprite.rect.height : 1f);
                float cornerWorldSize = Mathf.Max(cornerWidth, cornerHeight);
                if (Mathf.Min(width, height) * 0.1f > 0f)
                {
                    // The corner's world size divided by its pixel size: a 32×32 px corner at 100
                    // ppu is 0.32 units, giving 0.01 per pixel.
                    return Mathf.Max(0.0001f, cornerWorldSize / Mathf.Max(1f, sourcePixelSize));
                }

                return 1f / pixelsPerUnit;
            }

            Camera cam = ResolveCamera();
            if (cam != null && cam.orthographic)
            {
                // One screen pixel in world units: an orthographic size of 5 on a 1080 px screen
                // gives 10/1080, about 0.0093.
                return (cam.orthographicSize * 2f) / Mathf.Max(1, Screen.height);
            }

            return 0.01f;
        }

        /// <summary>
        /// One white pixel at 1 pixel per unit makes a 1×1 world-unit sprite, so SyncMaskToRect
        /// scales it straight to the rectangle's size.
        /// </summary>
        private static Sprite ResolveRuntimeRectMaskSprite()
        {
            if (sharedRuntimeRectMaskSprite != null)
            {
                return sharedRuntimeRectMaskSprite;
            }

            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixel(0, 0, Color.white);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            sharedRuntimeRectMaskSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            sharedRuntimeRectMaskSprite.hideFlags = HideFlags.HideAndDontSave;
            return sharedRuntimeRectMaskSprite;
        }

        /// <summary>
        /// Stretches a mask shaped like the displayed background over the play area and tells
        /// PooledProjectile whether a mask is available.
        /// </summary>
        private void SyncProjectileVisualMask(
            Sprite displaySprite,
            float left,
            float right,
            float bottom,
            float top)
        {
            SpriteMask mask = ResolveProjectileVisualMask();
            if (mask == null)
            {
                PooledProjectile.SetPlayAreaVisualMaskActive(false);
                return;
            }

            PooledProjectile.SetPlayAreaVisualMaskActive(true);
            mask.sprite = displaySprite;
            mask.isCustomRangeActive = true;
            // A configured back order of -50 becomes -128, while -200 stays. The front order is
            // raised to at least 256 the same way.
            mask.backSortingOrder = Mathf.Min(projectileMaskBackSortingOrder, -128);
            mask.frontSortingOrder = Mathf.Max(projectileMaskFrontSortingOrder, 256);
            SyncMaskToRect(mask, left, right, bottom, top, 0f);
        }

        private SpriteMask ResolveProjectileVisualMask()
        {
            if (projectileVisualMask != null || !Application.isPlaying || !createRuntimeProjectileVisualMask)
            {
                return projectileVisualMask;
            }

            GameObject maskObject = new GameObject("ProjectileVisualMask");
            maskObject.hideFlags = HideFlags.HideAndDontSave;
            maskObject.transform.SetParent(transform, false);
            projectileVisualMask = maskObject.AddComponent<SpriteMask>();
            return projectileVisualMask;
        }

        private bool HasNineSliceFrame()
        {
            return pipFrameUpperLeft != null
                && pipFrameUpperRight != null
                && pipFrameUnderLeft != null
                && pipFrameUnderRight != null
                && pipFrameAbove != null
                && pipFrameUnder != null
                && pipFrameLeft != null
                && pipFrameRight != null;
        }

        /// <summary>
        /// Corners keep their native size and sit in the frame's corners. Edges are stretched along
        /// the frame between them, keeping their own thickness.
        /// </summary>
        private void SyncNineSliceFrame(float left, float right, float bottom, float top, float z)
        {
            float frameWidth = Mathf.Max(0.01f, right - left);
            float frameHeight = Mathf.Max(0.01f, top - bottom);

            if (!TryGetSpriteSize(pipFrameUpperLeft, out float ulWidth, out float ulHeight) ||
                !TryGetSpriteSize(pipFrameUpperRight, out float urWidth, out float urHeight) ||
                !TryGetSpriteSize(pipFrameUnderLeft, out float dlWidth, out float dlHeight) ||
                !TryGetSpriteSize(pipFrameUnderRight, out float drWidth, out float drHeight) ||
                !TryGetSpriteSize(pipFrameAbove, out _, out float aboveHeight) ||
                !TryGetSpriteSize(pipFrameUnder, out _, out float underHeight) ||
                !TryGetSpriteSize(pipFrameLeft, out float leftSideWidth, out _) ||
                !TryGetSpriteSize(pipFrameRight, out float rightSideWidth, out _))
            {
                return;
            }

            // A corner column or row uses the larger of its two corner sprites, so mismatched
            // corners do not leave gaps.
            float leftCornerWidth = Mathf.Max(ulWidth, dlWidth);
            float rightCornerWidth = Mathf.Max(urWidth, drWidth);
            float topCornerHeight = Mathf.Max(ulHeight, urHeight);
            float bottomCornerHeight = Mathf.Max(dlHeight, drHeight);
            float widthScale = 1f;
            float totalHorizontal = leftCornerWidth + rightCornerWidth;
            // Corners that would overlap are shrunk together. A frame 2 wide with corners of 1.2
            // and 1.2 gets a scale of 2/2.4, giving 1.0 each and a content width of 0.
            if (totalHorizontal > frameWidth)
            {
                widthScale = frameWidth / totalHorizontal;
            }

            float heightScale = 1f;
            float totalVertical = topCornerHeight + bottomCornerHeight;
            if (totalVertical > frameHeight)
            {
                heightScale = frameHeight / totalVertical;
            }

            leftCornerWidth *= widthScale;
            rightCornerWidth *= widthScale;
            topCornerHeight *= heightScale;
            bottomCornerHeight *= heightScale;

            float contentWidth = Mathf.Max(0f, frameWidth - leftCornerWidth - rightCornerWidth);
            float contentHeight = Mathf.Max(0f, frameHeight - topCornerHeight - bottomCornerHeight);
            // The edge thickness uses the same shrink factor as the corners, so thin panels keep
            // edges in proportion.
            float scaledAboveHeight = aboveHeight * heightScale;
            float scaledUnderHeight = underHeight * heightScale;
            float scaledLeftSideWidth = leftSideWidth * widthScale;
            float scaledRightSideWidth = rightSideWidth * widthScale;

            float leftCenterX = left + leftCornerWidth * 0.5f;
            float rightCenterX = right - rightCornerWidth * 0.5f;
            float topY = top - topCornerHeight * 0.5f;
            float bottomY = bottom + bottomCornerHeight * 0.5f;

            float middleCenterX = left + leftCornerWidth + contentWidth * 0.5f;
            float middleCenterY = bottom + bottomCornerHeight + contentHeight * 0.5f;
            float aboveCenterY = top - scaledAboveHeight * 0.5f;
            float underCenterY = bottom + scaledUnderHeight * 0.5f;
            float sideLeftX = left + scaledLeftSideWidth * 0.5f;
            float sideRightX = right - scaledRightSideWidth * 0.5f;

            SyncRendererBySize(pipFrameUpperLeft, leftCenterX, topY, z, leftCornerWidth, topCornerHeight);
            SyncRendererBySize(pipFrameUpperRight, rightCenterX, topY, z, rightCornerWidth, topCornerHeight);
            SyncRendererBySize(pipFrameUnderLeft, leftCenterX, bottomY, z, leftCornerWidth, bottomCornerHeight);
            SyncRendererBySize(pipFrameUnderRight, rightCenterX, bottomY, z, rightCornerWidth, bottomCornerHeight);
            SyncRendererBySize(pipFrameAbove, middleCenterX, aboveCenterY, z, contentWidth, scaledAboveHeight);
            SyncRendererBySize(pipFrameUnder, middleCenterX, underCenterY, z, contentWidth, scaledUnderHeight);
            SyncRendererBySize(pipFrameLeft, sideLeftX, middleCenterY, z, scaledLeftSideWidth, contentHeight);
            SyncRendererBySize(pipFrameRight, sideRightX, middleCenterY, z, scaledRightSideWidth, contentHeight);
        }

        /// <summary>
        /// Returns the sprite's native world size from its pixel rect and pixels per unit. It is
        /// false when the renderer or sprite is missing or either size is zero.
        /// </summary>
        private static bool TryGetSpriteSize(SpriteRenderer renderer, out float width, out float height)
        {
            width = 0f;
            height = 0f;
            if (renderer == null || renderer.sprite == null)
            {
                return false;
            }

            Sprite sprite = renderer.sprite;
            width = sprite.rect.width / sprite.pixelsPerUnit;
            height = sprite.rect.height / sprite.pixelsPerUnit;
            return width > 0f && height > 0f;
        }

        /// <summary>
        /// Centers the renderer and scales it non-uniformly so its sprite covers exactly width by
        /// height. Tiny sizes are raised to 0.0001 so the scale never collapses to zero.
        /// </summary>
        private static void SyncRendererBySize(
            SpriteRenderer renderer,
            float centerX,
            float centerY,
            float z,
            float width,
            float height)
        {
            if (renderer == null || renderer.sprite == null)
            {
                return;
            }

            float safeWidth = Mathf.Max(0.0001f, width);
            float safeHeight = Mathf.Max(0.0001f, height);
            Sprite sprite = renderer.sprite;
            float spriteWidth = sprite.rect.width / sprite.pixelsPerUnit;
            float spriteHeight = sprite.rect.height / sprite.pixelsPerUnit;
            if (spriteWidth <= 0f || spriteHeight <= 0f)
            {
                return;
            }

            Transform tr = renderer.transform;
            tr.position = new Vector3(centerX, centerY, z);
            SetWorldScale(tr, new Vector3(safeWidth / spriteWidth, safeHeight / spriteHeight, 1f));
        }

        /// <summary>
        /// After stretching over the whole view, the sorting order is pushed to -1000 or below. A
        /// renderer already at -1200 keeps its order.
        /// </summary>
        private static void SyncBackfill(
            SpriteRenderer renderer,
            float left,
            float right,
            float bottom,
            float top,
            float z)
        {
            SyncRendererToRect(renderer, left, right, bottom, top, z);

            if (renderer.sortingOrder > -1000)
            {
                renderer.sortingOrder = -1000;
            }
        }

        /// <summary>
        /// A still portrait fits inside the padded panel while keeping its aspect. A loop clip
        /// fills the full width based on the clip's fit width, scaled by the multiplier and shifted
        /// by the clip's offset.
        /// </summary>
        private static void SyncBossToRect(
            SpriteRenderer renderer,
            float left,
            float right,
            float bottom,
            float top,
            float z,
            float padding,
            BossPipLoopClip activeLoopClip,
            float activeLoopFitSpriteWidth)
        {
            Sprite sprite = renderer.sprite;
            if (sprite == null)
            {
                return;
            }

            float frameWidth = Mathf.Max(0.01f, right - left);
            float frameHeight = Mathf.Max(0.01f, top - bottom);
            // A padding of 0.04 leaves 96% of the panel, while a loop clip uses all of it. A loop
            // clip's height is not limited, so tall frames can extend past the panel.
            float safePadding = activeLoopClip != null ? 1f : Mathf.Clamp01(1f - Mathf.Clamp01(padding));
            float availableWidth = frameWidth * safePadding;
            float availableHeight = frameHeight * safePadding;

            float spriteWidth = sprite.rect.width / sprite.pixelsPerUnit;
            float spriteHeight = sprite.rect.height / sprite.pixelsPerUnit;
            if (spriteWidth <= 0f || spriteHeight <= 0f)
            {
                return;
            }

            float fitSpriteWidth = activeLoopClip != null && activeLoopFitSpriteWidth > 0f
                ? activeLoopFitSpriteWidth
                : spriteWidth;
            // For a still sprite of 2×4 in a 3×6 panel with padding 0.04, the available area is
            // 2.88×5.76 and the scale is 1.44 on both axes.
            float uniformScale = activeLoopClip != null
                ? (availableWidth / fitSpriteWidth) * Mathf.Max(0.01f, activeLoopClip.displayScaleMultiplier)
                : Mathf.Min(availableWidth / spriteWidth, availableHeight / spriteHeight);
            if (uniformScale <= 0f)
            {
                return;
            }

            Transform tr = renderer.transform;
            Vector2 positionOffset = activeLoopClip != null
                ? activeLoopClip.positionOffsetNormalized
                : Vector2.zero;
            // The offset is a fraction of the panel size: 0.1 on a panel 3 wide moves the center
            // 0.3 to the right.
            float centerX = (left + right) * 0.5f + positionOffset.x * frameWidth;
            float centerY = (bottom + top) * 0.5f + positionOffset.y * frameHeight;
            tr.position = new Vector3(centerX, centerY, z);
            SetWorldScale(tr, new Vector3(uniformScale, uniformScale, 1f));
        }

        /// <summary>
        /// Scales the unit video quad to the panel width times the clip multiplier. The height
        /// follows the render texture's aspect.
        /// </summary>
        private static void SyncBossVideoToRect(
            MeshRenderer renderer,
            float left,
            float right,
            float bottom,
            float top,
            float z,
            BossPipLoopClip activeLoopClip,
            float activeLoopFitSpriteWidth)
        {
            if (renderer == null || activeLoopClip == null)
            {
                return;
            }

            float frameWidth = Mathf.Max(0.01f, right - left);
            float frameHeight = Mathf.Max(0.01f, top - bottom);
            float fitSpriteWidth = activeLoopFitSpriteWidth > 0f ? activeLoopFitSpriteWidth : frameWidth;
            // The fit width cancels out: with a panel 3 wide and a multiplier of 1 the quad is 3
            // wide. A 512×768 texture then gives a height of 4.5.
            float uniformScale = (frameWidth / Mathf.Max(0.01f, fitSpriteWidth))
                * Mathf.Max(0.01f, activeLoopClip.displayScaleMultiplier);
            if (uniformScale <= 0f)
            {
                return;
            }

            Vector2 positionOffset = activeLoopClip.positionOffsetNormalized;
            float centerX = (left + right) * 0.5f + positionOffset.x * frameWidth;
            float centerY = (bottom + top) * 0.5f + positionOffset.y * frameHeight;
            Transform tr = renderer.transform;
            float aspect = 1f;
            Material rendererMaterial = renderer.sharedMaterial;
            Texture videoTexture = rendererMaterial != null ? rendererMaterial.mainTexture : null;
            if (videoTexture != null && videoTexture.width > 0 && videoTexture.height > 0)
            {
                aspect = (float)videoTexture.height / videoTexture.width;
            }

            float width = uniformScale * fitSpriteWidth;
            float height = width * aspect;
            tr.position = new Vector3(centerX, centerY, z);
            SetWorldScale(tr, new Vector3(width, height, 1f));
        }

        /// <summary>
        /// Stretches the sprite to fill the rectangle exactly on both axes, without keeping its
        /// aspect. Used for the backfill and the single-sprite PiP frame.
        /// </summary>
        private static void SyncRendererToRect(
            SpriteRenderer renderer,
            float left,
            float right,
            float bottom,
            float top,
            float z)
        {
            Sprite sprite = renderer.sprite;
            if (sprite == null)
            {
                return;
            }

            float width = Mathf.Max(0.01f, right - left);
            float height = Mathf.Max(0.01f, top - bottom);

            float spriteWidth = sprite.rect.width / sprite.pixelsPerUnit;
            float spriteHeight = sprite.rect.height / sprite.pixelsPerUnit;
            if (spriteWidth <= 0f || spriteHeight <= 0f)
            {
                return;
            }

            float scaleX = width / spriteWidth;
            float scaleY = height / spriteHeight;

            Transform tr = renderer.transform;
            tr.position = new Vector3((left + right) * 0.5f, (bottom + top) * 0.5f, z);
            SetWorldScale(tr, new Vector3(scaleX, scaleY, 1f));
        }

        /// <summary>
        /// The same exact-fill stretch as SyncRendererToRect, applied to a SpriteMask's shape. A
        /// mask without a sprite is left alone.
        /// </summary>
        private static void SyncMaskToRect(
            SpriteMask mask,
            float left,
            float right,
            float bottom,
            float top,
            float z)
        {
            Sprite sprite = mask.sprite;
            if (sprite == null)
            {
                return;
            }

            float width = Mathf.Max(0.01f, right - left);
            float height = Mathf.Max(0.01f, top - bottom);
            float spriteWidth = sprite.rect.width / sprite.pixelsPerUnit;
            float spriteHeight = sprite.rect.height / sprite.pixelsPerUnit;
            if (spriteWidth <= 0f || spriteHeight <= 0f)
            {
                return;
            }

            float scaleX = width / spriteWidth;
            float scaleY = height / spriteHeight;
            Transform tr = mask.transform;
            tr.position = new Vector3((left + right) * 0.5f, (bottom + top) * 0.5f, z);
            SetWorldScale(tr, new Vector3(scaleX, scaleY, 1f));
        }

        /// <summary>
        /// Sets local scale so the world scale matches the target, dividing by the absolute
        /// per-axis scale of the parent. A parent axis near zero leaves that axis undivided. With a
        /// parent scale of 2, a target of 3 becomes a local scale of 1.5.
        /// </summary>
        private static void SetWorldScale(Transform tr, Vector3 targetWorldScale)
        {
            Transform parent = tr.parent;
            if (parent == null)
            {
                tr.localScale = targetWorldScale;
                return;
            }

            Vector3 parentWorldScale = parent.lossyScale;
            float sx = Mathf.Abs(parentWorldScale.x) > 0.0001f ? targetWorldScale.x / Mathf.Abs(parentWorldScale.x) : targetWorldScale.x;
            float sy = Mathf.Abs(parentWorldScale.y) > 0.0001f ? targetWorldScale.y / Mathf.Abs(parentWorldScale.y) : targetWorldScale.y;
            float sz = Mathf.Abs(parentWorldScale.z) > 0.0001f ? targetWorldScale.z / Mathf.Abs(parentWorldScale.z) : targetWorldScale.z;
            tr.localScale = new Vector3(sx, sy, sz);
        }
    }
}
