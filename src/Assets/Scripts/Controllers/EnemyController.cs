/*
 * Runs one pooled enemy, either a regular mob or a boss, from its activation until it is
 * deactivated. Initialize runs once and records the default sprite, colour, mask interaction and
 * scale. Activate then sets stats, movement and attack mode from stage data and the optional
 * overrides, and ManualTick advances movement, attack-element sequencing, the main fire timer,
 * overlap patterns, lasers and effect strikes on every frame. Bullets go to the shared enemy
 * projectile pool, while lasers and effect strikes are reusable state objects owned here that
 * other code can test against and clear. Deactivate, reached by lethal damage or by leaving the
 * play area, releases every hazard and hands the controller back to its pool.
 */
using Game.Data;
using UnityEngine;

namespace Game.Controllers
{
    public sealed class EnemyController : MonoBehaviour
    {
        /// <summary>
        /// Sprite used only in boss mode and only when assigned; otherwise a boss keeps the default
        /// sprite recorded by Initialize.
        /// </summary>
        [SerializeField]
        private Sprite bossSprite;
        /// <summary>
        /// Colour applied together with the boss sprite; it is ignored whenever the boss sprite is
        /// not used.
        /// </summary>
        [SerializeField]
        private Color bossSpriteColor = Color.white;

        public int PoolIndex { get; private set; }
        /// <summary>
        /// Initialize resets this to -1; this class never writes it anywhere else, so any other
        /// value comes from outside.
        /// </summary>
        public int ActiveIndex { get; set; }
        public bool IsActive { get; private set; }
        public float Hp
        {
            get { return hp; }
        }
        public float MaxHp
        {
            get { return maxHp; }
        }
        public bool IsBossMode
        {
            get { return bossMode; }
        }
        /// <summary>
        /// Body hit radius scaled by the current size multiplier, so a 0.26 base on a mob spawned
        /// at 1.5x scale collides at 0.39.
        /// </summary>
        public float HitRadius
        {
            get { return baseBodyHitRadius * currentScaleMultiplier; }
        }

        private EnemyPool ownerPool;
        private ProjectilePool enemyProjectilePool;
        private Game.Data.StageTimelineData stageTimelineData;
        private Transform playerTransform;
        private SpriteRenderer spriteRenderer;
        /// <summary>
        /// The default* fields are captured once in Initialize and restored whenever no boss or
        /// custom sprite applies, so visuals from an earlier activation never carry over.
        /// </summary>
        private Sprite defaultSprite;
        private Color defaultSpriteColor;
        private SpriteMaskInteraction defaultMaskInteraction;
        /// <summary>
        /// Activate multiplies this scale rather than the live one, which keeps the scale from
        /// compounding across reuses of the pooled object.
        /// </summary>
        private Vector3 defaultLocalScale;

        private float hp;
        private float maxHp;
        private float baseBodyHitRadius;
        /// <summary>
        /// 1 for bosses; for mobs this is the spawn scale multiplier with a floor of 0.1, applied
        /// both to the transform and to HitRadius.
        /// </summary>
        private float currentScaleMultiplier = 1f;
        /// <summary>
        /// Counts down toward the next main-pattern shot; each shot adds an interval back to it
        /// instead of resetting it, so any overshoot carries into the next cycle.
        /// </summary>
        private float fireTimer;
        private float fireInterval;
        private bool bossMode;
        /// <summary>
        /// Custom attack settings for mobs; Activate forces these flags off in boss mode, and an
        /// element list takes priority over the single custom pattern.
        /// </summary>
        private bool useCustomNonBossPattern;
        private Game.Data.BossData.PatternShotConfig customNonBossPattern;
        private bool useCustomNonBossAttackElements;
        private bool loopCustomNonBossAttackElements;
        private Game.Data.BossData.MobSpawnSetting.MobAttackElement[] customNonBossAttackElements;
        private Sprite customNonBossSprite;
        private bool useCustomNonBossSpriteTint;
        private Color customNonBossSpriteTint;
        /// <summary>
        /// Movement settings that TickNonBossMovement dispatches on; bosses reuse the same
        /// machinery by copying their phase or element move config into this field.
        /// </summary>
        private Game.Data.BossData.MobMoveConfig nonBossMoveConfig;
        private Vector3 nonBossSpawnPosition;
        /// <summary>
        /// Current destination for random-range and path movement, and the snapped position for
        /// Fixed mode.
        /// </summary>
        private Vector3 nonBossMoveTarget;
        private float nonBossRetargetTimer;
        /// <summary>
        /// Start point, elapsed time and duration for the eased random-range lerp; the duration
        /// always equals the retarget interval chosen at the same moment.
        /// </summary>
        private Vector3 nonBossMoveLerpStart;
        private float nonBossMoveLerpElapsed;
        private float nonBossMoveLerpDuration;
        private int nonBossPathIndex;
        /// <summary>
        /// Waypoints in world space, built once per movement setup; null whenever the mode is not
        /// Path or the path has no points.
        /// </summary>
        private Vector3[] nonBossResolvedPathPoints;
        /// <summary>
        /// Telegraph-dash loop state: a countdown while the warning line is shown, a cooldown after
        /// each dash, and the lerp progress and endpoints of the dash itself.
        /// </summary>
        private float nonBossTelegraphTimer;
        private float nonBossTelegraphCooldownTimer;
        private float nonBossDashTimer;
        private Vector3 nonBossDashStart;
        private Vector3 nonBossDashEnd;
        private Vector3 nonBossTelegraphDirection;
        /// <summary>
        /// Set when a telegraph-dash cycle has begun; TickNonBossTelegraphDashLoop starts a cycle
        /// on its first tick if this is still false.
        /// </summary>
        private bool nonBossTelegraphDashActive;
        private bool nonBossTelegraphDashMoving;
        private LineRenderer nonBossMoveTelegraphRenderer;
        /// <summary>
        /// Shared by every enemy instance and created on first use, so all movement telegraph lines
        /// draw with a single material.
        /// </summary>
        private static Material mobMoveTelegraphMaterial;
        /// <summary>
        /// True while a boss phase or element enables movement; without it ManualTick leaves the
        /// boss where it is.
        /// </summary>
        private bool bossPhaseMoveEnabled;
        private const float DefaultBossPhaseTransitionSeconds = 0.35f;
        /// <summary>
        /// State of the eased slide a boss makes to a new fixed position when its movement settings
        /// change; normal movement waits until it completes.
        /// </summary>
        private bool bossPhaseTransitionActive;
        private Vector3 bossPhaseTransitionStart;
        private Vector3 bossPhaseTransitionTarget;
        private float bossPhaseTransitionElapsed;
        private float bossPhaseTransitionDuration;
        private Game.Data.BossData.BossPhaseTransitionEase bossPhaseTransitionEase;
        /// <summary>
        /// Spiral and parabolic angle carried between mob shots; bosses keep theirs in
        /// mainSpiralAngleDegrees, and each overlap keeps its own.
        /// </summary>
        private float nonBossSpiralAngleDegrees;
        private Game.Data.BossData.PhaseData currentPhase;
        /// <summary>
        /// Boss attack elements for the current phase; activeElementIndex selects one and
        /// activeElementElapsed times it.
        /// </summary>
        private Game.Data.BossData.AttackElement[] activeElements;
        private Game.Data.BossData.OverlapPatternConfig[] activeOverlaps;
        /// <summary>
        /// These three arrays run parallel to activeOverlaps, one entry per overlap, holding time
        /// to next shot, time since setup and spiral angle.
        /// </summary>
        private float[] overlapTimers;
        private float[] overlapPatternElapsed;
        private float[] overlapSpiralAngles;
        private int activeElementIndex;
        private float activeElementElapsed;
        /// <summary>
        /// Mob-phase kill progress pushed in from outside, between 0 and 1; only the
        /// MobPhaseKillProgress transition mode reads it.
        /// </summary>
        private float mobPhaseKillProgressNormalized;
        /// <summary>
        /// Turret spawned by the summon pattern; while it stays active no second one is summoned,
        /// and if it survives past the deadline it bursts.
        /// </summary>
        private EnemyController summonedTurret;
        private bool summonFailureArmed;
        private float summonFailureDeadline;
        private float mainSpiralAngleDegrees;
        /// <summary>
        /// Seconds since the current main pattern started; blank windows in
        /// ShouldSkipProjectileFire are measured against this value.
        /// </summary>
        private float mainPatternElapsed;
        /// <summary>
        /// Active hazards live in these lists, and released ones wait in the stacks with their
        /// child GameObjects kept so they can be reused without building new objects.
        /// </summary>
        private readonly System.Collections.Generic.List<ActiveLaserState> activeLasers =
            new System.Collections.Generic.List<ActiveLaserState>(8);
        private readonly System.Collections.Generic.Stack<ActiveLaserState> laserPool =
            new System.Collections.Generic.Stack<ActiveLaserState>(8);
        private readonly System.Collections.Generic.List<ActiveEffectStrikeState> activeEffectStrikes =
            new System.Collections.Generic.List<ActiveEffectStrikeState>(8);
        private readonly System.Collections.Generic.Stack<ActiveEffectStrikeState> effectStrikePool =
            new System.Collections.Generic.Stack<ActiveEffectStrikeState>(8);
        /// <summary>
        /// Plain white sprite shared by every laser reveal mask, created on first use.
        /// </summary>
        private static Sprite laserMaskSprite;
        /// <summary>
        /// Ids grow by one for each laser or strike and are never reused during this controller's
        /// lifetime, not even across pooled reuse.
        /// </summary>
        private int nextLaserId = 1;
        private int nextEffectStrikeId = 1;

        /// <summary>
        /// Per-laser state: configuration copied from the pattern at fire time, the phase timers,
        /// and the current geometry that the renderers and collision tests read.
        /// </summary>
        private sealed class ActiveLaserState
        {
            public int Id;
            public Transform Root;
            public SpriteRenderer TelegraphRenderer;
            public SpriteRenderer BeamRenderer;
            public SpriteMask RevealMask;

            public BulletVisualProfile Visual;
            public Game.Data.BossData.LaserTargetMode TargetMode;
            public Vector2 FirePointOffset;
            public Vector2 FixedTargetOffset;
            public Color TelegraphTint;
            public Color LockedTelegraphTint;
            public float TelegraphSeconds;
            public float TrackSeconds;
            public float RevealSeconds;
            public float HoldSeconds;
            public float Width;
            public float ScaleMultiplier;

            public float Elapsed;
            public float HoldElapsed;
            public bool Locked;
            public bool Active;
            /// <summary>
            /// Lasers step through Telegraph, Reveal and Hold in that order, and once Hold ends
            /// they are released.
            /// </summary>
            public LaserPhase Phase;
            public Game.Data.SfxPlaybackSpec FireSfx;
            public Game.Systems.SfxCueId FireSfxCue;

            /// <summary>
            /// Origin and Target are the live endpoints; LockOrigin and LockTarget freeze them once
            /// tracking stops; CurrentEnd is where the visible beam ends at the current reveal
            /// progress.
            /// </summary>
            public Vector2 Origin;
            public Vector2 Target;
            public Vector2 LockOrigin;
            public Vector2 LockTarget;
            public Vector2 CurrentEnd;
            public float FullLength;
            public Vector2 Direction;
        }

        /// <summary>
        /// Per-strike state for an area hit that shows a telegraph at a fixed position and then is
        /// harmful for ActiveSeconds.
        /// </summary>
        private sealed class ActiveEffectStrikeState
        {
            public int Id;
            public Transform Root;
            public SpriteRenderer TelegraphRenderer;
            public SpriteRenderer EffectRenderer;

            public BulletVisualProfile Visual;
            public float TelegraphSeconds;
            public float ActiveSeconds;
            public float Radius;
            public float ScaleMultiplier;
            public float VisualScale;
            public float VisualRotationDegrees;
            public float SpinDegreesPerSecond;
            /// <summary>
            /// Either 1 or -1; it mirrors the sprite on X and also mirrors hit-shape offsets and
            /// rotations.
            /// </summary>
            public float FlipXSign;
            public Color TelegraphTint;

            public float Elapsed;
            public bool Active;
            public EffectStrikePhase Phase;
            public Game.Data.SfxPlaybackSpec ActiveSfx;
            public Game.Systems.SfxCueId ActiveSfxCue;

            public Vector2 Position;
        }

        private enum LaserPhase
        {
            Telegraph = 0,
            Reveal = 1,
            Hold = 2
        }

        private enum EffectStrikePhase
        {
            Telegraph = 0,
            Active = 1
        }

        /// <summary>
        /// Called once per pooled object before first use; it caches the renderer and default
        /// visuals and leaves the object hidden and inactive until Activate.
        /// </summary>
        public void Initialize(EnemyPool pool, int index)
        {
            ownerPool = pool;
            PoolIndex = index;
            ActiveIndex = -1;
            IsActive = false;

            // The cached renderer is kept if already set, so a second call keeps the renderer but
            // records its current sprite, colour and mask as the new defaults.
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (spriteRenderer != null)
            {
                defaultSprite = spriteRenderer.sprite;
                defaultSpriteColor = spriteRenderer.color;
                defaultMaskInteraction = spriteRenderer.maskInteraction;
            }

            defaultLocalScale = transform.localScale;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Readies the pooled enemy for a new life. An override takes effect only when positive;
        /// otherwise the stage value is used. Mob-only options are ignored when asBoss is true, and
        /// every per-life state, including leftover lasers and strikes, is reset before the object
        /// turns visible.
        /// </summary>
        public void Activate(
            Vector3 position,
            Transform player,
            ProjectilePool enemyBulletPool,
            Game.Data.StageTimelineData stageData,
            bool asBoss = false,
            float hpOverride = -1f,
            float fireIntervalOverride = -1f,
            bool useCustomPattern = false,
            Game.Data.BossData.PatternShotConfig customPattern = default(Game.Data.BossData.PatternShotConfig),
            Game.Data.BossData.MobSpawnSetting.MobAttackElement[] customAttackElements = null,
            bool loopCustomAttackElements = false,
            Sprite nonBossSpriteOverride = null,
            Game.Data.BossData.MobMoveConfig moveConfig = default(Game.Data.BossData.MobMoveConfig),
            float nonBossScaleMultiplier = 1f,
            float hitRadiusOverride = -1f,
            bool useNonBossSpriteTint = false,
            Color nonBossSpriteTint = default(Color))
        {
            transform.position = position;
            playerTransform = player;
            enemyProjectilePool = enemyBulletPool;
            stageTimelineData = stageData;
            // Radius priority: a positive override, then the stage value, then 0.26 when no stage
            // data is supplied.
            baseBodyHitRadius = hitRadiusOverride > 0f
                ? hitRadiusOverride
                : stageData == null ? 0.26f : stageData.EnemyHitRadius;
            // Bosses always keep their authored size; a mob multiplier of 0 or less is raised to
            // 0.1.
            currentScaleMultiplier = asBoss ? 1f : Mathf.Max(0.1f, nonBossScaleMultiplier);
            transform.localScale = defaultLocalScale * currentScaleMultiplier;
            maxHp = hpOverride > 0f ? hpOverride : stageData.EnemyMaxHp;
            hp = maxHp;
            fireInterval = fireIntervalOverride > 0f
                ? fireIntervalOverride
                : stageData.EnemyFireInterval;
            // With no custom pattern the first shot comes one full interval after spawn.
            fireTimer = fireInterval;
            bossMode = asBoss;
            bossPhaseMoveEnabled = false;
            bossPhaseTransitionActive = false;
            useCustomNonBossPattern = !asBoss && useCustomPattern;
            customNonBossPattern = customPattern;
            // An empty element array counts as no elements, so the mob falls back to the custom
            // pattern or the default aimed shot.
            useCustomNonBossAttackElements = !asBoss
                && customAttackElements != null
                && customAttackElements.Length > 0;
            loopCustomNonBossAttackElements = !asBoss && loopCustomAttackElements;
            customNonBossAttackElements = useCustomNonBossAttackElements
                ? customAttackElements
                : null;
            customNonBossSprite = nonBossSpriteOverride;
            useCustomNonBossSpriteTint = useNonBossSpriteTint;
            customNonBossSpriteTint = nonBossSpriteTint;
            nonBossMoveConfig = moveConfig;
            // Sets up movement for every mode and can snap the enemy to a fixed position right
            // away; bosses later replace this through ApplyBossPhaseSettings.
            SetupNonBossMovement(position, moveConfig);
            mobPhaseKillProgressNormalized = 0f;
            nonBossSpiralAngleDegrees = customPattern.initialAngleDegrees;

            // Boss element state is cleared here, so a boss has no attack elements until
            // ApplyBossPhaseSettings is called, and shots until then fall back to element 0 of the
            // stored phase.
            activeElements = null;
            activeOverlaps = null;
            overlapTimers = null;
            overlapPatternElapsed = null;
            overlapSpiralAngles = null;
            activeElementIndex = 0;
            activeElementElapsed = 0f;

            if (useCustomNonBossAttackElements)
            {
                ApplyCurrentElementFireInterval();
                SetupCurrentElementOverlaps();
            }
            else if (useCustomNonBossPattern)
            {
                // A custom pattern's own interval goes through ResolveShotInterval, which enforces
                // a 0.05 second minimum.
                if (customPattern.shotIntervalSeconds > 0f)
                {
                    fireInterval = ResolveShotInterval(customPattern.shotIntervalSeconds);
                }

                // This replaces the full-interval delay: with no start delay configured the timer
                // is 0, so the first shot fires on the first tick.
                fireTimer = ResolveInitialShotDelay(customPattern, fireInterval);
            }

            ApplyVisualForMode(asBoss);
            summonedTurret = null;
            summonFailureArmed = false;
            summonFailureDeadline = 0f;
            mainSpiralAngleDegrees = 0f;
            mainPatternElapsed = 0f;
            // Clears hazards left from an earlier life of this pooled object before new ones can
            // be spawned.
            ReleaseAllLasers();
            ReleaseAllEffectStrikes();

            // IsActive is set last so ManualTick and the damage and collision queries ignore the
            // enemy until setup is finished.
            IsActive = true;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Sprite priority: the boss sprite for bosses, then a mob sprite override with an optional
        /// tint (white when untinted), then the recorded default sprite and colour.
        /// </summary>
        private void ApplyVisualForMode(bool asBoss)
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (spriteRenderer == null)
            {
                return;
            }

            if (asBoss && bossSprite != null)
            {
                spriteRenderer.sprite = bossSprite;
                spriteRenderer.color = bossSpriteColor;
                ApplyMaskInteraction();
                return;
            }

            if (!asBoss && customNonBossSprite != null)
            {
                spriteRenderer.sprite = customNonBossSprite;
                spriteRenderer.color = useCustomNonBossSpriteTint
                    ? customNonBossSpriteTint
                    : Color.white;
                ApplyMaskInteraction();
                return;
            }

            spriteRenderer.sprite = defaultSprite;
            spriteRenderer.color = defaultSpriteColor;
            ApplyMaskInteraction();
        }

        /// <summary>
        /// Per-frame update driven externally. The order matters: movement first, then element
        /// switching, so a newly selected element's interval and overlaps apply before the fire
        /// checks; after that the main shot, overlaps and hazards, and finally the mob
        /// out-of-bounds cull.
        /// </summary>
        public void ManualTick(float deltaTime)
        {
            if (!IsActive)
            {
                return;
            }

            // Mobs always move; bosses move only while their phase or current element turns
            // movement on.
            if (!bossMode || bossPhaseMoveEnabled)
            {
                TickNonBossMovement(deltaTime);
            }

            TickAttackElementFlow(deltaTime);
            TickSummonFailure();
            mainPatternElapsed += deltaTime;

            // Fires at most once per tick; the interval is added back so time is kept, e.g. a
            // timer at -0.02 with a 0.5 interval becomes 0.48.
            fireTimer -= deltaTime;
            if (fireTimer <= 0f)
            {
                Game.Data.BossData.PatternShotConfig mainPattern = ResolveCurrentMainPattern();
                fireTimer += ResolveNextShotInterval(mainPattern, fireInterval);
                // The timer advances even when the shot is skipped, so a blank window drops shots
                // instead of delaying them.
                if (!ShouldSkipProjectileFire(mainPattern, mainPatternElapsed))
                {
                    Shoot();
                }
            }

            TickOverlapShots(deltaTime);
            TickLasers(deltaTime);
            TickEffectStrikes(deltaTime);

            // Only mobs get culled, and only once they are 2 units outside the play area, so a mob
            // spawned just off-screen can still enter.
            if (!bossMode && IsOutOfPlayAreaBounds(transform.position, 2f))
            {
                Deactivate();
            }
        }

        /// <summary>
        /// Resets every movement field and then prepares the chosen mode. snapFixedPosition is
        /// false for bosses so they slide into a fixed position through the phase transition
        /// instead of jumping there.
        /// </summary>
        private void SetupNonBossMovement(
            Vector3 spawnPosition,
            Game.Data.BossData.MobMoveConfig config,
            bool snapFixedPosition = true)
        {
            nonBossSpawnPosition = spawnPosition;
            Vector3 fixedTarget = ResolveFixedMovePosition(spawnPosition, config);
            if (snapFixedPosition
                && config.mode == Game.Data.BossData.MobMoveMode.Fixed
                && config.useFixedPosition)
            {
                transform.position = fixedTarget;
            }

            nonBossMoveTarget = fixedTarget;
            nonBossRetargetTimer = 0f;
            nonBossMoveLerpStart = fixedTarget;
            nonBossMoveLerpElapsed = 0f;
            // Default lerp duration; RandomRange setup below replaces it, and the floor of 0.05
            // avoids dividing by zero in the lerp.
            nonBossMoveLerpDuration = Mathf.Max(0.05f, config.randomRetargetSeconds);
            nonBossPathIndex = 0;
            nonBossResolvedPathPoints = null;
            nonBossTelegraphTimer = 0f;
            nonBossTelegraphCooldownTimer = 0f;
            nonBossDashTimer = 0f;
            nonBossDashStart = fixedTarget;
            nonBossDashEnd = fixedTarget;
            nonBossTelegraphDirection = Vector3.down;
            nonBossTelegraphDashActive = false;
            nonBossTelegraphDashMoving = false;
            SetMoveTelegraphVisible(false);

            // Path mode needs at least one point; with none it falls through and the tick does
            // nothing, because the resolved point count stays zero.
            if (config.mode == Game.Data.BossData.MobMoveMode.Path
                && config.pathPoints != null
                && config.pathPoints.Length > 0)
            {
                nonBossResolvedPathPoints = BuildResolvedPathPoints(config);
                nonBossMoveTarget = ResolvePathWaypoint(0);
                return;
            }

            if (config.mode == Game.Data.BossData.MobMoveMode.RandomRange)
            {
                // The first random move starts at the current position and lasts as long as the
                // retarget interval.
                nonBossMoveTarget = ResolveRandomRangeTarget();
                nonBossRetargetTimer = Mathf.Max(0.05f, config.randomRetargetSeconds);
                nonBossMoveLerpStart = transform.position;
                nonBossMoveLerpElapsed = 0f;
                nonBossMoveLerpDuration = nonBossRetargetTimer;
                return;
            }

            if (config.mode == Game.Data.BossData.MobMoveMode.TelegraphDashLoop)
            {
                BeginNonBossTelegraphDashCycle();
            }
        }

        /// <summary>
        /// A running boss phase transition owns the position until it finishes; on the tick it
        /// completes, the normal movement mode runs too.
        /// </summary>
        private void TickNonBossMovement(float deltaTime)
        {
            if (bossPhaseTransitionActive)
            {
                TickBossPhaseTransition(deltaTime);
                if (bossPhaseTransitionActive)
                {
                    return;
                }
            }

            // Any mode not listed, None included, drifts straight down.
            switch (nonBossMoveConfig.mode)
            {
                case Game.Data.BossData.MobMoveMode.Fixed:
                    return;

                case Game.Data.BossData.MobMoveMode.RandomRange:
                    TickNonBossRandomRangeMove(deltaTime);
                    return;

                case Game.Data.BossData.MobMoveMode.Path:
                    TickNonBossPathMove(deltaTime);
                    return;

                case Game.Data.BossData.MobMoveMode.ChasePlayer:
                    TickNonBossChasePlayer(deltaTime);
                    return;

                case Game.Data.BossData.MobMoveMode.TelegraphDashLoop:
                    TickNonBossTelegraphDashLoop(deltaTime);
                    return;

                default:
                    TickNonBossStraightDown(deltaTime);
                    return;
            }
        }

        private void TickNonBossStraightDown(float deltaTime)
        {
            Vector3 p = transform.position;
            p.y -= ResolveNonBossMoveSpeed() * deltaTime;
            transform.position = p;
        }

        /// <summary>
        /// Eases from the recorded start to the target over at least 0.05 seconds, then snaps
        /// exactly to the target to clear float error before ending the transition.
        /// </summary>
        private void TickBossPhaseTransition(float deltaTime)
        {
            bossPhaseTransitionElapsed += deltaTime;
            float duration = Mathf.Max(0.05f, bossPhaseTransitionDuration);
            float normalized = Mathf.Clamp01(bossPhaseTransitionElapsed / duration);
            float eased = EvaluateBossPhaseTransitionEase(bossPhaseTransitionEase, normalized);
            transform.position = Vector3.Lerp(
                bossPhaseTransitionStart,
                bossPhaseTransitionTarget,
                eased);

            if (normalized < 1f)
            {
                return;
            }

            transform.position = bossPhaseTransitionTarget;
            bossPhaseTransitionActive = false;
        }

        /// <summary>
        /// Starts a slide only for a boss whose new config is Fixed with an explicit position; a
        /// distance of 0.01 units or less (0.0001 squared) snaps at once instead.
        /// </summary>
        private void BeginBossPhaseTransitionIfNeeded(Game.Data.BossData.MobMoveConfig moveConfig)
        {
            bossPhaseTransitionActive = false;

            if (!bossMode
                || moveConfig.mode != Game.Data.BossData.MobMoveMode.Fixed
                || !moveConfig.useFixedPosition)
            {
                return;
            }

            Vector3 target = ResolveFixedMovePosition(transform.position, moveConfig);
            Vector3 start = transform.position;
            float distSqr = (target - start).sqrMagnitude;
            if (distSqr <= 0.0001f)
            {
                transform.position = target;
                return;
            }

            bossPhaseTransitionStart = start;
            bossPhaseTransitionTarget = target;
            bossPhaseTransitionElapsed = 0f;
            bossPhaseTransitionDuration = ResolveBossPhaseTransitionSeconds(moveConfig);
            bossPhaseTransitionEase = moveConfig.bossPhaseTransitionEase;
            bossPhaseTransitionActive = true;
        }

        /// <summary>
        /// Picks a new target when the eased move finishes or the retarget timer expires, whichever
        /// comes first; since both are set to the same duration they normally end on the same tick.
        /// </summary>
        private void TickNonBossRandomRangeMove(float deltaTime)
        {
            nonBossRetargetTimer -= deltaTime;
            nonBossMoveLerpElapsed += deltaTime;

            float duration = Mathf.Max(0.05f, nonBossMoveLerpDuration);
            float normalized = Mathf.Clamp01(nonBossMoveLerpElapsed / duration);
            float eased = EvaluateMoveEase(nonBossMoveConfig.randomMoveEase, normalized);
            transform.position = Vector3.Lerp(nonBossMoveLerpStart, nonBossMoveTarget, eased);

            if (normalized < 1f && nonBossRetargetTimer > 0f)
            {
                return;
            }

            // The next lerp starts from where the enemy actually is, so a move cut short still
            // continues smoothly.
            nonBossMoveLerpStart = transform.position;
            nonBossMoveTarget = ResolveRandomRangeTarget();
            nonBossRetargetTimer = Mathf.Max(0.05f, nonBossMoveConfig.randomRetargetSeconds);
            nonBossMoveLerpElapsed = 0f;
            nonBossMoveLerpDuration = nonBossRetargetTimer;
        }

        /// <summary>
        /// Moves at constant speed toward the current waypoint and advances once within the reach
        /// distance, which has a minimum of 0.01.
        /// </summary>
        private void TickNonBossPathMove(float deltaTime)
        {
            int count = GetResolvedPathPointCount();
            if (count <= 0)
            {
                return;
            }

            Vector3 position = transform.position;
            float step = ResolveNonBossMoveSpeed() * deltaTime;
            Vector3 target = ResolvePathWaypoint(nonBossPathIndex);
            position = Vector3.MoveTowards(position, target, step);
            transform.position = position;

            float reachDistance = Mathf.Max(0.01f, nonBossMoveConfig.pathReachDistance);
            float reachSqr = reachDistance * reachDistance;
            if ((target - position).sqrMagnitude > reachSqr)
            {
                return;
            }

            // When the last point is reached without looping, the index stays there and
            // MoveTowards keeps the enemy parked on the final point.
            if (nonBossPathIndex < count - 1)
            {
                nonBossPathIndex++;
                return;
            }

            // Looping needs at least two points; afterwards the enemy heads straight back from the
            // last point to the first.
            if (nonBossMoveConfig.pathLoop && count > 1)
            {
                nonBossPathIndex = 0;
            }
        }

        /// <summary>
        /// With no player it falls back to drifting downward; z is copied from the enemy so the
        /// chase stays in its plane.
        /// </summary>
        private void TickNonBossChasePlayer(float deltaTime)
        {
            if (playerTransform == null)
            {
                TickNonBossStraightDown(deltaTime);
                return;
            }

            Vector3 currentPosition = transform.position;
            Vector3 playerPosition = playerTransform.position;
            playerPosition.z = currentPosition.z;
            float step = ResolveNonBossMoveSpeed() * deltaTime;
            transform.position = Vector3.MoveTowards(currentPosition, playerPosition, step);
        }

        /// <summary>
        /// A loop of telegraph, dash and cooldown. The warning line is drawn while the telegraph
        /// timer runs, then the dash lerps along it, and after the cooldown the telegraph starts
        /// again.
        /// </summary>
        private void TickNonBossTelegraphDashLoop(float deltaTime)
        {
            if (!nonBossTelegraphDashActive)
            {
                BeginNonBossTelegraphDashCycle();
            }

            if (nonBossTelegraphDashMoving)
            {
                TickNonBossTelegraphDashMove(deltaTime);
                return;
            }

            // While the cooldown runs the line stays hidden; the tick the cooldown ends, the
            // telegraph timer is reloaded to its full length.
            if (nonBossTelegraphCooldownTimer > 0f)
            {
                nonBossTelegraphCooldownTimer -= deltaTime;
                if (nonBossTelegraphCooldownTimer > 0f)
                {
                    SetMoveTelegraphVisible(false);
                    return;
                }

                nonBossTelegraphTimer = Mathf.Max(0.05f, nonBossMoveConfig.telegraphSeconds);
            }

            // Direction and endpoints were fixed when the telegraph began, so the line shown is
            // the path the dash will take.
            nonBossTelegraphTimer -= deltaTime;
            if (nonBossTelegraphTimer <= 0f)
            {
                StartNonBossTelegraphDashMove();
                return;
            }

            DrawNonBossMoveTelegraph(nonBossDashStart, nonBossDashEnd);
        }

        /// <summary>
        /// Lerps linearly over at least 0.05 seconds; on arrival it aims the next dash at the
        /// player's current position and arms the cooldown.
        /// </summary>
        private void TickNonBossTelegraphDashMove(float deltaTime)
        {
            float dashDuration = Mathf.Max(0.05f, nonBossMoveConfig.telegraphDashSeconds);
            nonBossDashTimer += deltaTime;
            float normalized = Mathf.Clamp01(nonBossDashTimer / dashDuration);
            transform.position = Vector3.Lerp(nonBossDashStart, nonBossDashEnd, normalized);
            SetMoveTelegraphVisible(false);

            if (normalized < 1f)
            {
                return;
            }

            nonBossTelegraphDashMoving = false;
            nonBossTelegraphCooldownTimer = Mathf.Max(0f, nonBossMoveConfig.telegraphDashCooldownSeconds);
            nonBossDashStart = transform.position;
            RefreshNonBossTelegraphDirection();
            nonBossDashEnd = nonBossDashStart
                + nonBossTelegraphDirection * Mathf.Max(0.05f, nonBossMoveConfig.telegraphDashDistance);
            nonBossTelegraphTimer = Mathf.Max(0.05f, nonBossMoveConfig.telegraphSeconds);
        }

        /// <summary>
        /// Starts the loop at the current position, aims at the player and shows the line at once.
        /// </summary>
        private void BeginNonBossTelegraphDashCycle()
        {
            nonBossTelegraphDashActive = true;
            nonBossTelegraphDashMoving = false;
            nonBossTelegraphCooldownTimer = 0f;
            nonBossDashTimer = 0f;
            nonBossDashStart = transform.position;
            RefreshNonBossTelegraphDirection();
            nonBossDashEnd = nonBossDashStart
                + nonBossTelegraphDirection * Mathf.Max(0.05f, nonBossMoveConfig.telegraphDashDistance);
            nonBossTelegraphTimer = Mathf.Max(0.05f, nonBossMoveConfig.telegraphSeconds);
            DrawNonBossMoveTelegraph(nonBossDashStart, nonBossDashEnd);
        }

        /// <summary>
        /// The end point is recomputed from the current position with the stored direction; the
        /// direction itself is not refreshed here.
        /// </summary>
        private void StartNonBossTelegraphDashMove()
        {
            nonBossTelegraphDashMoving = true;
            nonBossDashTimer = 0f;
            nonBossDashStart = transform.position;
            nonBossDashEnd = nonBossDashStart
                + nonBossTelegraphDirection * Mathf.Max(0.05f, nonBossMoveConfig.telegraphDashDistance);
            SetMoveTelegraphVisible(false);
        }

        /// <summary>
        /// Unit direction from the enemy to the player in the XY plane, or straight down when there
        /// is no player or the two are within 0.01 units.
        /// </summary>
        private void RefreshNonBossTelegraphDirection()
        {
            Vector3 source = transform.position;
            Vector3 direction = Vector3.down;
            if (playerTransform != null)
            {
                direction = playerTransform.position - source;
                direction.z = 0f;
            }

            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = Vector3.down;
            }

            nonBossTelegraphDirection = direction.normalized;
        }

        /// <summary>
        /// Speed priority: the config's positive moveSpeed, then the stage enemy speed, then 1 unit
        /// per second.
        /// </summary>
        private float ResolveNonBossMoveSpeed()
        {
            if (nonBossMoveConfig.moveSpeed > 0f)
            {
                return nonBossMoveConfig.moveSpeed;
            }

            if (stageTimelineData != null)
            {
                return stageTimelineData.EnemyMoveSpeed;
            }

            return 1f;
        }

        /// <summary>
        /// Quadratic easing curves. At t = 0.25: EaseIn gives 0.0625, EaseOut 0.4375, EaseInOut
        /// 0.125; Linear and unknown values return t itself.
        /// </summary>
        private static float EvaluateMoveEase(Game.Data.BossData.MobMoveEase ease, float t)
        {
            t = Mathf.Clamp01(t);
            switch (ease)
            {
                case Game.Data.BossData.MobMoveEase.EaseIn:
                    return t * t;
                case Game.Data.BossData.MobMoveEase.EaseOut:
                    return 1f - (1f - t) * (1f - t);
                case Game.Data.BossData.MobMoveEase.EaseInOut:
                    if (t < 0.5f)
                    {
                        return 2f * t * t;
                    }

                    return 1f - 2f * (1f - t) * (1f - t);
                default:
                    return t;
            }
        }

        /// <summary>
        /// A value of 0 or less selects the 0.35 second default.
        /// </summary>
        private static float ResolveBossPhaseTransitionSeconds(Game.Data.BossData.MobMoveConfig config)
        {
            if (config.bossPhaseTransitionSeconds <= 0f)
            {
                return DefaultBossPhaseTransitionSeconds;
            }

            return config.bossPhaseTransitionSeconds;
        }

        /// <summary>
        /// Maps the boss ease enum onto the mob curves; any value not listed uses EaseOut.
        /// </summary>
        private static float EvaluateBossPhaseTransitionEase(
            Game.Data.BossData.BossPhaseTransitionEase ease,
            float t)
        {
            switch (ease)
            {
                case Game.Data.BossData.BossPhaseTransitionEase.Linear:
                    return EvaluateMoveEase(Game.Data.BossData.MobMoveEase.Linear, t);
                case Game.Data.BossData.BossPhaseTransitionEase.EaseIn:
                    return EvaluateMoveEase(Game.Data.BossData.MobMoveEase.EaseIn, t);
                case Game.Data.BossData.BossPhaseTransitionEase.EaseInOut:
                    return EvaluateMoveEase(Game.Data.BossData.MobMoveEase.EaseInOut, t);
                default:
                    return EvaluateMoveEase(Game.Data.BossData.MobMoveEase.EaseOut, t);
            }
        }

        /// <summary>
        /// Uniform random point in a box around the spawn point or a configured centre; negative
        /// half extents count as zero, which pins that axis to the centre.
        /// </summary>
        private Vector3 ResolveRandomRangeTarget()
        {
            Vector2 center = nonBossMoveConfig.randomUseSpawnAsCenter
                ? (Vector2)nonBossSpawnPosition
                : nonBossMoveConfig.randomCenter;
            Vector2 halfExtents = new Vector2(
                Mathf.Max(0f, nonBossMoveConfig.randomHalfExtents.x),
                Mathf.Max(0f, nonBossMoveConfig.randomHalfExtents.y));

            float x = Random.Range(center.x - halfExtents.x, center.x + halfExtents.x);
            float y = Random.Range(center.y - halfExtents.y, center.y + halfExtents.y);
            return new Vector3(x, y, nonBossSpawnPosition.z);
        }

        /// <summary>
        /// Draws the dash warning line; a width of 0 or less falls back to 0.08, and a colour with
        /// zero alpha falls back to a default orange-red.
        /// </summary>
        private void DrawNonBossMoveTelegraph(Vector3 start, Vector3 end)
        {
            LineRenderer renderer = EnsureNonBossMoveTelegraphRenderer();
            if (renderer == null)
            {
                return;
            }

            float width = Mathf.Max(
                0.01f,
                nonBossMoveConfig.telegraphLineWidth <= 0f ? 0.08f : nonBossMoveConfig.telegraphLineWidth);
            Color color = nonBossMoveConfig.telegraphLineColor.a <= 0f
                ? new Color(1f, 0.3f, 0.1f, 0.85f)
                : nonBossMoveConfig.telegraphLineColor;

            renderer.startWidth = width;
            renderer.endWidth = width;
            renderer.startColor = color;
            renderer.endColor = color;
            renderer.SetPosition(0, start);
            renderer.SetPosition(1, end);
            renderer.enabled = true;
        }

        private void SetMoveTelegraphVisible(bool visible)
        {
            if (nonBossMoveTelegraphRenderer != null)
            {
                nonBossMoveTelegraphRenderer.enabled = visible;
            }
        }

        /// <summary>
        /// Creates the telegraph line on first use as a child of the enemy; the line uses
        /// world-space positions so the child's transform does not shift it.
        /// </summary>
        private LineRenderer EnsureNonBossMoveTelegraphRenderer()
        {
            if (nonBossMoveTelegraphRenderer != null)
            {
                return nonBossMoveTelegraphRenderer;
            }

            GameObject lineObject = new GameObject("MobMoveTelegraph");
            lineObject.transform.SetParent(transform, false);
            lineObject.transform.localPosition = Vector3.zero;

            LineRenderer renderer = lineObject.AddComponent<LineRenderer>();
            renderer.useWorldSpace = true;
            renderer.positionCount = 2;
            renderer.numCapVertices = 2;
            renderer.numCornerVertices = 2;
            renderer.alignment = LineAlignment.View;
            renderer.textureMode = LineTextureMode.Stretch;
            renderer.sortingLayerID = spriteRenderer != null ? spriteRenderer.sortingLayerID : 0;
            // Sorts two orders above the enemy sprite, putting the line in front of the body.
            renderer.sortingOrder = spriteRenderer != null ? spriteRenderer.sortingOrder + 2 : 2;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            renderer.allowOcclusionWhenDynamic = false;
            renderer.enabled = false;

            // The shared material prefers the Sprites/Default shader and falls back to
            // Unlit/Color; if neither is found the renderer keeps its own material.
            if (mobMoveTelegraphMaterial == null)
            {
                Shader sprites = Shader.Find("Sprites/Default");
                Shader unlit = Shader.Find("Unlit/Color");
                Shader candidate = sprites != null ? sprites : unlit;
                if (candidate != null)
                {
                    mobMoveTelegraphMaterial = new Material(candidate);
                    mobMoveTelegraphMaterial.hideFlags = HideFlags.HideAndDontSave;
                }
            }

            if (mobMoveTelegraphMaterial != null)
            {
                renderer.material = mobMoveTelegraphMaterial;
            }

            nonBossMoveTelegraphRenderer = renderer;
            return renderer;
        }

        /// <summary>
        /// Clamps the index into range, and returns the current position when no path exists so
        /// callers moving toward it stay still.
        /// </summary>
        private Vector3 ResolvePathWaypoint(int index)
        {
            int count = GetResolvedPathPointCount();
            if (count <= 0)
            {
                return transform.position;
            }

            int safeIndex = Mathf.Clamp(index, 0, count - 1);
            return nonBossResolvedPathPoints[safeIndex];
        }

        private int GetResolvedPathPointCount()
        {
            return nonBossResolvedPathPoints == null ? 0 : nonBossResolvedPathPoints.Length;
        }

        /// <summary>
        /// Turns authored points into world waypoints: one per point for linear paths, or a
        /// Catmull-Rom sampling when splines are on and there are at least three points.
        /// </summary>
        private Vector3[] BuildResolvedPathPoints(Game.Data.BossData.MobMoveConfig config)
        {
            Vector2[] points = config.pathPoints;
            if (points == null || points.Length == 0)
            {
                return null;
            }

            bool useSpline = config.pathUseSplineCurve && points.Length >= 3;
            if (!useSpline)
            {
                Vector3[] linearResolved = new Vector3[points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    linearResolved[i] = ResolvePathPoint(points[i], config.pathUseSpawnAsOrigin);
                }

                return linearResolved;
            }

            // 1 to 24 samples per segment plus the final point; e.g. 4 points with 8 subdivisions
            // give 3*8+1 = 25 waypoints.
            int subdivisions = Mathf.Clamp(config.pathSplineSubdivisionsPerSegment, 1, 24);
            int segmentCount = points.Length - 1;
            Vector3[] resolved = new Vector3[segmentCount * subdivisions + 1];
            int write = 0;

            for (int segment = 0; segment < segmentCount; segment++)
            {
                // At the ends the missing neighbour is clamped to the endpoint itself so the curve
                // still passes through the first and last points.
                Vector3 p0 = ResolvePathPoint(points[Mathf.Max(0, segment - 1)], config.pathUseSpawnAsOrigin);
                Vector3 p1 = ResolvePathPoint(points[segment], config.pathUseSpawnAsOrigin);
                Vector3 p2 = ResolvePathPoint(points[segment + 1], config.pathUseSpawnAsOrigin);
                Vector3 p3 = ResolvePathPoint(
                    points[Mathf.Min(points.Length - 1, segment + 2)],
                    config.pathUseSpawnAsOrigin);

                for (int sub = 0; sub < subdivisions; sub++)
                {
                    // t runs from 0 up to (n-1)/n, so each segment's end sample is left to the
                    // next segment, and the path's final point is written after the loop.
                    float t = sub / (float)subdivisions;
                    resolved[write++] = SampleCatmullRom(p0, p1, p2, p3, t);
                }
            }

            resolved[write] = ResolvePathPoint(points[points.Length - 1], config.pathUseSpawnAsOrigin);
            return resolved;
        }

        /// <summary>
        /// Either an offset from the spawn position or an absolute XY that takes its z from the
        /// spawn.
        /// </summary>
        private Vector3 ResolvePathPoint(Vector2 point, bool useSpawnAsOrigin)
        {
            if (useSpawnAsOrigin)
            {
                return nonBossSpawnPosition + new Vector3(point.x, point.y, 0f);
            }

            return new Vector3(point.x, point.y, nonBossSpawnPosition.z);
        }

        /// <summary>
        /// Uniform Catmull-Rom spline: returns p1 at t = 0 and p2 at t = 1, with p0 and p3 only
        /// shaping the curve in between.
        /// </summary>
        private static Vector3 SampleCatmullRom(
            Vector3 p0,
            Vector3 p1,
            Vector3 p2,
            Vector3 p3,
            float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (
                2f * p1
                + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// With no stage data nothing counts as out of bounds, so mobs are never culled that way.
        /// </summary>
        private bool IsOutOfPlayAreaBounds(Vector3 position, float margin)
        {
            if (stageTimelineData == null)
            {
                return false;
            }

            return position.x < stageTimelineData.PlayAreaXMin - margin
                || position.x > stageTimelineData.PlayAreaXMax + margin
                || position.y < stageTimelineData.PlayAreaYMin - margin
                || position.y > stageTimelineData.PlayAreaYMax + margin;
        }

        /// <summary>
        /// Clamps damage to the remaining HP and returns true only for the lethal hit; e.g. 3 HP
        /// hit for 5 reports 3 applied and deactivates. Zero or negative damage and hits on an
        /// inactive enemy apply nothing and return false.
        /// </summary>
        public bool ApplyDamage(float damage, out float appliedDamage)
        {
            appliedDamage = 0f;
            if (!IsActive)
            {
                return false;
            }

            appliedDamage = Mathf.Min(damage, hp);
            if (appliedDamage <= 0f)
            {
                return false;
            }

            hp -= appliedDamage;
            if (hp > 0f)
            {
                return false;
            }

            Deactivate();
            return true;
        }

        /// <summary>
        /// Guarded by IsActive, so repeated calls release to the pool only once. It hides hazards
        /// and restores the mask before the object is hidden and handed back.
        /// </summary>
        public void Deactivate()
        {
            if (!IsActive)
            {
                return;
            }

            IsActive = false;
            // Clearing boss mode means a later Activate starts as a mob unless asBoss is passed
            // again.
            bossMode = false;
            SetMoveTelegraphVisible(false);
            ReleaseAllLasers();
            ReleaseAllEffectStrikes();
            RestoreDefaultMaskInteraction();
            gameObject.SetActive(false);
            ownerPool.Release(this);
        }

        /// <summary>
        /// Inside the play-area mask while the projectile mask flag is set; otherwise the mask
        /// interaction recorded at Initialize.
        /// </summary>
        private void ApplyMaskInteraction()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            spriteRenderer.maskInteraction = PooledProjectile.PlayAreaVisualMaskActive
                ? SpriteMaskInteraction.VisibleInsideMask
                : defaultMaskInteraction;
        }

        private void RestoreDefaultMaskInteraction()
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.maskInteraction = defaultMaskInteraction;
            }
        }

        /// <summary>
        /// Ignores values of 0 or less; shortens a pending wait but never lengthens it, e.g. 2.0
        /// left with a new 0.5 interval becomes 0.5.
        /// </summary>
        public void SetFireInterval(float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }

            fireInterval = seconds;
            fireTimer = Mathf.Min(fireTimer, fireInterval);
        }

        public void SetMobPhaseKillProgressNormalized(float normalized)
        {
            mobPhaseKillProgressNormalized = Mathf.Clamp01(normalized);
        }

        /// <summary>
        /// Loads a boss phase: element sequencing restarts at the first element, with element 0
        /// from the phase as a single fallback when the list is empty, then movement, fire interval
        /// and overlaps are set for that element.
        /// </summary>
        public void ApplyBossPhaseSettings(Game.Data.BossData.PhaseData phase)
        {
            currentPhase = phase;
            activeElements = phase.attackElements;
            activeElementIndex = 0;
            activeElementElapsed = 0f;
            if (activeElements == null || activeElements.Length == 0)
            {
                activeElements = new Game.Data.BossData.AttackElement[] { phase.GetAttackElement(0) };
            }

            mainSpiralAngleDegrees = 0f;
            ApplyBossMovementForCurrentElement();
            ApplyCurrentElementFireInterval();
            SetupCurrentElementOverlaps();
        }

        /// <summary>
        /// An element with its own boss move replaces the phase's movement with that config and
        /// forces movement on while the element runs.
        /// </summary>
        private void ApplyBossMovementForCurrentElement()
        {
            if (!bossMode)
            {
                return;
            }

            Game.Data.BossData.AttackElement element = GetCurrentElement();
            if (element.overrideBossMove)
            {
                Game.Data.BossData.PhaseData overridePhase = currentPhase;
                overridePhase.enableBossMove = true;
                overridePhase.bossMoveConfig = element.bossMoveConfig;
                ApplyBossMovementForPhase(overridePhase);
                return;
            }

            ApplyBossMovementForPhase(currentPhase);
        }

        /// <summary>
        /// Turning movement off also cancels any slide and hides the dash line; otherwise the
        /// config is applied from the current position without snapping.
        /// </summary>
        private void ApplyBossMovementForPhase(Game.Data.BossData.PhaseData phase)
        {
            if (!bossMode)
            {
                bossPhaseMoveEnabled = false;
                bossPhaseTransitionActive = false;
                return;
            }

            bossPhaseMoveEnabled = phase.enableBossMove;
            if (!bossPhaseMoveEnabled)
            {
                bossPhaseTransitionActive = false;
                SetMoveTelegraphVisible(false);
                return;
            }

            Game.Data.BossData.MobMoveConfig config = phase.bossMoveConfig;
            // None is treated as Fixed so a boss with movement enabled holds position instead of
            // drifting down like a mob.
            if (config.mode == Game.Data.BossData.MobMoveMode.None)
            {
                config.mode = Game.Data.BossData.MobMoveMode.Fixed;
            }

            nonBossMoveConfig = config;
            SetupNonBossMovement(transform.position, nonBossMoveConfig, false);
            BeginBossPhaseTransitionIfNeeded(nonBossMoveConfig);
        }

        /// <summary>
        /// Nothing fires without a player or a projectile pool. Mobs use their current custom
        /// element, then the custom pattern, then a default shot aimed at the player; bosses fire
        /// their current element's main pattern. A disabled element fires nothing.
        /// </summary>
        private void Shoot()
        {
            if (playerTransform == null || enemyProjectilePool == null)
            {
                return;
            }

            if (!bossMode)
            {
                if (useCustomNonBossAttackElements)
                {
                    Game.Data.BossData.AttackElement customElement = GetCurrentElement();
                    if (!customElement.enabled)
                    {
                        return;
                    }

                    ShootPattern(
                        ref nonBossSpiralAngleDegrees,
                        customElement.mainPattern);
                    return;
                }

                if (useCustomNonBossPattern)
                {
                    ShootPattern(
                        ref nonBossSpiralAngleDegrees,
                        customNonBossPattern);
                    return;
                }

                // The default mob shot uses the stage bullet speed at multiplier 1, no visual
                // profile and stage lifetime, or 7 seconds without stage data.
                Vector3 defaultDirection = (playerTransform.position - transform.position).normalized;
                float defaultLifetime = stageTimelineData == null
                    ? 7f
                    : stageTimelineData.EnemyProjectileLifetimeSeconds;
                SpawnEnemyBullet(
                    defaultDirection,
                    1f,
                    defaultLifetime,
                    null,
                    skipNormalize: false,
                    scaleMultiplier: 1f);
                return;
            }

            Game.Data.BossData.AttackElement element = GetCurrentElement();
            if (!element.enabled)
            {
                return;
            }

            ShootMainPattern(element.mainPattern);
        }

        private void ShootMainPattern(Game.Data.BossData.PatternShotConfig pattern)
        {
            if (bossMode)
            {
                ShootPattern(ref mainSpiralAngleDegrees, pattern);
            }
            else
            {
                ShootPattern(ref nonBossSpiralAngleDegrees, pattern);
            }
        }

        /// <summary>
        /// Each overlap keeps its own spiral angle so overlapping spirals rotate independently; an
        /// out-of-range index falls back to the shared main angle.
        /// </summary>
        private void ShootOverlapPattern(int overlapIndex, Game.Data.BossData.PatternShotConfig pattern)
        {
            if (overlapSpiralAngles == null || overlapIndex < 0 || overlapIndex >= overlapSpiralAngles.Length)
            {
                if (bossMode)
                {
                    ShootPattern(ref mainSpiralAngleDegrees, pattern);
                }
                else
                {
                    ShootPattern(ref nonBossSpiralAngleDegrees, pattern);
                }

                return;
            }

            float angle = overlapSpiralAngles[overlapIndex];
            // The angle is passed through a local and then written back, so the next shot of this
            // overlap continues from where this one stopped.
            ShootPattern(ref angle, pattern);
            overlapSpiralAngles[overlapIndex] = angle;
        }

        /// <summary>
        /// Dispatches on the pattern kind. Summon, laser and effect-strike patterns skip the shared
        /// fire sound because they play their own cues; any kind not listed becomes a single aimed
        /// shot.
        /// </summary>
        private void ShootPattern(
            ref float spiralAngleDegrees,
            Game.Data.BossData.PatternShotConfig pattern)
        {
            switch (pattern.pattern)
            {
                case Game.Data.BossData.BossAttackPattern.Fan:
                    PlayPatternFireSfx(pattern);
                    ShootFan(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.Spiral:
                    PlayPatternFireSfx(pattern);
                    ShootSpiral(
                        ref spiralAngleDegrees,
                        pattern,
                        Mathf.Abs(pattern.spiralStepDegrees));
                    break;
                case Game.Data.BossData.BossAttackPattern.SpiralReverse:
                    PlayPatternFireSfx(pattern);
                    ShootSpiral(
                        ref spiralAngleDegrees,
                        pattern,
                        -Mathf.Abs(pattern.spiralStepDegrees));
                    break;
                case Game.Data.BossData.BossAttackPattern.DelayedOrbitShot:
                    PlayPatternFireSfx(pattern);
                    ShootDelayedOrbit(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.CurvingHoming:
                    PlayPatternFireSfx(pattern);
                    ShootCurvingHoming(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.SummonTurretFailBurst:
                    ShootSummonTurretFailBurst(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.Laser:
                    ShootLaser(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.FixedDirection:
                    PlayPatternFireSfx(pattern);
                    ShootFixedDirection(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.ParabolicRain:
                    PlayPatternFireSfx(pattern);
                    ShootParabolicRain(ref spiralAngleDegrees, pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.SineWave:
                    PlayPatternFireSfx(pattern);
                    ShootSineWave(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.RandomFanSpray:
                    PlayPatternFireSfx(pattern);
                    ShootRandomFanSpray(pattern);
                    break;
                case Game.Data.BossData.BossAttackPattern.EffectStrike:
                    ShootEffectStrike(pattern);
                    break;
                default:
                    PlayPatternFireSfx(pattern);
                    ShootAimed(pattern);
                    break;
            }
        }

        /// <summary>
        /// Sound priority: the pattern's configured override, then its cue, then the visual
        /// profile's sound, and finally ResolvePatternFireSfxCue, which ends at the default boss
        /// fire cue.
        /// </summary>
        private void PlayPatternFireSfx(Game.Data.BossData.PatternShotConfig pattern)
        {
            if (pattern.fireSfxOverride.IsConfigured)
            {
                Game.Systems.SfxDirector.Play(pattern.fireSfxOverride);
                return;
            }

            if (pattern.fireSfxCue != Game.Systems.SfxCueId.None)
            {
                Game.Systems.SfxDirector.Play(pattern.fireSfxCue);
                return;
            }

            if (pattern.visual != null && pattern.visual.FireSfx.IsConfigured)
            {
                Game.Systems.SfxDirector.Play(pattern.visual.FireSfx);
                return;
            }

            Game.Systems.SfxCueId resolved = ResolvePatternFireSfxCue(pattern);
            if (resolved != Game.Systems.SfxCueId.None)
            {
                Game.Systems.SfxDirector.Play(resolved);
            }
        }

        private static Game.Systems.SfxCueId ResolvePatternFireSfxCue(
            Game.Data.BossData.PatternShotConfig pattern)
        {
            if (pattern.fireSfxCue != Game.Systems.SfxCueId.None)
            {
                return pattern.fireSfxCue;
            }

            if (pattern.visual != null
                && pattern.visual.FireSfxCue != Game.Systems.SfxCueId.None)
            {
                return pattern.visual.FireSfxCue;
            }

            return Game.Systems.SfxCueId.BossBulletFire;
        }

        /// <summary>
        /// A single bullet from the shot origin aimed at the player's current position.
        /// </summary>
        private void ShootAimed(Game.Data.BossData.PatternShotConfig pattern)
        {
            Vector3 origin = ResolveShotOrigin(pattern);
            Vector3 direction = (playerTransform.position - origin).normalized;
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);
            SpawnEnemyBulletFrom(
                origin,
                direction,
                pattern.projectileSpeedMultiplier,
                lifetime,
                pattern.visual,
                skipNormalize: false,
                scaleMultiplier: pattern.projectileScaleMultiplier);
        }

        /// <summary>
        /// Spreads bullets evenly across fanSpreadDegrees centred on the player; e.g. 5 bullets
        /// over 60 degrees have a step of 15, giving -30, -15, 0, 15 and 30 around the aim line.
        /// </summary>
        private void ShootFan(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            Vector3 origin = ResolveShotOrigin(pattern);
            Vector3 towardPlayer = (playerTransform.position - origin).normalized;
            float centerAngle = Mathf.Atan2(towardPlayer.y, towardPlayer.x) * Mathf.Rad2Deg;
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);

            if (count == 1)
            {
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(centerAngle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
                return;
            }

            float halfSpread = pattern.fanSpreadDegrees * 0.5f;
            float step = pattern.fanSpreadDegrees / (count - 1);
            for (int i = 0; i < count; i++)
            {
                float angle = centerAngle - halfSpread + step * i;
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
            }
        }

        /// <summary>
        /// Fires an even ring, 360/count degrees apart, starting at the stored angle, then turns
        /// that angle by the step for the next shot; e.g. 4 bullets are 90 degrees apart. The angle
        /// is pulled back by 360 once it passes ±360.
        /// </summary>
        private void ShootSpiral(
            ref float spiralAngleDegrees,
            Game.Data.BossData.PatternShotConfig pattern,
            float stepDegrees)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            float ringStep = count > 1 ? 360f / count : 0f;
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);
            Vector3 origin = ResolveShotOrigin(pattern);

            for (int i = 0; i < count; i++)
            {
                float angle = spiralAngleDegrees + ringStep * i;
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
            }

            spiralAngleDegrees += stepDegrees;
            if (spiralAngleDegrees > 360f)
            {
                spiralAngleDegrees -= 360f;
            }

            if (spiralAngleDegrees < -360f)
            {
                spiralAngleDegrees += 360f;
            }
        }

        /// <summary>
        /// Spawns a still ring of bullets around the shot origin, each told to launch at the player
        /// after its delay. Launches are staggered by closeness: e.g. delay 1, ratio 0.5 and 5
        /// bullets give a 0.5 second window, 0.125 per rank, so the closest bullet launches at 1.0
        /// and the farthest at 1.5.
        /// </summary>
        private void ShootDelayedOrbit(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.delayedOrbitCount);
            float radius = Mathf.Max(0.1f, pattern.delayedOrbitRadius);
            float baseDelay = Mathf.Max(0f, pattern.delayedLaunchDelaySeconds);
            // With no base delay the window is still computed from 0.05 seconds, so the ratio
            // keeps a small stagger.
            float staggerWindow = Mathf.Max(0.05f, baseDelay)
                * Mathf.Clamp01(pattern.delayedLaunchAimStaggerRatio);
            float launchStagger = count <= 1 ? 0f : staggerWindow / (count - 1);
            float speed = stageTimelineData.EnemyBulletSpeed
                * Mathf.Max(0.1f, pattern.delayedLaunchSpeedMultiplier);
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);
            Vector3 delayedTarget = playerTransform == null
                ? transform.position + Vector3.down
                : playerTransform.position;
            Vector3 origin = ResolveShotOrigin(pattern);
            // Ring centres are expressed relative to the enemy, which is why the enemy's transform
            // is passed along with them.
            Vector3 centerOffset = origin - transform.position;
            float startAngle = pattern.delayedOrbitStartAngleDegrees;

            for (int i = 0; i < count; i++)
            {
                float angle = startAngle + (360f / count) * i;
                Vector3 center = centerOffset + AngleToDirection(angle) * radius;
                int launchRank = ResolveDelayedOrbitLaunchRank(
                    i,
                    count,
                    radius,
                    delayedTarget,
                    centerOffset,
                    startAngle);
                float delay = baseDelay + launchStagger * launchRank;

                // The spawn point is the shot origin plus this bullet's ring offset, with zero
                // velocity until its configured launch.
                PooledProjectile projectile = enemyProjectilePool.Spawn(
                    origin + (center - centerOffset),
                    Vector3.zero,
                    ProjectileOwner.Enemy,
                    1f,
                    lifetime,
                    pattern.visual,
                    pattern.projectileScaleMultiplier);

                if (projectile != null)
                {
                    projectile.ConfigureDelayedOrbitLaunch(
                        transform,
                        center,
                        delay,
                        playerTransform,
                        speed);
                    projectile.ConfigureDelayedOrbitLaunchSfx(
                        pattern.delayedOrbitLaunchSfx,
                        pattern.delayedOrbitLaunchSfxCue);
                }
            }
        }

        /// <summary>
        /// Rank equals the number of other ring bullets closer to the player, ties broken by lower
        /// index, so the closest gets 0 and every rank from 0 to count-1 is used once.
        /// </summary>
        private int ResolveDelayedOrbitLaunchRank(
            int bulletIndex,
            int count,
            float radius,
            Vector3 playerPosition,
            Vector3 centerOffset,
            float startAngleDegrees)
        {
            Vector3 bossPosition = transform.position;
            Vector3 bulletOffset = centerOffset
                + AngleToDirection(startAngleDegrees + (360f / count) * bulletIndex) * radius;
            float bulletDistanceSqr = (bossPosition + bulletOffset - playerPosition).sqrMagnitude;
            int closerOrEarlierCount = 0;

            for (int otherIndex = 0; otherIndex < count; otherIndex++)
            {
                if (otherIndex == bulletIndex)
                {
                    continue;
                }

                Vector3 otherOffset = centerOffset
                    + AngleToDirection(startAngleDegrees + (360f / count) * otherIndex) * radius;
                float otherDistanceSqr = (bossPosition + otherOffset - playerPosition).sqrMagnitude;
                if (otherDistanceSqr < bulletDistanceSqr
                    || (Mathf.Approximately(otherDistanceSqr, bulletDistanceSqr)
                        && otherIndex < bulletIndex))
                {
                    closerOrEarlierCount++;
                }
            }

            return closerOrEarlierCount;
        }

        /// <summary>
        /// Each bullet takes an independent random angle within ±half the spread around a fixed
        /// heading, or around the player direction when that mode is set and a player exists.
        /// </summary>
        private void ShootRandomFanSpray(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            Vector3 origin = ResolveShotOrigin(pattern);
            float centerAngle = pattern.fixedDirectionDegrees;
            if (pattern.randomFanCenterMode == Game.Data.BossData.RandomFanCenterMode.PlayerDirection
                && playerTransform != null)
            {
                Vector3 toPlayer = (playerTransform.position - origin).normalized;
                // A player standing on the origin gives a near-zero vector, so the fixed heading
                // is kept instead of an undefined angle.
                if (toPlayer.sqrMagnitude > 0.0001f)
                {
                    centerAngle = Mathf.Atan2(toPlayer.y, toPlayer.x) * Mathf.Rad2Deg;
                }
            }

            float halfSpread = Mathf.Max(0f, pattern.fanSpreadDegrees) * 0.5f;
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);

            for (int i = 0; i < count; i++)
            {
                float angle = centerAngle + Random.Range(-halfSpread, halfSpread);
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
            }
        }

        /// <summary>
        /// A fan aimed at the player whose bullets are then given the player as a homing target
        /// with the pattern's turn rate. The start offset is minus half the spread, so 3 bullets
        /// over 40 degrees leave at -20, 0 and +20.
        /// </summary>
        private void ShootCurvingHoming(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            Vector3 origin = ResolveShotOrigin(pattern);
            Vector3 toPlayer = (playerTransform.position - origin).normalized;
            float centerAngle = Mathf.Atan2(toPlayer.y, toPlayer.x) * Mathf.Rad2Deg;
            float spread = Mathf.Max(0f, pattern.curvingSpreadDegrees);
            
            float halfSpread = count == 1 ? 0f : -spread * 0.5f;
            float step = count <= 1 ? 0f : spread / (count - 1);
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);

            for (int i = 0; i < count; i++)
            {
                float angle = centerAngle + halfSpread + step * i;
                Vector3 shotDirection = AngleToDirection(angle);
                // AngleToDirection already returns a unit vector, so normalization is skipped.
                PooledProjectile projectile = SpawnEnemyBulletFrom(
                    origin,
                    shotDirection,
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: true,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
                if (projectile != null)
                {
                    projectile.ConfigureCurvingHoming(
                        playerTransform,
                        pattern.curvingTurnRateDegPerSec);
                }
            }
        }

        /// <summary>
        /// Only one turret at a time: while the previous one is alive the pattern does nothing. The
        /// turret is spawned as a mob at the shot origin plus the summon offset with at least 0.1
        /// HP.
        /// </summary>
        private void ShootSummonTurretFailBurst(Game.Data.BossData.PatternShotConfig pattern)
        {
            if (summonedTurret != null && summonedTurret.IsActive)
            {
                return;
            }

            Vector3 spawn = ResolveShotOrigin(pattern) + new Vector3(pattern.summonOffset.x, pattern.summonOffset.y, 0f);
            summonedTurret = ownerPool.Spawn(
                spawn,
                playerTransform,
                enemyProjectilePool,
                stageTimelineData,
                bossMode: false,
                hpOverride: Mathf.Max(0.1f, pattern.summonTurretHp),
                fireIntervalOverride: stageTimelineData.EnemyFireInterval);
            // The failure check is armed only if the spawn returned an active turret; the deadline
            // is measured in scaled game time.
            summonFailureArmed = summonedTurret != null && summonedTurret.IsActive;
            summonFailureDeadline = Time.time + Mathf.Max(0f, pattern.summonFailureSeconds);
        }

        /// <summary>
        /// Sets up a pooled laser that starts in Telegraph. Its fire point is stored relative to
        /// the enemy, so until it locks the beam origin follows the enemy.
        /// </summary>
        private void ShootLaser(Game.Data.BossData.PatternShotConfig pattern)
        {
            if (playerTransform == null)
            {
                return;
            }

            ActiveLaserState laser = AcquireLaserState();
            laser.Id = nextLaserId++;
            laser.Visual = pattern.visual;
            laser.TargetMode = pattern.laserTargetMode;
            laser.FirePointOffset = (Vector2)(ResolveShotOrigin(pattern) - transform.position)
                + pattern.laserFirePointOffset;
            laser.FixedTargetOffset = pattern.laserFixedTargetOffset;
            // A colour with zero alpha selects the default translucent red telegraph.
            laser.TelegraphTint = pattern.laserTelegraphColor.a <= 0f
                ? new Color(1f, 0.2f, 0.2f, 0.5f)
                : pattern.laserTelegraphColor;
            laser.LockedTelegraphTint = ResolveLockedTelegraphTint(laser.TelegraphTint);
            laser.TelegraphSeconds = Mathf.Max(0.05f, pattern.laserTelegraphSeconds);
            // Only TrackingToLock follows the player, for the given fraction of the telegraph;
            // e.g. 1 second at ratio 0.6 tracks for 0.6 seconds and then locks. Other modes get 0
            // and lock on the first endpoint update.
            laser.TrackSeconds = laser.TargetMode == Game.Data.BossData.LaserTargetMode.TrackingToLock
                ? laser.TelegraphSeconds * Mathf.Clamp01(pattern.laserTrackRatio)
                : 0f;
            laser.RevealSeconds = Mathf.Max(0.05f, pattern.laserRevealSeconds);
            laser.HoldSeconds = Mathf.Max(0f, pattern.laserHoldSeconds);
            laser.Width = Mathf.Max(0.02f, pattern.laserWidth);
            laser.ScaleMultiplier = Mathf.Max(0.05f, pattern.projectileScaleMultiplier);
            laser.FireSfx = pattern.laserFireSfx;
            laser.FireSfxCue = pattern.laserFireSfxCue;
            laser.Elapsed = 0f;
            laser.HoldElapsed = 0f;
            laser.Locked = false;
            laser.Active = true;
            laser.Phase = LaserPhase.Telegraph;

            if (laser.Root != null)
            {
                laser.Root.gameObject.SetActive(true);
            }

            Sprite laserSprite = pattern.visual != null ? pattern.visual.Sprite : null;
            if (laser.TelegraphRenderer != null)
            {
                laser.TelegraphRenderer.sprite = laserSprite;
            }

            if (laser.BeamRenderer != null)
            {
                laser.BeamRenderer.sprite = laserSprite;
            }

            // Endpoints are computed before the first draw so the telegraph never appears at stale
            // positions from the last use.
            UpdateLaserEndpoints(laser, forceLock: false);
            UpdateLaserVisual(laser, 0f, laser.TelegraphTint, showBeam: false);
            activeLasers.Add(laser);

            if (pattern.laserTelegraphSfx.IsConfigured)
            {
                Game.Systems.SfxDirector.Play(pattern.laserTelegraphSfx);
            }
            else if (pattern.laserTelegraphSfxCue != Game.Systems.SfxCueId.None)
            {
                Game.Systems.SfxDirector.Play(pattern.laserTelegraphSfxCue);
            }
        }

        /// <summary>
        /// Creates bulletsPerShot independent strikes, each with its own target, telegraph and
        /// active time, and plays the telegraph sound once for the whole volley.
        /// </summary>
        private void ShootEffectStrike(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            for (int i = 0; i < count; i++)
            {
                Vector2 strikePosition = ResolveEffectStrikeTarget(pattern);
                ActiveEffectStrikeState strike = AcquireEffectStrikeState();
                strike.Id = nextEffectStrikeId++;
                strike.Visual = pattern.visual;
                strike.TelegraphSeconds = Mathf.Max(0.05f, pattern.effectStrikeTelegraphSeconds);
                strike.ActiveSeconds = Mathf.Max(0.05f, pattern.effectStrikeActiveSeconds);
                strike.ScaleMultiplier = Mathf.Max(0.05f, pattern.projectileScaleMultiplier);
                // The hit radius and the visual scale share the projectile scale multiplier, each
                // with a floor of 0.05.
                strike.Radius = Mathf.Max(0.05f, pattern.effectStrikeRadius) * strike.ScaleMultiplier;
                strike.VisualScale = strike.ScaleMultiplier;
                strike.VisualRotationDegrees = 0f;
                strike.SpinDegreesPerSecond = 0f;
                strike.FlipXSign = pattern.effectStrikeRandomFlipX
                    && Random.value < 0.5f
                    ? -1f
                    : 1f;
                // With a visual profile, the profile's scale, orientation offset and, in SpinOnly
                // mode, its spin rate drive the strike's look and hit shape.
                if (strike.Visual != null)
                {
                    strike.VisualScale = Mathf.Max(0.01f, strike.Visual.Scale * strike.ScaleMultiplier);
                    strike.VisualRotationDegrees = strike.Visual.OrientationOffsetDegrees;
                    if (strike.Visual.Orientation
                        == BulletVisualProfile.OrientationMode.SpinOnly)
                    {
                        strike.SpinDegreesPerSecond = strike.Visual.SpinDegreesPerSecond;
                    }
                }
                strike.TelegraphTint = pattern.effectStrikeTelegraphColor.a <= 0f
                    ? new Color(1f, 0.85f, 0.35f, 0.55f)
                    : pattern.effectStrikeTelegraphColor;
                strike.Elapsed = 0f;
                strike.Phase = EffectStrikePhase.Telegraph;
                strike.ActiveSfx = pattern.effectStrikeActiveSfx;
                strike.ActiveSfxCue = pattern.effectStrikeActiveSfxCue;
                strike.Active = true;
                strike.Position = strikePosition;

                if (strike.Root != null)
                {
                    strike.Root.gameObject.SetActive(true);
                }

                UpdateEffectStrikeVisual(strike);
                activeEffectStrikes.Add(strike);
            }

            if (pattern.effectStrikeTelegraphSfx.IsConfigured)
            {
                Game.Systems.SfxDirector.Play(pattern.effectStrikeTelegraphSfx);
            }
            else if (pattern.effectStrikeTelegraphSfxCue != Game.Systems.SfxCueId.None)
            {
                Game.Systems.SfxDirector.Play(pattern.effectStrikeTelegraphSfxCue);
            }
        }

        /// <summary>
        /// Target rules: a fixed offset from the shot origin; or the player position, optionally
        /// jittered inside a min/max box; otherwise a random point in the configured box or, with
        /// no box, in the play area.
        /// </summary>
        private Vector2 ResolveEffectStrikeTarget(Game.Data.BossData.PatternShotConfig pattern)
        {
            if (pattern.effectStrikeTargetMode
                == Game.Data.BossData.EffectStrikeTargetMode.FixedWorldOffset)
            {
                return (Vector2)ResolveShotOrigin(pattern) + pattern.effectStrikeFixedOffset;
            }

            if (pattern.effectStrikeTargetMode
                == Game.Data.BossData.EffectStrikeTargetMode.PlayerPosition
                && playerTransform != null)
            {
                Vector2 playerPosition = playerTransform.position;
                Vector2 playerRandomMin = pattern.effectStrikeRandomMin;
                Vector2 playerRandomMax = pattern.effectStrikeRandomMax;
                // Min and max both within 0.01 units of zero count as unset, so the strike lands
                // exactly on the player.
                bool hasPlayerRandomOffset = playerRandomMin.sqrMagnitude > 0.0001f
                    || playerRandomMax.sqrMagnitude > 0.0001f;
                if (!hasPlayerRandomOffset)
                {
                    return playerPosition;
                }

                // Min and max are sorted per axis, so they may be given in either order.
                float playerRandomMinX = Mathf.Min(playerRandomMin.x, playerRandomMax.x);
                float playerRandomMaxX = Mathf.Max(playerRandomMin.x, playerRandomMax.x);
                float playerRandomMinY = Mathf.Min(playerRandomMin.y, playerRandomMax.y);
                float playerRandomMaxY = Mathf.Max(playerRandomMin.y, playerRandomMax.y);
                float offsetX = Random.Range(playerRandomMinX, playerRandomMaxX);
                float offsetY = Random.Range(playerRandomMinY, playerRandomMaxY);
                return playerPosition + new Vector2(offsetX, offsetY);
            }

            // Defaults of ±3 by ±4 apply when there is no stage data.
            float minX = stageTimelineData == null ? -3f : stageTimelineData.PlayAreaXMin;
            float maxX = stageTimelineData == null ? 3f : stageTimelineData.PlayAreaXMax;
            float minY = stageTimelineData == null ? -4f : stageTimelineData.PlayAreaYMin;
            float maxY = stageTimelineData == null ? 4f : stageTimelineData.PlayAreaYMax;

            Vector2 configuredMin = pattern.effectStrikeRandomMin;
            Vector2 configuredMax = pattern.effectStrikeRandomMax;
            bool useConfiguredRandomBounds = configuredMin.sqrMagnitude > 0.0001f
                || configuredMax.sqrMagnitude > 0.0001f;
            if (useConfiguredRandomBounds)
            {
                minX = Mathf.Min(configuredMin.x, configuredMax.x);
                maxX = Mathf.Max(configuredMin.x, configuredMax.x);
                minY = Mathf.Min(configuredMin.y, configuredMax.y);
                maxY = Mathf.Max(configuredMin.y, configuredMax.y);
            }

            float x = Random.Range(minX, maxX);
            float y = Random.Range(minY, maxY);
            return new Vector2(x, y);
        }

        /// <summary>
        /// Like the fan but centred on a fixed angle, where 0 degrees points along +X and 90 points
        /// up; a single bullet goes straight along the angle.
        /// </summary>
        private void ShootFixedDirection(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            float centerAngle = pattern.fixedDirectionDegrees;
            float spread = Mathf.Max(0f, pattern.fanSpreadDegrees);
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);
            Vector3 origin = ResolveShotOrigin(pattern);

            if (count == 1)
            {
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(centerAngle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
                return;
            }

            float halfSpread = -spread * 0.5f;
            float step = spread / (count - 1);
            for (int i = 0; i < count; i++)
            {
                float angle = centerAngle + halfSpread + step * i;
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
            }
        }

        /// <summary>
        /// A fixed-angle fan whose bullets get sine motion, with phases spread 360/count degrees
        /// apart so neighbouring bullets weave out of step.
        /// </summary>
        private void ShootSineWave(Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            float centerAngle = pattern.fixedDirectionDegrees;
            float spread = Mathf.Max(0f, pattern.fanSpreadDegrees);
            float halfSpread = count == 1 ? 0f : -spread * 0.5f;
            float step = count <= 1 ? 0f : spread / (count - 1);
            float phaseStep = count <= 1 ? 0f : 360f / count;
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);
            Vector3 origin = ResolveShotOrigin(pattern);

            for (int i = 0; i < count; i++)
            {
                float angle = centerAngle + halfSpread + step * i;
                PooledProjectile projectile = SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angle),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
                projectile?.ConfigureSineWave(
                    pattern.sineAmplitude,
                    pattern.sineFrequency,
                    pattern.sinePhaseDegrees + phaseStep * i);
            }
        }

        /// <summary>
        /// A fan centred on the carried angle, with each bullet given a downward acceleration of at
        /// least 0.1; the angle then steps by the configured amount for the next volley and wraps
        /// past ±360.
        /// </summary>
        private void ShootParabolicRain(ref float angleDegrees, Game.Data.BossData.PatternShotConfig pattern)
        {
            int count = Mathf.Max(1, pattern.bulletsPerShot);
            float spread = Mathf.Max(0f, pattern.fanSpreadDegrees);
            float lifetime = ResolveProjectileLifetime(pattern.projectileLifetimeSeconds);
            Vector3 gravity = Vector3.down * Mathf.Max(0.1f, pattern.parabolaGravity);
            Vector3 origin = ResolveShotOrigin(pattern);

            if (count == 1)
            {
                PooledProjectile projectile = SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angleDegrees),
                    pattern.projectileSpeedMultiplier,
                    lifetime,
                    pattern.visual,
                    skipNormalize: false,
                    scaleMultiplier: pattern.projectileScaleMultiplier);
                projectile?.ConfigureAcceleration(gravity);
            }
            else
            {
                float halfSpread = -spread * 0.5f;
                float step = spread / (count - 1);
                for (int i = 0; i < count; i++)
                {
                    float shotAngle = angleDegrees + halfSpread + step * i;
                    PooledProjectile projectile = SpawnEnemyBulletFrom(
                        origin,
                        AngleToDirection(shotAngle),
                        pattern.projectileSpeedMultiplier,
                        lifetime,
                        pattern.visual,
                        skipNormalize: false,
                        scaleMultiplier: pattern.projectileScaleMultiplier);
                    projectile?.ConfigureAcceleration(gravity);
                }
            }

            angleDegrees += pattern.parabolaAngleStepDegrees;
            if (angleDegrees > 360f)
            {
                angleDegrees -= 360f;
            }

            if (angleDegrees < -360f)
            {
                angleDegrees += 360f;
            }
        }

        /// <summary>
        /// If the turret dies before the deadline the check is disarmed and nothing happens; if it
        /// is still alive at the deadline it bursts from its own position and is deactivated. Burst
        /// settings come from whichever element is current at that moment.
        /// </summary>
        private void TickSummonFailure()
        {
            if (!summonFailureArmed)
            {
                return;
            }

            if (summonedTurret == null || !summonedTurret.IsActive)
            {
                summonFailureArmed = false;
                return;
            }

            if (Time.time < summonFailureDeadline)
            {
                return;
            }

            Game.Data.BossData.AttackElement element = GetCurrentElement();
            Game.Data.BulletVisualProfile visual = element.mainPattern.summonFailureBurstVisual;
            int count = element.mainPattern.summonFailureBurstCount;
            float speedMultiplier = element.mainPattern.summonFailureBurstSpeedMultiplier;
            FireRandomBurst(summonedTurret.transform.position, count, speedMultiplier, visual);
            summonedTurret.Deactivate();
            summonFailureArmed = false;
        }

        /// <summary>
        /// Random directions with at least one bullet, a speed multiplier of at least 0.1 and stage
        /// lifetime, or 7 seconds without stage data.
        /// </summary>
        private void FireRandomBurst(
            Vector3 origin,
            int count,
            float speedMultiplier,
            BulletVisualProfile visual)
        {
            int shotCount = Mathf.Max(1, count);
            float speed = Mathf.Max(0.1f, speedMultiplier);
            for (int i = 0; i < shotCount; i++)
            {
                float angle = Random.Range(0f, 360f);
                float lifetime = stageTimelineData == null
                    ? 7f
                    : Mathf.Max(0.1f, stageTimelineData.EnemyProjectileLifetimeSeconds);
                SpawnEnemyBulletFrom(
                    origin,
                    AngleToDirection(angle),
                    speed,
                    lifetime,
                    visual,
                    skipNormalize: false,
                    scaleMultiplier: 1f);
            }
        }

        /// <summary>
        /// Advances through the attack elements; with one element or none there is nothing to
        /// switch. Without looping the last element stays for good; with looping the index wraps to
        /// 0. Each switch reapplies movement, fire interval and overlaps.
        /// </summary>
        private void TickAttackElementFlow(float deltaTime)
        {
            int totalElements = bossMode
                ? activeElements == null ? 0 : activeElements.Length
                : useCustomNonBossAttackElements && customNonBossAttackElements != null
                    ? customNonBossAttackElements.Length
                    : 0;
            if (totalElements <= 1)
            {
                return;
            }

            if (!ShouldAdvanceCurrentElement(deltaTime))
            {
                return;
            }

            int finalIndex = totalElements - 1;
            bool loopEnabled = bossMode
                ? currentPhase.loopAttackElements
                : loopCustomNonBossAttackElements;
            // Checked after ShouldAdvanceCurrentElement, so the time on the final element keeps
            // counting even though no switch can follow.
            if (!loopEnabled && activeElementIndex >= finalIndex)
            {
                return;
            }

            activeElementElapsed = 0f;
            activeElementIndex++;
            if (activeElementIndex > finalIndex)
            {
                activeElementIndex = 0;
            }

            ApplyBossMovementForCurrentElement();
            ApplyCurrentElementFireInterval();
            SetupCurrentElementOverlaps();
        }

        /// <summary>
        /// Restarts the main pattern for the newly selected element: its start angle and elapsed
        /// time are reset and the fire timer is set to its start delay, so a new element fires
        /// immediately unless it has a delay.
        /// </summary>
        private void ApplyCurrentElementFireInterval()
        {
            Game.Data.BossData.AttackElement element = GetCurrentElement();
            float intervalSeconds = element.mainPattern.shotIntervalSeconds;
            if (!bossMode)
            {
                nonBossSpiralAngleDegrees = element.mainPattern.initialAngleDegrees;
                mainPatternElapsed = 0f;
                if (intervalSeconds <= 0f)
                {
                    // A mob element with no interval of its own keeps the current one, which is
                    // the previous element's or the stage interval.
                    intervalSeconds = fireInterval;
                }

                SetFireInterval(Mathf.Max(0.05f, intervalSeconds));
                fireTimer = ResolveInitialShotDelay(element.mainPattern, fireInterval);
                return;
            }

            mainSpiralAngleDegrees = element.mainPattern.initialAngleDegrees;
            mainPatternElapsed = 0f;
            if (intervalSeconds <= 0f)
            {
                // A boss element with no interval uses the phase's boss fire interval;
                // SetFireInterval skips any value of 0 or less, leaving the old interval in place.
                intervalSeconds = currentPhase.bossFireIntervalSeconds;
            }

            SetFireInterval(Mathf.Max(0.05f, intervalSeconds));
            fireTimer = ResolveInitialShotDelay(element.mainPattern, fireInterval);
        }

        /// <summary>
        /// Points the overlap arrays at the current element's overlaps. The arrays are reallocated
        /// only when the count changes, and every entry is reset to the overlap's start delay, zero
        /// elapsed time and initial angle.
        /// </summary>
        private void SetupCurrentElementOverlaps()
        {
            Game.Data.BossData.AttackElement element = GetCurrentElement();
            activeOverlaps = element.overlaps;
            if (activeOverlaps == null || activeOverlaps.Length == 0)
            {
                overlapTimers = null;
                overlapPatternElapsed = null;
                overlapSpiralAngles = null;
                return;
            }

            if (overlapTimers == null || overlapTimers.Length != activeOverlaps.Length)
            {
                overlapTimers = new float[activeOverlaps.Length];
            }

            if (overlapPatternElapsed == null || overlapPatternElapsed.Length != activeOverlaps.Length)
            {
                overlapPatternElapsed = new float[activeOverlaps.Length];
            }

            if (overlapSpiralAngles == null || overlapSpiralAngles.Length != activeOverlaps.Length)
            {
                overlapSpiralAngles = new float[activeOverlaps.Length];
            }

            for (int i = 0; i < activeOverlaps.Length; i++)
            {
                float interval = ResolveShotInterval(activeOverlaps[i].pattern.shotIntervalSeconds);
                overlapTimers[i] = ResolveInitialShotDelay(activeOverlaps[i].pattern, interval);
                overlapPatternElapsed[i] = 0f;
                overlapSpiralAngles[i] = activeOverlaps[i].pattern.initialAngleDegrees;
            }
        }

        /// <summary>
        /// Each enabled overlap runs its own timer; a disabled one does not advance at all. The
        /// while loop catches up when the interval is shorter than the frame, e.g. a 0.05 second
        /// interval with a 0.1 second frame fires twice.
        /// </summary>
        private void TickOverlapShots(float deltaTime)
        {
            if (activeOverlaps == null
                || overlapTimers == null
                || overlapPatternElapsed == null
                || playerTransform == null
                || enemyProjectilePool == null)
            {
                return;
            }

            for (int i = 0; i < activeOverlaps.Length; i++)
            {
                Game.Data.BossData.OverlapPatternConfig overlap = activeOverlaps[i];
                if (!overlap.enabled)
                {
                    continue;
                }

                overlapPatternElapsed[i] += deltaTime;
                overlapTimers[i] -= deltaTime;
                while (overlapTimers[i] <= 0f)
                {
                    overlapTimers[i] += ResolveNextShotInterval(
                        overlap.pattern,
                        ResolveShotInterval(overlap.pattern.shotIntervalSeconds));
                    if (!ShouldSkipProjectileFire(overlap.pattern, overlapPatternElapsed[i]))
                    {
                        ShootOverlapPattern(i, overlap.pattern);
                    }
                }
            }
        }

        /// <summary>
        /// Walks backwards so ReleaseLaserAt can remove entries without skipping the ones not yet
        /// visited.
        /// </summary>
        private void TickLasers(float deltaTime)
        {
            if (activeLasers.Count == 0)
            {
                return;
            }

            for (int i = activeLasers.Count - 1; i >= 0; i--)
            {
                ActiveLaserState laser = activeLasers[i];
                if (!laser.Active)
                {
                    ReleaseLaserAt(i);
                    continue;
                }

                switch (laser.Phase)
                {
                    case LaserPhase.Telegraph:
                        laser.Elapsed += deltaTime;
                        UpdateLaserEndpoints(laser, forceLock: false);
                        float telegraphProgress = Mathf.Clamp01(laser.Elapsed / laser.TelegraphSeconds);
                        // The telegraph switches to the locked red tint once tracking stops,
                        // warning that the beam's line is now fixed.
                        Color telegraphTint = laser.Locked ? laser.LockedTelegraphTint : laser.TelegraphTint;
                        UpdateLaserVisual(
                            laser,
                            telegraphProgress,
                            telegraphTint,
                            showBeam: false);
                        // At the end of the telegraph the endpoints are locked, the fire sound
                        // plays, and the beam is drawn at zero length so Reveal can grow it.
                        if (laser.Elapsed >= laser.TelegraphSeconds)
                        {
                            laser.Phase = LaserPhase.Reveal;
                            laser.Elapsed = 0f;
                            LockLaserEndpoints(laser);
                            if (laser.FireSfx.IsConfigured)
                            {
                                Game.Systems.SfxDirector.Play(laser.FireSfx);
                            }
                            else if (laser.FireSfxCue != Game.Systems.SfxCueId.None)
                            {
                                Game.Systems.SfxDirector.Play(laser.FireSfxCue);
                            }
                            Color beamTint = laser.Visual == null ? Color.white : laser.Visual.Color;
                            UpdateLaserVisual(laser, 0f, beamTint, showBeam: true);
                        }

                        break;
                    // The visible beam grows linearly from the origin to the full length over
                    // RevealSeconds.
                    case LaserPhase.Reveal:
                        laser.Elapsed += deltaTime;
                        float revealProgress = Mathf.Clamp01(laser.Elapsed / laser.RevealSeconds);
                        Color revealTint = laser.Visual == null ? Color.white : laser.Visual.Color;
                        UpdateLaserVisual(laser, revealProgress, revealTint, showBeam: true);
                        if (laser.Elapsed >= laser.RevealSeconds)
                        {
                            laser.Phase = LaserPhase.Hold;
                            laser.HoldElapsed = 0f;
                        }

                        break;
                    // Full beam for HoldSeconds; a hold of 0 ends on the first Hold tick.
                    default:
                        laser.HoldElapsed += deltaTime;
                        Color holdTint = laser.Visual == null ? Color.white : laser.Visual.Color;
                        UpdateLaserVisual(laser, 1f, holdTint, showBeam: true);
                        if (laser.HoldElapsed >= laser.HoldSeconds)
                        {
                            laser.Active = false;
                        }

                        break;
                }

                if (!laser.Active)
                {
                    ReleaseLaserAt(i);
                }
            }
        }

        /// <summary>
        /// Telegraph lasts TelegraphSeconds and then Active lasts ActiveSeconds; the elapsed time
        /// restarts at the switch, and the sound plays on entering Active. Spin keeps rotating
        /// throughout.
        /// </summary>
        private void TickEffectStrikes(float deltaTime)
        {
            if (activeEffectStrikes.Count == 0)
            {
                return;
            }

            for (int i = activeEffectStrikes.Count - 1; i >= 0; i--)
            {
                ActiveEffectStrikeState strike = activeEffectStrikes[i];
                if (!strike.Active)
                {
                    ReleaseEffectStrikeAt(i);
                    continue;
                }

                strike.Elapsed += deltaTime;
                strike.VisualRotationDegrees += strike.SpinDegreesPerSecond * deltaTime;
                if (strike.Phase == EffectStrikePhase.Telegraph)
                {
                    if (strike.Elapsed >= strike.TelegraphSeconds)
                    {
                        strike.Phase = EffectStrikePhase.Active;
                        strike.Elapsed = 0f;
                        if (strike.ActiveSfx.IsConfigured)
                        {
                            Game.Systems.SfxDirector.Play(strike.ActiveSfx);
                        }
                        else if (strike.ActiveSfxCue != Game.Systems.SfxCueId.None)
                        {
                            Game.Systems.SfxDirector.Play(strike.ActiveSfxCue);
                        }
                    }
                }
                else if (strike.Elapsed >= strike.ActiveSeconds)
                {
                    strike.Active = false;
                }

                UpdateEffectStrikeVisual(strike);
                if (!strike.Active)
                {
                    ReleaseEffectStrikeAt(i);
                }
            }
        }

        /// <summary>
        /// Telegraphing lasers cannot hit; Reveal and Hold test against the beam up to CurrentEnd,
        /// so a beam still growing hits only along its visible part.
        /// </summary>
        public bool IntersectsActiveLaser(Vector2 center, float radius)
        {
            for (int i = 0; i < activeLasers.Count; i++)
            {
                ActiveLaserState laser = activeLasers[i];
                if (!laser.Active || laser.Phase == LaserPhase.Telegraph)
                {
                    continue;
                }

                Vector2 segA;
                Vector2 segB;
                float beamRadius;
                BuildLaserCollisionSegment(laser, out segA, out segB, out beamRadius);
                if (IntersectsLaserSegment(segA, segB, beamRadius, center, radius))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only strikes in their Active phase can hit; telegraphs are harmless.
        /// </summary>
        public bool IntersectsActiveEffectStrike(Vector2 center, float radius)
        {
            for (int i = 0; i < activeEffectStrikes.Count; i++)
            {
                ActiveEffectStrikeState strike = activeEffectStrikes[i];
                if (!strike.Active || strike.Phase != EffectStrikePhase.Active)
                {
                    continue;
                }

                if (IntersectsEffectStrikeShape(strike, center, radius))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Circle-circle test against the scaled body radius; the combined radius has a 0.001
        /// floor.
        /// </summary>
        public bool IntersectsBody(Vector2 center, float radius)
        {
            if (!IsActive)
            {
                return false;
            }

            Vector2 toCenter = (Vector2)transform.position - center;
            float combined = Mathf.Max(0.001f, HitRadius + radius);
            return toCenter.sqrMagnitude <= combined * combined;
        }

        /// <summary>
        /// Draws the body circle plus every damaging laser capsule and active strike shape, using
        /// the same geometry and phase checks as the hit tests.
        /// </summary>
        public void DebugDrawHitboxes(float duration = 0f)
        {
            if (!IsActive)
            {
                return;
            }

            DebugHitboxDrawer.DrawCircle(
                transform.position,
                HitRadius,
                new Color(1f, 0.2f, 0.2f, 1f),
                duration);

            for (int i = 0; i < activeLasers.Count; i++)
            {
                ActiveLaserState laser = activeLasers[i];
                if (!laser.Active || laser.Phase == LaserPhase.Telegraph)
                {
                    continue;
                }

                Vector2 segA;
                Vector2 segB;
                float beamRadius;
                BuildLaserCollisionSegment(laser, out segA, out segB, out beamRadius);
                Vector2 delta = segB - segA;
                float halfLength = delta.magnitude * 0.5f;
                Vector2 axis = delta.sqrMagnitude <= 0.0001f ? Vector2.down : delta.normalized;
                DebugHitboxDrawer.DrawCapsule(
                    segA + delta * 0.5f,
                    axis,
                    halfLength,
                    beamRadius,
                    new Color(1f, 0.45f, 0.1f, 1f),
                    duration);
            }

            for (int i = 0; i < activeEffectStrikes.Count; i++)
            {
                ActiveEffectStrikeState strike = activeEffectStrikes[i];
                if (!strike.Active || strike.Phase != EffectStrikePhase.Active)
                {
                    continue;
                }

                DrawEffectStrikeHitbox(
                    strike,
                    new Color(1f, 0.1f, 0.6f, 1f),
                    duration);
            }
        }

        public bool ClearAllActiveHazardsWithinRadius(Vector2 center, float radius)
        {
            return ClearActiveHazardsWithinRadius(center, radius, respectIaiEligibility: false);
        }

        /// <summary>
        /// Same sweep as ClearAllActiveHazardsWithinRadius, except hazards whose visual profile
        /// disallows Iai clearing are left in place.
        /// </summary>
        public bool ClearIaiClearableActiveHazardsWithinRadius(Vector2 center, float radius)
        {
            return ClearActiveHazardsWithinRadius(center, radius, respectIaiEligibility: true);
        }

        /// <summary>
        /// Unlike the hit tests this ignores phase, so telegraphing lasers and strikes are removed
        /// as well. Lasers are tested against their last computed segment. Both loops run backwards
        /// because cleared hazards are removed from the lists.
        /// </summary>
        private bool ClearActiveHazardsWithinRadius(Vector2 center, float radius, bool respectIaiEligibility)
        {
            bool anyCleared = false;

            for (int i = activeLasers.Count - 1; i >= 0; i--)
            {
                ActiveLaserState laser = activeLasers[i];
                if (respectIaiEligibility && !CanHazardBeClearedByIai(laser.Visual))
                {
                    continue;
                }

                Vector2 segA;
                Vector2 segB;
                float beamRadius;
                BuildLaserCollisionSegment(laser, out segA, out segB, out beamRadius);
                if (!IntersectsLaserSegment(segA, segB, beamRadius, center, radius))
                {
                    continue;
                }

                laser.Active = false;
                ReleaseLaserAt(i);
                anyCleared = true;
            }

            for (int i = activeEffectStrikes.Count - 1; i >= 0; i--)
            {
                ActiveEffectStrikeState strike = activeEffectStrikes[i];
                if (respectIaiEligibility && !CanHazardBeClearedByIai(strike.Visual))
                {
                    continue;
                }

                if (!IntersectsEffectStrikeShape(strike, center, radius))
                {
                    continue;
                }

                strike.Active = false;
                ReleaseEffectStrikeAt(i);
                anyCleared = true;
            }

            return anyCleared;
        }

        /// <summary>
        /// Hazards without a visual profile are always Iai-clearable.
        /// </summary>
        private static bool CanHazardBeClearedByIai(BulletVisualProfile profile)
        {
            return profile == null || profile.CanBeClearedByIai;
        }

        /// <summary>
        /// Reports whether anything existed before clearing, regardless of phase.
        /// </summary>
        public bool ClearAllActiveHazards()
        {
            bool hadHazards = activeLasers.Count > 0 || activeEffectStrikes.Count > 0;

            for (int i = activeLasers.Count - 1; i >= 0; i--)
            {
                activeLasers[i].Active = false;
                ReleaseLaserAt(i);
            }

            ReleaseAllEffectStrikes();
            return hadHazards;
        }

        /// <summary>
        /// Builds the segment and radius used for hits. The radius is half the scaled width unless
        /// a visual profile sets it; the profile's hit offset is applied sideways (x) and along the
        /// beam (y) to both ends.
        /// </summary>
        private static void BuildLaserCollisionSegment(
            ActiveLaserState laser,
            out Vector2 a,
            out Vector2 b,
            out float beamRadius)
        {
            Vector2 axis = laser.Direction.sqrMagnitude <= 0.0001f
                ? Vector2.down
                : laser.Direction.normalized;
            Vector2 side = new Vector2(-axis.y, axis.x);
            float profileScale;
            Vector2 hitOffset = Vector2.zero;
            beamRadius = Mathf.Max(0.01f, laser.Width * 0.5f * laser.ScaleMultiplier);

            BulletVisualProfile profile = laser.Visual;
            if (profile != null)
            {
                profileScale = profile.ScaleHitShapeWithVisual
                    ? Mathf.Max(0.01f, profile.Scale * laser.ScaleMultiplier)
                    : 1f;
                hitOffset = profile.HitOffset * profileScale;
                // The profile's radius fully replaces the width-based radius computed above.
                float shapeRadius = ResolveLaserProfileRadius(profile, profileScale);
                beamRadius = Mathf.Max(0.01f, shapeRadius);
            }

            Vector2 offset = side * hitOffset.x + axis * hitOffset.y;
            a = laser.Origin + offset;
            b = laser.CurrentEnd + offset;
        }

        private static void DrawEffectStrikeHitbox(
            ActiveEffectStrikeState strike,
            Color color,
            float duration)
        {
            BulletVisualProfile profile = strike.Visual;
            if (profile == null)
            {
                DebugHitboxDrawer.DrawCircle(strike.Position, strike.Radius, color, duration);
                return;
            }

            ResolveEffectStrikeShapeFrame(
                strike,
                profile,
                out Vector2 worldCenter,
                out float shapeScaleX,
                out float shapeScaleY,
                out float uniformScale,
                out float rotation,
                out float flipXSign);

            switch (profile.HitShape)
            {
                case BulletVisualProfile.HitShapeType.Box:
                    Vector2 size = profile.BoxSize;
                    size.x = Mathf.Max(0.01f, size.x) * shapeScaleX;
                    size.y = Mathf.Max(0.01f, size.y) * shapeScaleY;
                    DebugHitboxDrawer.DrawBox(
                        worldCenter,
                        size,
                        rotation + profile.BoxRotationDegrees * flipXSign,
                        color,
                        duration);
                    break;
                case BulletVisualProfile.HitShapeType.Capsule:
                    float radius = Mathf.Max(0.01f, profile.CapsuleRadius) * uniformScale;
                    float length = Mathf.Max(radius * 2f, profile.CapsuleLength * uniformScale);
                    float halfLength = Mathf.Max(0f, length * 0.5f - radius);
                    Vector2 localAxis = profile.HitCapsuleAxis
                        == BulletVisualProfile.CapsuleAxis.Horizontal
                            ? Vector2.right
                            : Vector2.up;
                    Vector2 rotatedAxis = Rotate(
                        localAxis,
                        rotation + profile.CapsuleRotationDegrees * flipXSign);
                    Vector2 axis = rotatedAxis.normalized;
                    DebugHitboxDrawer.DrawCapsule(
                        worldCenter,
                        axis,
                        halfLength,
                        radius,
                        color,
                        duration);
                    break;
                default:
                    float circleRadius = Mathf.Max(0.01f, profile.CircleRadius * uniformScale);
                    DebugHitboxDrawer.DrawCircle(worldCenter, circleRadius, color, duration);
                    break;
            }
        }

        /// <summary>
        /// A box uses half its X size as the beam half-width; capsules and circles use their
        /// radius; each is scaled and kept at least 0.01.
        /// </summary>
        private static float ResolveLaserProfileRadius(
            BulletVisualProfile profile,
            float profileScale)
        {
            switch (profile.HitShape)
            {
                case BulletVisualProfile.HitShapeType.Box:
                    return Mathf.Max(0.01f, Mathf.Abs(profile.BoxSize.x) * 0.5f * profileScale);
                case BulletVisualProfile.HitShapeType.Capsule:
                    return Mathf.Max(0.01f, profile.CapsuleRadius * profileScale);
                default:
                    return Mathf.Max(0.01f, profile.CircleRadius * profileScale);
            }
        }

        /// <summary>
        /// Keeps only the alpha of the base tint so the locked warning always shows in the same
        /// red.
        /// </summary>
        private static Color ResolveLockedTelegraphTint(Color baseTint)
        {
            return new Color(1f, 0.05f, 0.05f, baseTint.a);
        }

        /// <summary>
        /// Recomputes origin and target every tick. FixedArea aims at a point offset from the
        /// enemy; other modes aim through the player to the play-area edge. Once locked the stored
        /// endpoints win, so the beam no longer follows the enemy or the player.
        /// </summary>
        private void UpdateLaserEndpoints(ActiveLaserState laser, bool forceLock)
        {
            laser.Origin = (Vector2)transform.position + laser.FirePointOffset;
            Vector2 aimTarget;
            if (laser.TargetMode == Game.Data.BossData.LaserTargetMode.FixedArea)
            {
                aimTarget = (Vector2)transform.position + laser.FixedTargetOffset;
            }
            else
            {
                aimTarget = ResolveExtendedTrackTarget(
                    laser.Origin,
                    playerTransform.position);
            }

            // A forced lock, a previous lock, any non-tracking mode or an expired tracking time
            // all freeze the endpoints at their first values.
            if (forceLock
                || laser.Locked
                || laser.TargetMode != Game.Data.BossData.LaserTargetMode.TrackingToLock
                || laser.Elapsed >= laser.TrackSeconds)
            {
                if (!laser.Locked)
                {
                    laser.Locked = true;
                    laser.LockOrigin = laser.Origin;
                    laser.LockTarget = aimTarget;
                }

                laser.Origin = laser.LockOrigin;
                laser.Target = laser.LockTarget;
                return;
            }

            laser.Target = aimTarget;
        }

        /// <summary>
        /// Extends the aim line past the player to where it leaves the play area, plus 0.25 units;
        /// e.g. from (0,4) toward a player at (0,0) with yMin = -5, the target lands at (0,-5.25).
        /// If no edge is hit the beam runs 12 units.
        /// </summary>
        private Vector2 ResolveExtendedTrackTarget(Vector2 origin, Vector2 aimedPoint)
        {
            Vector2 dir = aimedPoint - origin;
            if (dir.sqrMagnitude <= 0.0001f)
            {
                dir = Vector2.down;
            }

            dir.Normalize();
            // Defaults of ±6 on both axes apply when there is no stage data.
            float xMin = stageTimelineData == null ? -6f : stageTimelineData.PlayAreaXMin;
            float xMax = stageTimelineData == null ? 6f : stageTimelineData.PlayAreaXMax;
            float yMin = stageTimelineData == null ? -6f : stageTimelineData.PlayAreaYMin;
            float yMax = stageTimelineData == null ? 6f : stageTimelineData.PlayAreaYMax;

            if (!TryRayBoundsIntersection(origin, dir, xMin, xMax, yMin, yMax, out float tMin))
            {
                tMin = 12f;
            }

            return origin + dir * (tMin + 0.25f);
        }

        /// <summary>
        /// Tests the ray against all four edges and keeps the smallest positive distance to a hit
        /// inside the edge's span; from inside the box that is where the ray exits.
        /// </summary>
        private static bool TryRayBoundsIntersection(
            Vector2 origin,
            Vector2 dir,
            float xMin,
            float xMax,
            float yMin,
            float yMax,
            out float tMin)
        {
            tMin = float.PositiveInfinity;
            bool hit = false;

            // Axes with an almost-zero direction component are skipped, which avoids dividing by
            // nearly zero for edges parallel to the ray.
            if (Mathf.Abs(dir.x) > 0.0001f)
            {
                hit |= TryVerticalRayHit(origin, dir, xMin, yMin, yMax, ref tMin);
                hit |= TryVerticalRayHit(origin, dir, xMax, yMin, yMax, ref tMin);
            }

            if (Mathf.Abs(dir.y) > 0.0001f)
            {
                hit |= TryHorizontalRayHit(origin, dir, yMin, xMin, xMax, ref tMin);
                hit |= TryHorizontalRayHit(origin, dir, yMax, xMin, xMax, ref tMin);
            }

            return hit;
        }

        /// <summary>
        /// Hits behind or at the origin are rejected by requiring t &gt; 0.
        /// </summary>
        private static bool TryVerticalRayHit(
            Vector2 origin,
            Vector2 dir,
            float x,
            float yMin,
            float yMax,
            ref float tMin)
        {
            float t = (x - origin.x) / dir.x;
            if (t <= 0f)
            {
                return false;
            }

            float y = origin.y + dir.y * t;
            if (y < yMin || y > yMax)
            {
                return false;
            }

            if (t < tMin)
            {
                tMin = t;
            }

            return true;
        }

        private static bool TryHorizontalRayHit(
            Vector2 origin,
            Vector2 dir,
            float y,
            float xMin,
            float xMax,
            ref float tMin)
        {
            float t = (y - origin.y) / dir.y;
            if (t <= 0f)
            {
                return false;
            }

            float x = origin.x + dir.x * t;
            if (x < xMin || x > xMax)
            {
                return false;
            }

            if (t < tMin)
            {
                tMin = t;
            }

            return true;
        }

        /// <summary>
        /// Freezes whatever endpoints are current, even mid-tracking, so the beam fires along the
        /// last telegraphed line.
        /// </summary>
        private void LockLaserEndpoints(ActiveLaserState laser)
        {
            laser.Locked = true;
            laser.LockOrigin = laser.Origin;
            laser.LockTarget = laser.Target;
            laser.Origin = laser.LockOrigin;
            laser.Target = laser.LockTarget;
        }

        /// <summary>
        /// Both renderers always span the full origin-to-target length; only the mask is shortened,
        /// to the revealed length. The telegraph shows before the beam, and the two never show
        /// together.
        /// </summary>
        private void UpdateLaserVisual(ActiveLaserState laser, float progress, Color tint, bool showBeam)
        {
            progress = Mathf.Clamp01(progress);
            Vector2 toTarget = laser.Target - laser.Origin;
            float distance = Mathf.Max(0.01f, toTarget.magnitude);
            Vector2 direction = toTarget / distance;
            float shownLength = Mathf.Clamp(distance * progress, 0f, distance);

            laser.FullLength = distance;
            laser.Direction = direction;
            laser.CurrentEnd = laser.Origin + direction * shownLength;

            bool telegraphVisible = !showBeam;
            bool beamVisible = showBeam;
            ApplyLaserRenderer(
                laser.TelegraphRenderer,
                laser,
                laser.Origin,
                direction,
                distance,
                tint,
                telegraphVisible);
            ApplyLaserRenderer(
                laser.BeamRenderer,
                laser,
                laser.Origin,
                direction,
                distance,
                tint,
                beamVisible);
            ApplyLaserMask(laser, laser.Origin, direction, shownLength, telegraphVisible || beamVisible);
        }

        /// <summary>
        /// Rotates so the sprite's local down axis points along the beam, centres it halfway along
        /// the beam and scales it to the beam size. E.g. a 64x256 pixel sprite at 64 pixels per
        /// unit is 1x4 units, so a 0.5-wide, 8-long beam gets scale (0.5, 2).
        /// </summary>
        private static void ApplyLaserRenderer(
            SpriteRenderer renderer,
            ActiveLaserState laser,
            Vector2 origin,
            Vector2 direction,
            float fullLength,
            Color tint,
            bool visible)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.enabled = visible;
            if (!visible)
            {
                return;
            }

            BulletVisualProfile profile = laser.Visual;
            if (profile != null && profile.Sprite != null)
            {
                renderer.sprite = profile.Sprite;
            }

            renderer.color = tint;
            float angle = Vector2.SignedAngle(Vector2.down, direction);
            renderer.transform.rotation = Quaternion.Euler(0f, 0f, angle);

            Vector2 center = origin + direction * (fullLength * 0.5f);
            renderer.transform.position = new Vector3(
                center.x,
                center.y,
                renderer.transform.position.z);

            Sprite sprite = renderer.sprite;
            float spriteWidth = 1f;
            float spriteHeight = 1f;
            if (sprite != null)
            {
                spriteWidth = Mathf.Max(0.01f, sprite.rect.width / sprite.pixelsPerUnit);
                spriteHeight = Mathf.Max(0.01f, sprite.rect.height / sprite.pixelsPerUnit);
            }

            float width = Mathf.Max(0.02f, laser.Width * laser.ScaleMultiplier);
            renderer.transform.localScale = new Vector3(
                width / spriteWidth,
                fullLength / spriteHeight,
                1f);
        }

        /// <summary>
        /// Places and stretches the reveal mask along the visible part of the beam, 1.2 times the
        /// beam width; it is disabled when nothing is visible or the revealed length is near zero.
        /// </summary>
        private static void ApplyLaserMask(
            ActiveLaserState laser,
            Vector2 origin,
            Vector2 direction,
            float shownLength,
            bool visible)
        {
            if (laser.RevealMask == null)
            {
                return;
            }

            laser.RevealMask.enabled = visible && shownLength > 0.0001f;
            if (!laser.RevealMask.enabled)
            {
                return;
            }

            float width = Mathf.Max(0.02f, laser.Width * laser.ScaleMultiplier) * 1.2f;
            float length = Mathf.Max(0.0001f, shownLength);
            float angle = Vector2.SignedAngle(Vector2.down, direction);
            Vector2 center = origin + direction * (length * 0.5f);
            Transform maskTransform = laser.RevealMask.transform;
            maskTransform.position = new Vector3(
                center.x,
                center.y,
                maskTransform.position.z);
            maskTransform.rotation = Quaternion.Euler(0f, 0f, angle);
            maskTransform.localScale = new Vector3(width, length, 1f);
        }

        /// <summary>
        /// Capsule-circle test: a hit when the circle centre lies within the two radii combined of
        /// the beam segment.
        /// </summary>
        private static bool IntersectsLaserSegment(
            Vector2 a,
            Vector2 b,
            float beamRadius,
            Vector2 circleCenter,
            float circleRadius)
        {
            float segmentDistanceSqr = DistancePointToSegmentSqr(circleCenter, a, b);
            float combined = Mathf.Max(0.001f, beamRadius + circleRadius);
            return segmentDistanceSqr <= combined * combined;
        }

        /// <summary>
        /// Without a visual profile it is a plain circle at the strike position; with one, the
        /// profile's circle, box or capsule is placed using the frame from
        /// ResolveEffectStrikeShapeFrame.
        /// </summary>
        private static bool IntersectsEffectStrikeShape(
            ActiveEffectStrikeState strike,
            Vector2 circleCenter,
            float circleRadius)
        {
            BulletVisualProfile profile = strike.Visual;
            if (profile == null)
            {
                float fallback = Mathf.Max(0.001f, strike.Radius + circleRadius);
                Vector2 fallbackDelta = strike.Position - circleCenter;
                return fallbackDelta.sqrMagnitude <= fallback * fallback;
            }

            ResolveEffectStrikeShapeFrame(
                strike,
                profile,
                out Vector2 worldCenter,
                out float shapeScaleX,
                out float shapeScaleY,
                out float uniformScale,
                out float rotation,
                out float flipXSign);

            switch (profile.HitShape)
            {
                case BulletVisualProfile.HitShapeType.Box:
                    return IntersectsBoxCircle(
                        worldCenter,
                        profile,
                        shapeScaleX,
                        shapeScaleY,
                        rotation,
                        flipXSign,
                        circleCenter,
                        circleRadius);

                case BulletVisualProfile.HitShapeType.Capsule:
                    return IntersectsCapsuleCircle(
                        worldCenter,
                        profile,
                        uniformScale,
                        rotation,
                        flipXSign,
                        circleCenter,
                        circleRadius);

                default:
                    float radius = profile.CircleRadius * uniformScale + circleRadius;
                    Vector2 circleDelta = worldCenter - circleCenter;
                    return circleDelta.sqrMagnitude <= radius * radius;
            }
        }

        /// <summary>
        /// Prefers the live transform of the effect renderer, or else the telegraph renderer, for
        /// centre, rotation, scale and flip, so the hit shape matches what is drawn; without either
        /// it uses the stored strike values. The profile hit offset is scaled, flipped on X and
        /// rotated into world space.
        /// </summary>
        private static void ResolveEffectStrikeShapeFrame(
            ActiveEffectStrikeState strike,
            BulletVisualProfile profile,
            out Vector2 worldCenter,
            out float shapeScaleX,
            out float shapeScaleY,
            out float uniformScale,
            out float rotation,
            out float flipXSign)
        {
            flipXSign = strike.FlipXSign < 0f ? -1f : 1f;
            Transform visualTransform = strike.EffectRenderer != null
                ? strike.EffectRenderer.transform
                : strike.TelegraphRenderer != null ? strike.TelegraphRenderer.transform : null;

            if (visualTransform != null)
            {
                rotation = visualTransform.eulerAngles.z;
                worldCenter = visualTransform.position;
                shapeScaleX = profile.ScaleHitShapeWithVisual
                    ? Mathf.Abs(visualTransform.lossyScale.x)
                    : 1f;
                shapeScaleY = profile.ScaleHitShapeWithVisual
                    ? Mathf.Abs(visualTransform.lossyScale.y)
                    : 1f;
                flipXSign = visualTransform.localScale.x < 0f ? -1f : 1f;
            }
            else
            {
                rotation = strike.VisualRotationDegrees;
                worldCenter = strike.Position;
                float fallbackScale = profile.ScaleHitShapeWithVisual ? strike.VisualScale : 1f;
                shapeScaleX = fallbackScale;
                shapeScaleY = fallbackScale;
            }

            // Circles and capsules cannot stretch unevenly, so they use the larger of the two axis
            // scales.
            uniformScale = Mathf.Max(shapeScaleX, shapeScaleY);
            Vector2 scaledHitOffset = profile.HitOffset
                * new Vector2(shapeScaleX * flipXSign, shapeScaleY);
            worldCenter += Rotate(scaledHitOffset, rotation);
        }

        /// <summary>
        /// Rotates the circle centre into the box's local frame, clamps it to the half extents to
        /// find the closest point, and compares that distance with the circle radius.
        /// </summary>
        private static bool IntersectsBoxCircle(
            Vector2 boxCenter,
            BulletVisualProfile profile,
            float scaleX,
            float scaleY,
            float worldRotation,
            float flipXSign,
            Vector2 circleCenter,
            float circleRadius)
        {
            Vector2 size = profile.BoxSize;
            size.x = Mathf.Max(0.01f, size.x) * scaleX;
            size.y = Mathf.Max(0.01f, size.y) * scaleY;
            Vector2 half = size * 0.5f;
            float effectiveRotation = worldRotation + profile.BoxRotationDegrees * flipXSign;
            Vector2 circleLocal = Rotate(circleCenter - boxCenter, -effectiveRotation);
            Vector2 closest = new Vector2(
                Mathf.Clamp(circleLocal.x, -half.x, half.x),
                Mathf.Clamp(circleLocal.y, -half.y, half.y));
            return (circleLocal - closest).sqrMagnitude <= circleRadius * circleRadius;
        }

        /// <summary>
        /// The capsule length includes both round caps, so the core segment is shortened by one
        /// radius at each end; e.g. radius 0.2 and length 1 give a half-segment of 0.3. A length
        /// shorter than the diameter collapses it to a circle.
        /// </summary>
        private static bool IntersectsCapsuleCircle(
            Vector2 capsuleCenter,
            BulletVisualProfile profile,
            float uniformScale,
            float worldRotation,
            float flipXSign,
            Vector2 circleCenter,
            float circleRadius)
        {
            float radius = Mathf.Max(0.01f, profile.CapsuleRadius) * uniformScale;
            float length = Mathf.Max(radius * 2f, profile.CapsuleLength * uniformScale);
            float halfLength = Mathf.Max(0f, length * 0.5f - radius);
            Vector2 localAxis = profile.HitCapsuleAxis == BulletVisualProfile.CapsuleAxis.Horizontal
                ? Vector2.right
                : Vector2.up;
            Vector2 worldAxis = Rotate(
                localAxis,
                worldRotation + profile.CapsuleRotationDegrees * flipXSign).normalized;
            Vector2 a = capsuleCenter - worldAxis * halfLength;
            Vector2 b = capsuleCenter + worldAxis * halfLength;
            float segmentDistanceSqr = DistancePointToSegmentSqr(circleCenter, a, b);
            float combined = radius + circleRadius;
            return segmentDistanceSqr <= combined * combined;
        }

        /// <summary>
        /// Squared distance from a point to segment ab; a degenerate segment becomes a
        /// point-to-point distance.
        /// </summary>
        private static float DistancePointToSegmentSqr(Vector2 point, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float denom = ab.sqrMagnitude;
            if (denom <= Mathf.Epsilon)
            {
                return (point - a).sqrMagnitude;
            }

            float t = Vector2.Dot(point - a, ab) / denom;
            t = Mathf.Clamp01(t);
            Vector2 closest = a + ab * t;
            return (point - closest).sqrMagnitude;
        }

        /// <summary>
        /// Rotates counter-clockwise by the given degrees.
        /// </summary>
        private static Vector2 Rotate(Vector2 value, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vector2(
                value.x * cos - value.y * sin,
                value.x * sin + value.y * cos);
        }

        /// <summary>
        /// Reuses a released laser when one is available; otherwise it builds a root with
        /// telegraph, beam and mask children under the enemy, so they are hidden together and are
        /// destroyed along with it.
        /// </summary>
        private ActiveLaserState AcquireLaserState()
        {
            if (laserPool.Count > 0)
            {
                return laserPool.Pop();
            }

            ActiveLaserState created = new ActiveLaserState();

            GameObject root = new GameObject("EnemyLaser");
            root.transform.SetParent(transform, false);
            root.SetActive(true);
            created.Root = root.transform;

            GameObject telegraphObject = new GameObject("Telegraph");
            telegraphObject.transform.SetParent(root.transform, false);
            SpriteRenderer telegraph = telegraphObject.AddComponent<SpriteRenderer>();
            telegraph.enabled = false;
            telegraph.sortingLayerID = spriteRenderer != null ? spriteRenderer.sortingLayerID : 0;
            // Telegraph sorts one above the enemy sprite and the beam one above that, both visible
            // only inside the mask.
            telegraph.sortingOrder = spriteRenderer != null ? spriteRenderer.sortingOrder + 1 : 1;
            telegraph.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            created.TelegraphRenderer = telegraph;

            GameObject beamObject = new GameObject("Beam");
            beamObject.transform.SetParent(root.transform, false);
            SpriteRenderer beam = beamObject.AddComponent<SpriteRenderer>();
            beam.enabled = false;
            beam.sortingLayerID = telegraph.sortingLayerID;
            beam.sortingOrder = telegraph.sortingOrder + 1;
            beam.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            created.BeamRenderer = beam;

            GameObject maskObject = new GameObject("RevealMask");
            maskObject.transform.SetParent(root.transform, false);
            SpriteMask mask = maskObject.AddComponent<SpriteMask>();
            mask.sprite = GetLaserMaskSprite();
            mask.isCustomRangeActive = true;
            mask.backSortingLayerID = telegraph.sortingLayerID;
            // The mask's custom range runs from just below the telegraph up to the beam, so it
            // limits both sprites and nothing outside that range.
            mask.backSortingOrder = telegraph.sortingOrder - 1;
            mask.frontSortingLayerID = beam.sortingLayerID;
            mask.frontSortingOrder = beam.sortingOrder;
            mask.enabled = false;
            created.RevealMask = mask;

            return created;
        }

        /// <summary>
        /// RemoveAt shifts later entries down, which is why every caller walks the list from the
        /// end.
        /// </summary>
        private void ReleaseLaserAt(int index)
        {
            ActiveLaserState laser = activeLasers[index];
            activeLasers.RemoveAt(index);
            if (laser.Root != null)
            {
                laser.Root.gameObject.SetActive(false);
            }

            laser.Active = false;
            laserPool.Push(laser);
        }

        /// <summary>
        /// Builds the shared white mask sprite once and marks it HideAndDontSave so it is neither
        /// saved nor unloaded with the scene.
        /// </summary>
        private static Sprite GetLaserMaskSprite()
        {
            if (laserMaskSprite != null)
            {
                return laserMaskSprite;
            }

            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = "LaserMaskTexture";
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, Color.white);
            texture.SetPixel(0, 1, Color.white);
            texture.SetPixel(1, 0, Color.white);
            texture.SetPixel(1, 1, Color.white);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            laserMaskSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                1f);
            laserMaskSprite.name = "LaserMaskSprite";
            return laserMaskSprite;
        }

        private void ReleaseAllLasers()
        {
            for (int i = activeLasers.Count - 1; i >= 0; i--)
            {
                ReleaseLaserAt(i);
            }
        }

        /// <summary>
        /// Same pooling as lasers, but strikes need no mask: the telegraph sorts one above the
        /// enemy sprite and the effect one above that.
        /// </summary>
        private ActiveEffectStrikeState AcquireEffectStrikeState()
        {
            if (effectStrikePool.Count > 0)
            {
                return effectStrikePool.Pop();
            }

            ActiveEffectStrikeState created = new ActiveEffectStrikeState();
            GameObject root = new GameObject("EnemyEffectStrike");
            root.transform.SetParent(transform, false);
            root.SetActive(true);
            created.Root = root.transform;

            GameObject telegraphObject = new GameObject("Telegraph");
            telegraphObject.transform.SetParent(root.transform, false);
            SpriteRenderer telegraph = telegraphObject.AddComponent<SpriteRenderer>();
            telegraph.enabled = false;
            telegraph.sortingLayerID = spriteRenderer != null ? spriteRenderer.sortingLayerID : 0;
            telegraph.sortingOrder = spriteRenderer != null ? spriteRenderer.sortingOrder + 1 : 1;
            created.TelegraphRenderer = telegraph;

            GameObject effectObject = new GameObject("Effect");
            effectObject.transform.SetParent(root.transform, false);
            SpriteRenderer effectRenderer = effectObject.AddComponent<SpriteRenderer>();
            effectRenderer.enabled = false;
            effectRenderer.sortingLayerID = telegraph.sortingLayerID;
            effectRenderer.sortingOrder = telegraph.sortingOrder + 1;
            created.EffectRenderer = effectRenderer;

            return created;
        }

        private void ReleaseEffectStrikeAt(int index)
        {
            ActiveEffectStrikeState strike = activeEffectStrikes[index];
            activeEffectStrikes.RemoveAt(index);
            if (strike.Root != null)
            {
                strike.Root.gameObject.SetActive(false);
            }

            strike.Active = false;
            effectStrikePool.Push(strike);
        }

        private void ReleaseAllEffectStrikes()
        {
            for (int i = activeEffectStrikes.Count - 1; i >= 0; i--)
            {
                ReleaseEffectStrikeAt(i);
            }
        }

        /// <summary>
        /// With a visual profile the sprite uses the strike's visual scale, rotation and flip;
        /// without one it is unrotated and stretched so its width equals the hit diameter, with a
        /// 0.05 minimum.
        /// </summary>
        private static void UpdateEffectStrikeRenderer(
            SpriteRenderer renderer,
            ActiveEffectStrikeState strike,
            Sprite sprite,
            Color color,
            bool visible)
        {
            if (renderer == null)
            {
                return;
            }

            renderer.enabled = visible;
            if (!visible)
            {
                return;
            }

            renderer.sprite = sprite;
            renderer.color = color;
            renderer.transform.position = new Vector3(
                strike.Position.x,
                strike.Position.y,
                renderer.transform.position.z);
            if (strike.Visual != null)
            {
                renderer.transform.rotation = Quaternion.Euler(0f, 0f, strike.VisualRotationDegrees);
                renderer.transform.localScale = new Vector3(
                    strike.VisualScale * strike.FlipXSign,
                    strike.VisualScale,
                    1f);
                return;
            }

            renderer.transform.rotation = Quaternion.identity;
            Sprite resolvedSprite = renderer.sprite;
            float spriteWidth = 1f;
            float spriteHeight = 1f;
            if (resolvedSprite != null)
            {
                spriteWidth = Mathf.Max(0.01f, resolvedSprite.rect.width / resolvedSprite.pixelsPerUnit);
                spriteHeight = Mathf.Max(0.01f, resolvedSprite.rect.height / resolvedSprite.pixelsPerUnit);
            }

            float diameter = Mathf.Max(0.05f, strike.Radius * 2f);
            renderer.transform.localScale = new Vector3(
                diameter / spriteWidth * strike.FlipXSign,
                diameter / spriteHeight,
                1f);
        }

        /// <summary>
        /// Both phases draw the same sprite, which falls back to the enemy's own default sprite
        /// when the profile has none; only the colour changes, from the telegraph tint to the
        /// profile colour or white.
        /// </summary>
        private void UpdateEffectStrikeVisual(ActiveEffectStrikeState strike)
        {
            BulletVisualProfile profile = strike.Visual;
            Sprite sprite = profile != null && profile.Sprite != null ? profile.Sprite : defaultSprite;
            Color baseColor = profile == null ? Color.white : profile.Color;
            bool telegraphVisible = strike.Phase == EffectStrikePhase.Telegraph;
            bool activeVisible = strike.Phase == EffectStrikePhase.Active;
            UpdateEffectStrikeRenderer(
                strike.TelegraphRenderer,
                strike,
                sprite,
                strike.TelegraphTint,
                telegraphVisible);
            UpdateEffectStrikeRenderer(
                strike.EffectRenderer,
                strike,
                sprite,
                baseColor,
                activeVisible);
        }

        /// <summary>
        /// A value of 0 or less means 1 second; anything shorter than 0.05 seconds is raised to
        /// 0.05.
        /// </summary>
        private static float ResolveShotInterval(float intervalSeconds)
        {
            return Mathf.Max(0.05f, intervalSeconds <= 0f ? 1f : intervalSeconds);
        }

        private float ResolveNextMainShotInterval()
        {
            return ResolveNextShotInterval(ResolveCurrentMainPattern(), fireInterval);
        }

        /// <summary>
        /// The single custom pattern counts only when a mob has no custom element list; every other
        /// case uses the current element's main pattern.
        /// </summary>
        private Game.Data.BossData.PatternShotConfig ResolveCurrentMainPattern()
        {
            if (!bossMode && useCustomNonBossPattern && !useCustomNonBossAttackElements)
            {
                return customNonBossPattern;
            }

            return GetCurrentElement().mainPattern;
        }

        /// <summary>
        /// Only RandomFanSpray varies its interval, picking a random value when both bounds are
        /// positive; the bounds may be given in either order, e.g. 0.8 and 0.3 pick from 0.3 to
        /// 0.8. Everything else uses the fallback with a 0.05 minimum.
        /// </summary>
        private static float ResolveNextShotInterval(
            Game.Data.BossData.PatternShotConfig pattern,
            float fallbackInterval)
        {
            float safeFallback = Mathf.Max(0.05f, fallbackInterval);
            if (pattern.pattern != Game.Data.BossData.BossAttackPattern.RandomFanSpray)
            {
                return safeFallback;
            }

            float minSeconds = pattern.randomIntervalMinSeconds;
            float maxSeconds = pattern.randomIntervalMaxSeconds;
            if (minSeconds <= 0f || maxSeconds <= 0f)
            {
                return safeFallback;
            }

            float safeMin = Mathf.Max(0.05f, Mathf.Min(minSeconds, maxSeconds));
            float safeMax = Mathf.Max(safeMin, Mathf.Max(minSeconds, maxSeconds));
            if (!Mathf.Approximately(safeMin, safeMax))
            {
                return Random.Range(safeMin, safeMax);
            }

            return safeMin;
        }

        /// <summary>
        /// A repeating window where projectile shots are dropped. Example: interval 4, start 1, end
        /// 2.5; at 9.5 seconds elapsed the cycle time is 1.5, so the shot is skipped. An end at or
        /// before the start disables the window.
        /// </summary>
        private static bool ShouldSkipProjectileFire(
            Game.Data.BossData.PatternShotConfig pattern,
            float elapsedSeconds)
        {
            if (!UsesProjectileBlankWindow(pattern.pattern))
            {
                return false;
            }

            float intervalSeconds = pattern.blankIntervalSeconds;
            if (intervalSeconds <= 0f)
            {
                return false;
            }

            float blankStart = Mathf.Clamp(pattern.blankStartSeconds, 0f, intervalSeconds);
            float blankEnd = Mathf.Clamp(pattern.blankEndSeconds, 0f, intervalSeconds);
            if (blankEnd <= blankStart)
            {
                return false;
            }

            float cycleTime = Mathf.Repeat(Mathf.Max(0f, elapsedSeconds), intervalSeconds);
            return cycleTime >= blankStart && cycleTime < blankEnd;
        }

        /// <summary>
        /// Lasers, effect strikes and summons ignore blank windows; every other pattern honours
        /// them.
        /// </summary>
        private static bool UsesProjectileBlankWindow(Game.Data.BossData.BossAttackPattern pattern)
        {
            switch (pattern)
            {
                case Game.Data.BossData.BossAttackPattern.Laser:
                case Game.Data.BossData.BossAttackPattern.EffectStrike:
                case Game.Data.BossData.BossAttackPattern.SummonTurretFailBurst:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The configured start delay when positive, otherwise 0 so the pattern fires on the next
        /// check.
        /// </summary>
        private static float ResolveInitialShotDelay(Game.Data.BossData.PatternShotConfig pattern, float intervalSeconds)
        {
            float configuredDelay = pattern.startDelaySeconds;
            if (configuredDelay > 0f)
            {
                return configuredDelay;
            }

            return 0f;
        }

        /// <summary>
        /// Shot origin: a fixed world point, an offset from the enemy, a random point in a box, or
        /// the enemy itself. Every mode keeps the enemy's z.
        /// </summary>
        private Vector3 ResolveShotOrigin(Game.Data.BossData.PatternShotConfig pattern)
        {
            switch (pattern.shotOriginMode)
            {
                case Game.Data.BossData.ShotOriginMode.FixedWorldPosition:
                    return new Vector3(
                        pattern.shotOriginFixedPosition.x,
                        pattern.shotOriginFixedPosition.y,
                        transform.position.z);
                case Game.Data.BossData.ShotOriginMode.EnemyOffset:
                    return transform.position + new Vector3(
                        pattern.shotOriginOffset.x,
                        pattern.shotOriginOffset.y,
                        0f);
                case Game.Data.BossData.ShotOriginMode.RandomRange:
                {
                    Vector2 min = pattern.shotOriginRandomMin;
                    Vector2 max = pattern.shotOriginRandomMax;
                    // Min and max both within 0.01 units of zero mean no range was set, so the
                    // play area is used, or ±3 by ±4 without stage data.
                    bool hasConfiguredRange = min.sqrMagnitude > 0.0001f || max.sqrMagnitude > 0.0001f;

                    float minX = hasConfiguredRange
                        ? Mathf.Min(min.x, max.x)
                        : stageTimelineData == null ? -3f : stageTimelineData.PlayAreaXMin;
                    float maxX = hasConfiguredRange
                        ? Mathf.Max(min.x, max.x)
                        : stageTimelineData == null ? 3f : stageTimelineData.PlayAreaXMax;
                    float minY = hasConfiguredRange
                        ? Mathf.Min(min.y, max.y)
                        : stageTimelineData == null ? -4f : stageTimelineData.PlayAreaYMin;
                    float maxY = hasConfiguredRange
                        ? Mathf.Max(min.y, max.y)
                        : stageTimelineData == null ? 4f : stageTimelineData.PlayAreaYMax;

                    float x = Random.Range(minX, maxX);
                    float y = Random.Range(minY, maxY);
                    return new Vector3(x, y, transform.position.z);
                }
                default:
                    return transform.position;
            }
        }

        /// <summary>
        /// Mobs with custom elements read from their own list; otherwise it is the boss element
        /// list, with the phase's first element when the list is empty. The index is clamped, so a
        /// stale index never goes out of range.
        /// </summary>
        private Game.Data.BossData.AttackElement GetCurrentElement()
        {
            if (!bossMode && useCustomNonBossAttackElements)
            {
                return GetCurrentMobAttackElement().attackElement;
            }

            if (activeElements == null || activeElements.Length == 0)
            {
                return currentPhase.GetAttackElement(0);
            }

            int index = Mathf.Clamp(activeElementIndex, 0, activeElements.Length - 1);
            return activeElements[index];
        }

        /// <summary>
        /// An empty list returns a default element, which the callers treat as a real one.
        /// </summary>
        private Game.Data.BossData.MobSpawnSetting.MobAttackElement GetCurrentMobAttackElement()
        {
            if (customNonBossAttackElements == null || customNonBossAttackElements.Length == 0)
            {
                return default(Game.Data.BossData.MobSpawnSetting.MobAttackElement);
            }

            int index = Mathf.Clamp(activeElementIndex, 0, customNonBossAttackElements.Length - 1);
            return customNonBossAttackElements[index];
        }

        /// <summary>
        /// Bosses switch purely on each element's duration, at least 0.1 seconds. Mobs switch by
        /// time, by their own HP ratio falling to the threshold, or by kill progress reaching it;
        /// e.g. 40 of 100 HP with a 0.5 threshold switches.
        /// </summary>
        private bool ShouldAdvanceCurrentElement(float deltaTime)
        {
            if (bossMode)
            {
                Game.Data.BossData.AttackElement element = GetCurrentElement();
                float duration = Mathf.Max(0.1f, element.durationSeconds);
                activeElementElapsed += deltaTime;
                return activeElementElapsed >= duration;
            }

            if (!useCustomNonBossAttackElements)
            {
                return false;
            }

            Game.Data.BossData.MobSpawnSetting.MobAttackElement mobElement = GetCurrentMobAttackElement();
            switch (mobElement.transitionMode)
            {
                case Game.Data.BossData.MobAttackTransitionMode.SelfHpRatio:
                {
                    float hpRatio = maxHp <= 0f ? 0f : hp / maxHp;
                    return hpRatio <= Mathf.Clamp01(mobElement.transitionThreshold);
                }
                case Game.Data.BossData.MobAttackTransitionMode.MobPhaseKillProgress:
                    return mobPhaseKillProgressNormalized >= Mathf.Clamp01(mobElement.transitionThreshold);
                default:
                {
                    // In the time mode a positive threshold is read as seconds; otherwise the
                    // element's own duration is used.
                    float duration = Mathf.Max(
                        0.1f,
                        mobElement.transitionThreshold > 0f
                            ? mobElement.transitionThreshold
                            : mobElement.attackElement.durationSeconds);
                    activeElementElapsed += deltaTime;
                    return activeElementElapsed >= duration;
                }
            }
        }

        /// <summary>
        /// Only a Fixed config with its position flag set moves anywhere; every other case keeps
        /// the spawn position.
        /// </summary>
        private static Vector3 ResolveFixedMovePosition(
            Vector3 spawnPosition,
            Game.Data.BossData.MobMoveConfig config)
        {
            if (config.mode != Game.Data.BossData.MobMoveMode.Fixed || !config.useFixedPosition)
            {
                return spawnPosition;
            }

            return new Vector3(config.fixedPosition.x, config.fixedPosition.y, spawnPosition.z);
        }

        private PooledProjectile SpawnEnemyBullet(
            Vector3 direction,
            float speedMultiplier,
            float lifetimeSeconds,
            BulletVisualProfile visual,
            bool skipNormalize,
            float scaleMultiplier)
        {
            return SpawnEnemyBulletFrom(
                transform.position,
                direction,
                speedMultiplier,
                lifetimeSeconds,
                visual,
                skipNormalize,
                scaleMultiplier);
        }

        /// <summary>
        /// Speed is the stage bullet speed times the multiplier, which has a 0.1 floor; a zero
        /// direction falls back to straight down, and lifetime is at least 0.1 seconds. Every
        /// bullet is an enemy bullet with damage 1.
        /// </summary>
        private PooledProjectile SpawnEnemyBulletFrom(
            Vector3 origin,
            Vector3 direction,
            float speedMultiplier,
            float lifetimeSeconds,
            BulletVisualProfile visual,
            bool skipNormalize,
            float scaleMultiplier)
        {
            Vector3 normalized = skipNormalize ? direction : direction.normalized;
            if (normalized.sqrMagnitude <= 0.0001f)
            {
                normalized = Vector3.down;
            }

            float speed = stageTimelineData.EnemyBulletSpeed * Mathf.Max(0.1f, speedMultiplier);
            Vector3 velocity = normalized * speed;
            float lifetime = Mathf.Max(0.1f, lifetimeSeconds);
            return enemyProjectilePool.Spawn(
                origin,
                velocity,
                ProjectileOwner.Enemy,
                1f,
                lifetime,
                visual,
                scaleMultiplier);
        }

        /// <summary>
        /// The configured lifetime when positive, else the stage value, else 7 seconds.
        /// </summary>
        private float ResolveProjectileLifetime(float configuredSeconds)
        {
            if (configuredSeconds > 0f)
            {
                return configuredSeconds;
            }

            if (stageTimelineData == null)
            {
                return 7f;
            }

            return stageTimelineData.EnemyProjectileLifetimeSeconds;
        }

        /// <summary>
        /// Unit vector on the XY plane, where 0 degrees points along +X and angles increase
        /// counter-clockwise.
        /// </summary>
        private static Vector3 AngleToDirection(float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(radians), Mathf.Sin(radians), 0f);
        }
    }
}
