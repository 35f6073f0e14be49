/*
 * Runs one play session of a boss-fight shooter in Unity. Awake builds the plain gameplay systems
 * and pools and wires them together, Start begins the first run, and Update advances everything in
 * a fixed order each frame while a run is live. Player shots, bombs, the Iai charge-and-release
 * clear and the hit-cancel window are resolved here against the pools, and they feed the FP,
 * hit-chain and graze systems. Boss phase events from the encounter director schedule clears,
 * voice lines, spell-card intros and combat-event overlays, and an overlay freezes gameplay until
 * its finish callback. A run ends in one of two ways: a result screen that pays confirmed FP into
 * the wallet, or, in practice mode, an OnGUI panel that offers retry or the hub.
 */
using UnityEngine;
using Game.Controllers;
using Game.Data;
using Game.Systems;
using Game.UI;

namespace Game
{
    public sealed class GameController : MonoBehaviour
    {
        /// <summary>
        /// Converts one upgrade level into world units or seconds. Each level adds or removes 0.01,
        /// so 30 levels of Iai charge-time reduction take 0.3 s off the hold time, and 50 levels of
        /// radius add 0.5 units.
        /// </summary>
        private const float UpgradeUnitScale = 0.01f;
        /// <summary>
        /// Floor for the Iai hold time after upgrades. A base of 0.5 s with 40 reduction levels
        /// would give 0.1 s, but it is raised to 0.25 s.
        /// </summary>
        private const float MinIaiFocusHoldSeconds = 0.25f;

        [Header("Config")]
        [SerializeField]
        private BalanceConfig balanceConfig;
        [SerializeField]
        private StageTimelineData stageTimelineData;
        [SerializeField]
        private BossData bossData;
        [SerializeField]
        private UpgradeDatabase upgradeDatabase;

        /// <summary>
        /// Scene references. StartRun and the pools use the pools, player, HUD and result presenter
        /// without a null check. Several optional ones are filled in Awake when left empty, either
        /// from this GameObject or from the scene.
        /// </summary>
        [Header("References")]
        [SerializeField]
        private PlayerController playerController;
        [SerializeField]
        private ProjectilePool playerProjectilePool;
        [SerializeField]
        private ProjectilePool enemyProjectilePool;
        [SerializeField]
        private EnemyPool enemyPool;
        [SerializeField]
        private HUDController hudController;
        [SerializeField]
        private ResultPresenter resultPresenter;
        [SerializeField]
        private DayCountBannerUI dayCountBannerUI;
        [SerializeField]
        private BombEffectController bombEffectController;
        [SerializeField]
        private CombatEffectController combatEffectController;
        [SerializeField]
        private IaiGaugeController iaiGaugeController;
        [SerializeField]
        private CombatEventOverlayController combatEventOverlayController;
        [SerializeField]
        private RunFlowController runFlowController;
        [SerializeField]
        private PlayAreaBackgroundSync playAreaBackgroundSync;
        [SerializeField]
        private PlayAreaBackgroundScroller playAreaBackgroundScroller;
        [SerializeField]
        private PlayAreaAtmosphereController playAreaAtmosphereController;
        [SerializeField]
        private SpellCardIntroController spellCardIntroController;

        [Header("Start")]
        [SerializeField]
        private Vector3 playerStartPosition = new Vector3(0f, -3.5f, 0f);
        /// <summary>
        /// Seconds of unscaled time after a run or practice ends before result input is accepted.
        /// It is measured with Time.unscaledTime, so a zero time scale does not stall it.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float resultProceedDelaySeconds = 0.2f;
        [SerializeField]
        private Sprite playerBitSprite;
        [SerializeField]
        private Sprite playerShotSprite;
        [SerializeField]
        private Sprite playerBitShotSprite;

        [Header("SFX")]
        [SerializeField]
        private SfxCueId playerHitCue = SfxCueId.PlayerHit;
        [SerializeField]
        private SfxCueId playerHitStartCue = SfxCueId.PlayerHitStart;
        [SerializeField]
        private SfxCueId playerReviveCue = SfxCueId.PlayerRevive;
        [SerializeField]
        private SfxCueId playerGrazeCue = SfxCueId.PlayerGraze;
        [SerializeField]
        private SfxCueId iaiChargeStartCue = SfxCueId.IaiChargeStart;
        [SerializeField]
        private SfxCueId iaiGaugeMaxCue = SfxCueId.IaiGaugeMax;
        [SerializeField]
        private SfxCueId iaiReleaseCue = SfxCueId.IaiRelease;
        [SerializeField]
        private SfxCueId bombUseCue = SfxCueId.BombUse;
        [SerializeField]
        private SfxCueId bossBarrierHitCue = SfxCueId.BossBarrierHit;
        [SerializeField]
        private SfxCueId bossDamageCue = SfxCueId.BossDamage;
        [SerializeField]
        private SfxCueId bossDefeatCue = SfxCueId.BossDefeat;
        [SerializeField]
        private SfxCueId enemyDamageCue = SfxCueId.EnemyDamage;
        [SerializeField]
        private SfxCueId spellCardStartCue = SfxCueId.SpellCardStart;

        /// <summary>
        /// Plain gameplay systems are created once in Awake and reset by StartRun for each run
        /// instead of being rebuilt.
        /// </summary>
        private FPSystem fpSystem;
        private HitChainSystem hitChainSystem;
        private GrazeSystem grazeSystem;
        private BombSystem bombSystem;
        private PlayerBitSystem playerBitSystem;
        private BossEncounterDirector bossEncounterDirector;
        private CombatEventTriggerDirector combatEventTriggerDirector;
        /// <summary>
        /// True from StartRun until EndRun or EndPractice. While it is false, Update polls result
        /// input only.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set while a combat-event overlay plays. Update skips all gameplay ticking until
        /// OnCombatEventFinished clears it.
        /// </summary>
        private bool combatEventActive;
        /// <summary>
        /// True while a hit is held open for a bomb or Iai escape. OnPlayerHit ignores further hits
        /// during that time, so the window is never restarted.
        /// </summary>
        private bool pendingDeathbomb;
        /// <summary>
        /// Last frame, by Time.frameCount, on which the hit-cancel window is still open. The hit is
        /// finalized on the first frame after it.
        /// </summary>
        private int pendingDeathbombExpireFrame;
        /// <summary>
        /// Projectile that opened the hit-cancel window. It is slowed while the window is open and
        /// set back to a multiplier of 1 when the window closes.
        /// </summary>
        private PooledProjectile pendingHitCancelProjectile;
        private bool bossDefeatSequenceActive;
        /// <summary>
        /// Unscaled time at which the boss defeat presentation hands over to EndRun.
        /// </summary>
        private float bossDefeatResultReadyAtTime;
        /// <summary>
        /// Makes sure the spell-break FP is added only once per defeat sequence.
        /// </summary>
        private bool bossDefeatRewardAdded;
        /// <summary>
        /// A phase whose voice and intro were held back because a combat event was running or
        /// started at phase start. OnCombatEventFinished replays it. The index is -1 when nothing
        /// is held.
        /// </summary>
        private bool deferredPhaseStartPresentation;
        private int deferredPhaseStartPresentationPhaseIndex;
        /// <summary>
        /// Practice state. practicePhaseIndex is the 0-based phase being practised, and
        /// practiceResultVisible switches Update and OnGUI over to the practice result panel.
        /// </summary>
        private bool practiceMode;
        private int practicePhaseIndex;
        private bool practiceResultVisible;
        private bool practiceSucceeded;

        /// <summary>
        /// Boss position captured each frame before the director ticks, so the defeat effect still
        /// has a position after the boss is gone.
        /// </summary>
        private Vector3 lastActiveBossPosition;

        private int bombsRemaining;
        /// <summary>
        /// Set at run start when a boss is present. A later frame with no active boss is then read
        /// as the boss being beaten, which ends practice or starts the defeat sequence.
        /// </summary>
        private bool hadBossInRun;
        /// <summary>
        /// Highest value of 1 - hp/maxHp seen this run, reported to the results and to the run
        /// flow. A boss defeat forces it to 1.
        /// </summary>
        private float maxBossDamageRateThisRun;
        /// <summary>
        /// Highest 1-based phase number reached. A CurrentPhaseIndex of 2 records 3.
        /// </summary>
        private int maxReachedPhaseNumberThisRun;
        public float MaxBossDamageRateThisRun => maxBossDamageRateThisRun;
        public int MaxReachedPhaseNumberThisRun => maxReachedPhaseNumberThisRun;
        private bool lastRunStageClear;
        /// <summary>
        /// Unscaled time before which result and practice panel input is ignored.
        /// </summary>
        private float resultProceedReadyAtTime;
        /// <summary>
        /// Extra lives from upgrades, used up one at a time in ResolveFinalizedPlayerHit after all
        /// bits are gone.
        /// </summary>
        private int instantReviveStocksRemaining;
        private int attackPowerStackCount;
        /// <summary>
        /// Upgrade-adjusted Iai values, computed once per run in StartRun.
        /// </summary>
        private float effectiveIaiFocusHoldSeconds;
        private float effectiveIaiClearRadius;
        /// <summary>
        /// Seconds of focus held so far, capped at the required hold time. When it equals that
        /// time, the charge is full.
        /// </summary>
        private float iaiFocusChargeSeconds;
        /// <summary>
        /// Focus state from the previous frame, used to detect the press and release edges.
        /// </summary>
        private bool wasIaiFocusing;
        private bool iaiGaugeMaxSfxPlayed;
        /// <summary>
        /// A lingering blade sweep that keeps clearing bullets for the slash effect's lifetime
        /// after an Iai release. Its root follows the player.
        /// </summary>
        private bool iaiSlashEffectClearActive;
        private float iaiSlashEffectClearElapsedSeconds;
        private Vector3 iaiSlashEffectClearRoot;
        private float iaiSlashEffectClearRadius;
        /// <summary>
        /// A phase-start voice waiting for its delay, measured in scaled Time.time. It is dropped
        /// if the phase changes first.
        /// </summary>
        private bool pendingPhaseStartVoice;
        private int pendingPhaseStartVoicePhaseIndex;
        private float pendingPhaseStartVoiceReadyAtTime;
        private SfxPlaybackSpec pendingPhaseStartVoiceSpec;
        /// <summary>
        /// Last BGM cue requested during play. It is reset to None at run start so the first boss
        /// phase always starts its music.
        /// </summary>
        private BgmCueId currentGameplayBgmCue;

        private void Awake()
        {
            // Systems are built in dependency order. GrazeSystem takes the FP and hit-chain
            // systems, and BombSystem takes the graze system.
            fpSystem = new FPSystem();
            hitChainSystem = new HitChainSystem();
            hitChainSystem.Initialize(balanceConfig);
            grazeSystem = new GrazeSystem(fpSystem, hitChainSystem, balanceConfig);
            bombSystem = new BombSystem(balanceConfig, grazeSystem);
            playerBitSystem = new PlayerBitSystem();
            bossEncounterDirector = new BossEncounterDirector();
            combatEventTriggerDirector = new CombatEventTriggerDirector();

            // Pool capacities come from the stage timeline data and are set once here. Runs only
            // despawn and reuse the pooled objects.
            playerProjectilePool.Initialize(stageTimelineData.PlayerProjectilePoolSize);
            enemyProjectilePool.Initialize(stageTimelineData.EnemyProjectilePoolSize);
            enemyPool.Initialize(stageTimelineData.EnemyPoolSize);

            // Bits are parented under this controller, then bound to follow the player and shoot
            // through the player projectile pool at enemies in the enemy pool.
            playerBitSystem.Initialize(transform);
            playerBitSystem.Bind(playerController.transform, playerProjectilePool, enemyPool, balanceConfig, playerBitSprite, playerBitShotSprite);

            playerController.Initialize(stageTimelineData, playerProjectilePool);
            playerController.SetShotVisual(playerShotSprite, balanceConfig.PlayerShotVisualWorldSize);
            bossEncounterDirector.Initialize(
                stageTimelineData,
                bossData,
                enemyPool,
                enemyProjectilePool,
                playerController.transform);
            // These handlers can run inside bossEncounterDirector.Tick. That is why Update checks
            // running and combatEventActive again after the director ticks.
            bossEncounterDirector.PhaseStarted += OnBossPhaseStarted;
            bossEncounterDirector.PhaseEnded += OnBossPhaseEnded;
            bossEncounterDirector.PracticePhaseCompleted += OnPracticePhaseCompleted;
            combatEventTriggerDirector.Initialize(bossData);
            // The graze system reports hits and grazes through these callbacks. OnPlayerHit
            // chooses between the hit-cancel window and a finalized hit.
            grazeSystem.Bind(playerController.transform, enemyProjectilePool, OnPlayerHit, OnGraze, enemyPool);
            bombSystem.Bind(playerController.transform, enemyProjectilePool, enemyPool);

            // Each optional effect or UI component is taken from the inspector, then from this
            // GameObject, and otherwise added fresh, so it is non-null after Awake.
            if (bombEffectController == null)
            {
                bombEffectController = GetComponent<BombEffectController>();
            }

            if (bombEffectController == null)
            {
                bombEffectController = gameObject.AddComponent<BombEffectController>();
            }

            if (combatEffectController == null)
            {
                combatEffectController = GetComponent<CombatEffectController>();
            }

            if (combatEffectController == null)
            {
                combatEffectController = gameObject.AddComponent<CombatEffectController>();
            }

            if (iaiGaugeController == null)
            {
                iaiGaugeController = GetComponent<IaiGaugeController>();
            }

            if (iaiGaugeController == null)
            {
                iaiGaugeController = gameObject.AddComponent<IaiGaugeController>();
            }

            if (combatEventOverlayController == null)
            {
                combatEventOverlayController = GetComponent<CombatEventOverlayController>();
            }

            if (combatEventOverlayController == null)
            {
                combatEventOverlayController = gameObject.AddComponent<CombatEventOverlayController>();
            }

            if (spellCardIntroController == null)
            {
                spellCardIntroController = GetComponent<SpellCardIntroController>();
            }

            if (spellCardIntroController == null)
            {
                spellCardIntroController = gameObject.AddComponent<SpellCardIntroController>();
            }

            // Scene-wide controllers are only looked up, never created, so they can stay null.
            // Every later use checks for that.
            if (runFlowController == null)
            {
                runFlowController = FindFirstObjectByType<RunFlowController>();
            }

            if (playAreaBackgroundSync == null)
            {
                playAreaBackgroundSync = FindFirstObjectByType<PlayAreaBackgroundSync>();
            }

            if (playAreaBackgroundScroller == null)
            {
                playAreaBackgroundScroller = FindFirstObjectByType<PlayAreaBackgroundScroller>();
            }

            if (playAreaAtmosphereController == null)
            {
                playAreaAtmosphereController = FindFirstObjectByType<PlayAreaAtmosphereController>();
            }

            if (dayCountBannerUI == null)
            {
                dayCountBannerUI = GetComponent<DayCountBannerUI>();
            }

            if (dayCountBannerUI == null)
            {
                dayCountBannerUI = gameObject.AddComponent<DayCountBannerUI>();
            }

            // Both panels start hidden. StartRun shows the HUD once the run is set up.
            hudController.Hide();
            resultPresenter.Hide();
        }

        private void Start()
        {
            // Start runs after every Awake, so all the wiring above is in place before the first
            // run begins.
            StartRun();
        }

        /// <summary>
        /// Packs this run's peak boss damage rate and the phase it reached with the loop count and
        /// clear flag that the caller passes in.
        /// </summary>
        public RunProgressSnapshot BuildRunProgressSnapshot(int loopCount, bool stageClear)
        {
            return new RunProgressSnapshot(loopCount, maxBossDamageRateThisRun, maxReachedPhaseNumberThisRun, stageClear);
        }

        private void Update()
        {
            float dt;

            // Between runs, only result input is polled: the practice panel if it is showing,
            // otherwise the normal result screen.
            if (!running)
            {
                if (practiceResultVisible)
                {
                    TickPracticeResultInput();
                    return;
                }

                TickResultFlowInput();
                return;
            }

            // During the defeat presentation and combat events gameplay is frozen. Nothing moves,
            // any pending voice is dropped, and only the debug hitboxes keep drawing.
            if (bossDefeatSequenceActive)
            {
                CancelPendingPhaseStartVoice();
                TickBossDefeatSequence();
                DrawHitboxDebug();
                return;
            }

            if (combatEventActive)
            {
                CancelPendingPhaseStartVoice();
                DrawHitboxDebug();
                return;
            }

            dt = Time.deltaTime;

            // Bomb input runs before TickDeathbomb. With a window opened on frame 100 and
            // DeathbombWindowFrames 8, a bomb press is accepted on frames 101 to 109, and only
            // after that does frame 109's TickDeathbomb finalize the hit.
            playerController.Tick(dt);
            HandleBombInput();
            TickIai(dt);
            TickDeathbomb();
            enemyPool.Tick(dt);
            // Player and enemy shots both despawn outside the same rectangle from the stage
            // timeline data. CalculatePhaseStartClearEffectRadius uses the same rectangle.
            playerProjectilePool.Tick(
                dt,
                stageTimelineData.ProjectileDespawnXMin,
                stageTimelineData.ProjectileDespawnXMax,
                stageTimelineData.ProjectileDespawnYMin,
                stageTimelineData.ProjectileDespawnYMax);
            enemyProjectilePool.Tick(
                dt,
                stageTimelineData.ProjectileDespawnXMin,
                stageTimelineData.ProjectileDespawnXMax,
                stageTimelineData.ProjectileDespawnYMin,
                stageTimelineData.ProjectileDespawnYMax);
            TickIaiSlashEffectClear(dt);
            playerBitSystem.Tick(dt);
            bombSystem.Tick(dt);
            // Captured before the director ticks, because the boss can leave the active state
            // during that tick.
            if (bossEncounterDirector.HasActiveBoss)
            {
                lastActiveBossPosition = bossEncounterDirector.ActiveBoss.transform.position;
            }

            // Phase handlers that run during this tick can start a combat event. Practice
            // completion can end the run, which clears running.
            bossEncounterDirector.Tick(dt);

            if (!running)
            {
                DrawHitboxDebug();
                UpdateGameplayBgmCue();
                return;
            }

            if (combatEventActive)
            {
                DrawHitboxDebug();
                UpdateGameplayBgmCue();
                return;
            }

            // Shots are resolved only after all projectiles and enemies have moved this frame.
            TickPendingPhaseStartVoice();
            ResolvePlayerShots();
            hitChainSystem.Tick(dt);
            // Graze runs last, on this frame's positions. A hit it reports either opens the
            // hit-cancel window or ends the run at once.
            grazeSystem.Tick(dt);

            // The ratio is 0 when there is no boss or MaxHp is 0. For example, 300 of 1200 HP
            // gives 0.25, which is a damage rate of 0.75.
            float bossHpNormalized = 0f;
            if (bossEncounterDirector.HasActiveBoss)
            {
                EnemyController boss = bossEncounterDirector.ActiveBoss;
                bossHpNormalized = boss.MaxHp > 0f ? boss.Hp / boss.MaxHp : 0f;
                float bossDamageRate = Mathf.Clamp01(1f - bossHpNormalized);
                if (bossDamageRate > maxBossDamageRateThisRun)
                {
                    maxBossDamageRateThisRun = bossDamageRate;
                }
            }

            // The run records the 1-based phase number even without an active boss, using whatever
            // index the director reports.
            int phaseNumber = bossEncounterDirector.CurrentPhaseIndex + 1;
            if (phaseNumber > maxReachedPhaseNumberThisRun)
            {
                maxReachedPhaseNumberThisRun = phaseNumber;
            }

            // Presentation layers and the HUD are driven from the same HP ratio and phase index,
            // after all damage for the frame is applied.
            UpdateBossBackgroundTransition(bossHpNormalized, dt);
            UpdatePlayAreaBackgroundScroll(dt);
            UpdatePlayAreaAtmosphere(dt);
            UpdateBossPipPortrait(bossHpNormalized);
            hudController.Render(fpSystem, grazeSystem, hitChainSystem, bombsRemaining, bossHpNormalized, bossEncounterDirector.CurrentPhaseIndex, bossEncounterDirector.CurrentPhaseId);

            // HP-threshold combat events are checked after rendering. If one starts, the boss-gone
            // check waits until a later frame.
            if (bossEncounterDirector.HasActiveBoss)
            {
                if (TryStartCombatEvent(bossHpNormalized))
                {
                    DrawHitboxDebug();
                    UpdateGameplayBgmCue();
                    return;
                }
            }

            // The boss was present at run start and is now gone. Practice ends as a success; a
            // normal run starts the defeat presentation.
            if (hadBossInRun && !bossEncounterDirector.HasActiveBoss)
            {
                if (practiceMode)
                {
                    EndPractice(true);
                    DrawHitboxDebug();
                    UpdateGameplayBgmCue();
                    return;
                }

                BeginBossDefeatSequence();
                DrawHitboxDebug();
                UpdateGameplayBgmCue();
                return;
            }

            DrawHitboxDebug();
            UpdateGameplayBgmCue();
        }

        /// <summary>
        /// Resets all per-run state and systems and applies purchased upgrades. It then builds the
        /// encounter from the start, or from the requested phase for a practice request. Result
        /// screens also call it to restart in place.
        /// </summary>
        private void StartRun()
        {
            // Consuming the request here means a practice request applies to this one run only.
            // RetryPractice sets it again before calling back in.
            practiceMode = PracticeRunRuntimeState.TryConsume(out PracticeRunRequest practiceRequest);
            practicePhaseIndex = practiceMode ? practiceRequest.PhaseIndex : 0;
            practiceResultVisible = false;
            practiceSucceeded = false;
            running = true;
            // Each upgrade effect is read as the total integer level bought across the upgrade
            // database.
            int bombInitialCountAdd = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BombInitialCountAdd);
            attackPowerStackCount = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.PlayerShotDamageAddStack);
            // Attack stacks are kept between 0 and the configured maximum before they are turned
            // into extra shot damage in the line below the bomb count.
            attackPowerStackCount = Mathf.Clamp(attackPowerStackCount, 0, balanceConfig.AttackPowerMaxStacks);
            // Revive stocks and bit counts are floored at 0, so a negative total gives none.
            instantReviveStocksRemaining = Mathf.Max(0, MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.InstantReviveStockAdd));
            int iaiChargeTimeReductionLevel = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.IaiChargeTimeReduction);
            int iaiClearRadiusAddLevel = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.IaiClearRadiusAdd);
            int playerBitCount = Mathf.Max(0, MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.PlayerBitCountAdd));
            // For example, a 1.0 s base with 30 reduction levels gives 0.7 s, while 90 levels
            // would give 0.1 s, which is raised to 0.25 s.
            effectiveIaiFocusHoldSeconds = Mathf.Max(
                MinIaiFocusHoldSeconds,
                balanceConfig.IaiFocusHoldSeconds - iaiChargeTimeReductionLevel * UpgradeUnitScale);
            // For example, a 2.0 base with 50 levels gives 2.5. The radius never drops below 0.1.
            effectiveIaiClearRadius = Mathf.Max(
                0.1f,
                balanceConfig.IaiClearRadius + iaiClearRadiusAddLevel * UpgradeUnitScale);
            // Without the Kihaku unlock the runtime toggle is forced off. Mob-phase skipping is on
            // only when the unlock is owned and the toggle is also set.
            bool kihakuUnlocked = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.KihakuUnlock) > 0;
            if (!kihakuUnlocked)
            {
                KihakuRuntimeState.SetEnabled(false);
            }

            bossEncounterDirector.SetMobPhaseSkipEnabled(kihakuUnlocked && KihakuRuntimeState.IsEnabled);
            iaiFocusChargeSeconds = 0f;
            wasIaiFocusing = false;
            iaiGaugeMaxSfxPlayed = false;
            iaiSlashEffectClearActive = false;
            iaiSlashEffectClearElapsedSeconds = 0f;
            iaiSlashEffectClearRoot = Vector3.zero;
            iaiSlashEffectClearRadius = 0f;
            // The timeline's starting bombs plus the purchased bonus, so 3 base and 1 bonus gives
            // 4.
            bombsRemaining = stageTimelineData.InitialBombCount + bombInitialCountAdd;
            // Extra shot damage is the clamped stack count times the per-stack amount, so 3 stacks
            // at 0.5 add 1.5.
            playerController.SetShotDamageAdd(attackPowerStackCount * balanceConfig.AttackPowerAddPerStack);
            hadBossInRun = false;
            combatEventActive = false;
            pendingDeathbomb = false;
            pendingDeathbombExpireFrame = 0;
            pendingHitCancelProjectile = null;
            playerController.SetMoveSpeedMultiplier(1f);
            bossDefeatSequenceActive = false;
            bossDefeatResultReadyAtTime = 0f;
            bossDefeatRewardAdded = false;
            CancelPendingPhaseStartVoice();
            ClearDeferredPhaseStartPresentation();
            lastActiveBossPosition = Vector3.zero;
            maxBossDamageRateThisRun = 0f;
            maxReachedPhaseNumberThisRun = 0;
            lastRunStageClear = false;
            resultProceedReadyAtTime = 0f;
            // None never matches a real cue, so UpdateGameplayBgmCue below always starts the
            // battle music for the first phase.
            currentGameplayBgmCue = BgmCueId.None;

            fpSystem.ResetRun();
            hitChainSystem.ResetRun();
            grazeSystem.ResetRun();
            bombSystem.ResetRun();
            playerBitSystem.ResetRun(playerBitCount);
            combatEventTriggerDirector.ResetRun();
            // A leftover overlay from the previous run is closed before the new encounter might
            // start another one.
            if (combatEventOverlayController != null)
            {
                combatEventOverlayController.ForceFinish();
            }
            if (playAreaBackgroundSync != null)
            {
                playAreaBackgroundSync.ResetBattleBackgroundState();
            }
            if (playAreaBackgroundScroller != null)
            {
                playAreaBackgroundScroller.ResetScrollState();
            }
            if (playAreaAtmosphereController != null)
            {
                playAreaAtmosphereController.ResetAtmosphereState();
            }
            // All pooled objects are despawned before the player and encounter reset, so nothing
            // from the last run can collide with the new one.
            playerProjectilePool.DespawnAll();
            enemyProjectilePool.DespawnAll();
            enemyPool.DespawnAll();
            playerController.ResetRun(playerStartPosition);
            // Practice starts at the requested phase. The purchased boss-start HP modifier applies
            // only to normal runs.
            if (practiceMode)
            {
                bossEncounterDirector.ResetRunFromPhase(practicePhaseIndex);
            }
            else
            {
                bossEncounterDirector.ResetRun();
                ApplyPurchasedBossStartModifierIfNeeded();
            }
            // Recorded after the reset, so a run that starts with a boss later treats that boss
            // vanishing as its defeat.
            hadBossInRun = bossEncounterDirector.HasActiveBoss;
            UpdateGameplayBgmCue();

            // The day banner shows only on non-practice runs, and only when a loop count is
            // pending.
            if (!practiceMode && RunDayBannerRuntimeState.TryConsume(out int resumedLoopCount))
            {
                if (dayCountBannerUI != null)
                {
                    dayCountBannerUI.Show(resumedLoopCount);
                }
            }
            resultPresenter.Hide();
            hudController.Show();

            // Presentation is drawn once with zero delta time, so the background, atmosphere,
            // portrait and HUD show the starting state before the first Update.
            float bossHpNormalized = 0f;
            if (bossEncounterDirector.HasActiveBoss)
            {
                EnemyController initialBoss = bossEncounterDirector.ActiveBoss;
                bossHpNormalized = initialBoss.MaxHp > 0f ? initialBoss.Hp / initialBoss.MaxHp : 0f;
            }

            UpdateBossBackgroundTransition(bossHpNormalized, 0f);
            UpdatePlayAreaBackgroundScroll(0f);
            UpdatePlayAreaAtmosphere(0f);
            UpdateBossPipPortrait(bossHpNormalized);
            hudController.Render(fpSystem, grazeSystem, hitChainSystem, bombsRemaining, bossHpNormalized, bossEncounterDirector.CurrentPhaseIndex, bossEncounterDirector.CurrentPhaseId);

            // An HP-threshold event can fire at once at run start. In that case the first Update
            // already finds combatEventActive set.
            if (bossEncounterDirector.HasActiveBoss)
            {
                TryStartCombatEvent(bossHpNormalized);
            }
        }

        /// <summary>
        /// Finishes a normal run. It stops play, clears all pending presentation and hit-window
        /// state, pays confirmed FP into the wallet, and shows the result screen.
        /// </summary>
        private void EndRun(bool stageClear)
        {
            running = false;
            combatEventActive = false;
            ClearPendingHitCancelWindow();
            bossDefeatSequenceActive = false;
            CancelPendingPhaseStartVoice();
            ClearDeferredPhaseStartPresentation();
            if (combatEventOverlayController != null)
            {
                combatEventOverlayController.ForceFinish();
            }
            if (playAreaBackgroundSync != null)
            {
                playAreaBackgroundSync.ResetBattleBackgroundState();
            }
            if (playAreaBackgroundScroller != null)
            {
                playAreaBackgroundScroller.ResetScrollState();
            }
            if (playAreaAtmosphereController != null)
            {
                playAreaAtmosphereController.ResetAtmosphereState();
            }
            lastRunStageClear = stageClear;
            // A run that ends at 12.0 s of unscaled time with the default 0.2 s delay accepts
            // proceed input from 12.2 s.
            resultProceedReadyAtTime = Time.unscaledTime + resultProceedDelaySeconds;
            if (iaiGaugeController != null)
            {
                // The Iai gauge is drawn empty and not held, so a partly charged ring does not
                // stay on the result screen.
                iaiGaugeController.SetGauge(playerController.Position, balanceConfig.IaiGaugeRadius, 0f, false);
            }
            playerBitSystem.HideAll();
            hudController.Hide();
            FPResult result = fpSystem.BuildResult(balanceConfig, stageClear, 1);
            // The wallet is read before and after the payout so the result screen and payload can
            // show both amounts.
            int previousFp = PlayerWalletSystem.CurrentFp;
            PlayerWalletSystem.AddConfirmedFp(result.ConfirmedFp);
            int currentFp = PlayerWalletSystem.CurrentFp;
            // Practice unlock progress is updated from the highest phase reached, whether or not
            // the run cleared.
            PracticeProgressSystem.RegisterReachedPhase(maxReachedPhaseNumberThisRun);
            RunResultPayload resultPayload = new RunResultPayload(result, stageClear, previousFp, currentFp, maxBossDamageRateThisRun, maxReachedPhaseNumberThisRun);
            // The payload is kept in shared runtime state so code outside this component can read
            // the finished run after a scene change.
            RunResultRuntimeState.SetPending(resultPayload);
            BgmDirector.PlayCue(stageClear ? BgmCueId.RunClear : BgmCueId.RunFailure, false);
            resultPresenter.Show(result, stageClear, previousFp, currentFp);
        }

        /// <summary>
        /// Lowers the boss's starting HP to a BGM threshold when the Musou or Meikyo start modifier
        /// is both owned and enabled. StartRun calls it only after a normal encounter reset.
        /// </summary>
        private void ApplyPurchasedBossStartModifierIfNeeded()
        {
            if (bossEncounterDirector == null || balanceConfig == null)
            {
                return;
            }

            bool hasMusouUnlock = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BossStartAtBgmHighThreshold) > 0;
            bool hasMeikyoUnlock = MetaUpgradeState.GetTotalIntEffect(upgradeDatabase, UpgradeEffectType.BossStartAtBgmLowThreshold) > 0;
            bool musouModifierEnabled = hasMusouUnlock && BossStartModifierRuntimeState.MusouEnabled;
            bool meikyoModifierEnabled = hasMeikyoUnlock && BossStartModifierRuntimeState.MeikyoEnabled;

            // Ownership alone is not enough; the matching runtime toggle must also be on.
            if (!musouModifierEnabled && !meikyoModifierEnabled)
            {
                return;
            }

            // Both thresholds are clamped to 0 to 1 and then ordered so that Meikyo is never above
            // Musou. With 0.3 and 0.7 set the wrong way round, the swap makes Musou 0.7 and Meikyo
            // 0.3.
            float musouThreshold = Mathf.Clamp01(balanceConfig.BossBgmHighHpThresholdNormalized);
            float meikyoThreshold = Mathf.Clamp01(balanceConfig.BossBgmLowHpThresholdNormalized);
            if (meikyoThreshold > musouThreshold)
            {
                float swap = meikyoThreshold;
                meikyoThreshold = musouThreshold;
                musouThreshold = swap;
            }

            float startBossHpNormalized;
            // With thresholds of 0.7 and 0.3: Musou alone starts the boss at 70% HP, and Meikyo
            // alone or both together start it at 30%.
            if (musouModifierEnabled && meikyoModifierEnabled)
            {
                startBossHpNormalized = meikyoThreshold;
            }
            else if (meikyoModifierEnabled)
            {
                startBossHpNormalized = meikyoThreshold;
            }
            else
            {
                startBossHpNormalized = musouThreshold;
            }

            bossEncounterDirector.ReduceBossHpToNormalizedThreshold(startBossHpNormalized);
        }

        /// <summary>
        /// Ends a practice attempt as a success or failure. There is no FP payout and no result
        /// payload; the OnGUI panel and practice result input take over instead.
        /// </summary>
        private void EndPractice(bool success)
        {
            // This guard makes a second success or failure report in the same attempt do nothing.
            if (!practiceMode || practiceResultVisible)
            {
                return;
            }

            running = false;
            combatEventActive = false;
            ClearPendingHitCancelWindow();
            bossDefeatSequenceActive = false;
            CancelPendingPhaseStartVoice();
            ClearDeferredPhaseStartPresentation();
            practiceSucceeded = success;
            practiceResultVisible = true;
            resultProceedReadyAtTime = Time.unscaledTime + resultProceedDelaySeconds;
            if (combatEventOverlayController != null)
            {
                combatEventOverlayController.ForceFinish();
            }

            if (iaiGaugeController != null)
            {
                iaiGaugeController.SetGauge(playerController.Position, balanceConfig.IaiGaugeRadius, 0f, false);
            }

            // Enemy bullets, hazards, player shots and bits are removed so the field stays still
            // behind the panel.
            ClearCombatEventHazards();
            playerProjectilePool.DespawnAll();
            playerBitSystem.HideAll();
            hudController.Hide();
        }

        /// <summary>
        /// Starts the boss defeat presentation. Update then stays in TickBossDefeatSequence until
        /// the configured delay passes.
        /// </summary>
        private void BeginBossDefeatSequence()
        {
            // Update can reach this again while the sequence runs, so the timer and effect start
            // only once.
            if (bossDefeatSequenceActive)
            {
                return;
            }

            ClearPendingHitCancelWindow();
            combatEventActive = false;
            CancelPendingPhaseStartVoice();
            ClearDeferredPhaseStartPresentation();
            bossDefeatSequenceActive = true;
            bossDefeatRewardAdded = false;
            // Unscaled time is used, so the delay passes even if the time scale is changed.
            bossDefeatResultReadyAtTime = Time.unscaledTime + balanceConfig.BossDefeatPresentationDelaySeconds;
            // Defeating the boss counts as full damage for this run's reported peak damage rate.
            maxBossDamageRateThisRun = 1f;
            if (combatEventOverlayController != null)
            {
                combatEventOverlayController.ForceFinish();
            }

            // Remaining bullets and hazards are cleared so nothing hits the player during the
            // presentation.
            ClearCombatEventHazards();
            SfxDirector.Play(bossDefeatCue);

            // The recorded position is the fallback when the director no longer reports a boss.
            Vector3 defeatPosition = lastActiveBossPosition;
            if (bossEncounterDirector != null && bossEncounterDirector.ActiveBoss != null)
            {
                defeatPosition = bossEncounterDirector.ActiveBoss.transform.position;
            }

            combatEffectController.PlayBossDefeat(defeatPosition);
        }

        /// <summary>
        /// Waits for the presentation delay, then adds the spell-break FP once and ends the run as
        /// a clear. EndRun clears running, so Update does not return here.
        /// </summary>
        private void TickBossDefeatSequence()
        {
            if (Time.unscaledTime < bossDefeatResultReadyAtTime)
            {
                return;
            }

            if (!bossDefeatRewardAdded)
            {
                bossDefeatRewardAdded = true;
                fpSystem.AddSpellBreak(balanceConfig.SpellBreakFp);
            }

            EndRun(true);
        }

        /// <summary>
        /// Feeds the picture-in-picture portrait the current phase, HP ratio and whether a boss is
        /// present. It does nothing when there is no background sync in the scene.
        /// </summary>
        private void UpdateBossPipPortrait(float bossHpNormalized)
        {
            if (playAreaBackgroundSync == null)
            {
                return;
            }

            playAreaBackgroundSync.UpdateBossPipPortrait(
                bossData,
                bossEncounterDirector.CurrentPhaseIndex,
                bossHpNormalized,
                bossEncounterDirector.HasActiveBoss);
        }

        /// <summary>ボスHPに応じてバトル背景を更新する。</summary>
        private void UpdateBossBackgroundTransition(float bossHpNormalized, float deltaTime)
        {
            // The background sync is optional, so a scene without it just skips boss background
            // changes.
            if (playAreaBackgroundSync == null)
            {
                return;
            }

            playAreaBackgroundSync.UpdateBossBackgroundTransition(
                bossHpNormalized,
                bossEncounterDirector.HasActiveBoss,
                deltaTime);
        }

        /// <summary>プレイエリアの雰囲気演出を現在フェーズに同期する。</summary>
        private void UpdatePlayAreaAtmosphere(float deltaTime)
        {
            // The atmosphere controller is optional, and this whole update is skipped when it is
            // absent.
            if (playAreaAtmosphereController == null)
            {
                return;
            }

            playAreaAtmosphereController.UpdatePhaseState(
                bossData,
                bossEncounterDirector.CurrentPhaseIndex,
                bossEncounterDirector.HasActiveBoss,
                deltaTime);
        }

        /// <summary>現在フェーズのスクロール背景を更新する。</summary>
        private void UpdatePlayAreaBackgroundScroll(float deltaTime)
        {
            // The scroller is optional. A missing one leaves the background still.
            if (playAreaBackgroundScroller == null)
            {
                return;
            }

            playAreaBackgroundScroller.UpdatePhaseState(
                bossData,
                bossEncounterDirector.CurrentPhaseIndex,
                bossEncounterDirector.HasActiveBoss,
                deltaTime);
        }

        /// <summary>
        /// Asks the trigger director whether an HP-based combat event should fire at this HP ratio.
        /// It returns true only when an overlay actually begins. It is skipped in practice mode and
        /// while an event is already running.
        /// </summary>
        private bool TryStartCombatEvent(float bossHpNormalized)
        {
            if (practiceMode)
            {
                return false;
            }

            if (combatEventActive)
            {
                return false;
            }

            if (combatEventTriggerDirector == null || combatEventOverlayController == null)
            {
                return false;
            }

            if (!combatEventTriggerDirector.TryConsumeTrigger(bossHpNormalized, out EventSequenceData sequence))
            {
                return false;
            }

            return BeginCombatEvent(sequence);
        }

        /// <summary>
        /// Phase-start handler from the director. The field clear always happens. Outside practice,
        /// the voice and intro are deferred when a combat event is running or this phase starts
        /// one; in practice they play at once.
        /// </summary>
        private void OnBossPhaseStarted(int phaseIndex)
        {
            ApplyPhaseStartClearIfNeeded(phaseIndex);

            if (!practiceMode)
            {
                // The trigger director is told about every phase start, even when the presentation
                // is deferred.
                combatEventTriggerDirector?.NotifyPhaseStarted(phaseIndex);

                if (combatEventActive)
                {
                    DeferPhaseStartPresentation(phaseIndex);
                    return;
                }

                if (TryStartPhaseStartCombatEvent(phaseIndex))
                {
                    DeferPhaseStartPresentation(phaseIndex);
                    return;
                }
            }

            SchedulePhaseStartVoiceIfNeeded(phaseIndex);
            PlayPhaseIntroPresentationIfNeeded(phaseIndex);
        }

        /// <summary>
        /// Starts an event tied to the beginning of this phase, if the trigger director has one
        /// that is not yet used.
        /// </summary>
        private bool TryStartPhaseStartCombatEvent(int phaseIndex)
        {
            if (combatEventActive || combatEventTriggerDirector == null || combatEventOverlayController == null)
            {
                return false;
            }

            if (!combatEventTriggerDirector.TryConsumePhaseStartTrigger(phaseIndex, out EventSequenceData sequence))
            {
                return false;
            }

            return BeginCombatEvent(sequence);
        }

        /// <summary>
        /// Starts an event tied to the end of this phase, if the trigger director has one that is
        /// not yet used.
        /// </summary>
        private bool TryStartPhaseEndCombatEvent(int phaseIndex)
        {
            if (combatEventActive || combatEventTriggerDirector == null || combatEventOverlayController == null)
            {
                return false;
            }

            if (!combatEventTriggerDirector.TryConsumePhaseEndTrigger(phaseIndex, out EventSequenceData sequence))
            {
                return false;
            }

            return BeginCombatEvent(sequence);
        }

        /// <summary>
        /// Common entry for all combat events. It clears every enemy bullet and hazard, freezes
        /// gameplay through combatEventActive, and pauses the portrait animation. It passes
        /// OnCombatEventFinished to the overlay as the callback that resumes play.
        /// </summary>
        private bool BeginCombatEvent(EventSequenceData sequence)
        {
            if (sequence == null || combatEventOverlayController == null)
            {
                return false;
            }

            ClearCombatEventHazards();
            combatEventActive = true;
            CancelPendingPhaseStartVoice();
            SetBossPipAnimationPausedForCombatEvent(true);
            combatEventOverlayController.Begin(sequence, OnCombatEventFinished);
            return true;
        }

        /// <summary>
        /// Only one deferred phase is kept; a newer deferral replaces an older one.
        /// </summary>
        private void DeferPhaseStartPresentation(int phaseIndex)
        {
            deferredPhaseStartPresentation = true;
            deferredPhaseStartPresentationPhaseIndex = phaseIndex;
        }

        private void SchedulePhaseStartVoiceIfNeeded(int phaseIndex)
        {
            // A new phase always drops any voice still waiting from the previous phase.
            CancelPendingPhaseStartVoice();

            // Out-of-range indices and missing boss data are ignored, so a voice is never looked
            // up for a phase that does not exist.
            if (bossData == null || phaseIndex < 0 || phaseIndex >= bossData.PhaseCount)
            {
                return;
            }

            BossData.PhaseData phase = bossData.GetPhase(phaseIndex);
            if (!phase.phaseStartVoice.IsConfigured)
            {
                return;
            }

            // Negative delays count as 0 and play at once. A delay of 1.5 s scheduled at Time.time
            // 10 plays at 11.5 if the same phase is still current.
            float delaySeconds = Mathf.Max(0f, phase.phaseStartVoiceDelaySeconds);

            if (delaySeconds <= 0f)
            {
                SfxDirector.PlayVoice(phase.phaseStartVoice);
                return;
            }

            pendingPhaseStartVoice = true;
            pendingPhaseStartVoicePhaseIndex = phaseIndex;
            pendingPhaseStartVoiceReadyAtTime = Time.time + delaySeconds;
            pendingPhaseStartVoiceSpec = phase.phaseStartVoice;
        }

        /// <summary>
        /// Plays the delayed phase-start voice once its time arrives. It drops the voice if play
        /// has stopped, is frozen, has no boss, or has moved to another phase.
        /// </summary>
        private void TickPendingPhaseStartVoice()
        {
            if (!pendingPhaseStartVoice)
            {
                return;
            }

            if (!running
                || combatEventActive
                || bossDefeatSequenceActive
                || bossEncounterDirector == null
                || !bossEncounterDirector.HasActiveBoss
                || bossEncounterDirector.CurrentPhaseIndex != pendingPhaseStartVoicePhaseIndex)
            {
                CancelPendingPhaseStartVoice();
                return;
            }

            if (Time.time < pendingPhaseStartVoiceReadyAtTime)
            {
                return;
            }

            // The spec is copied first, because cancelling resets the stored spec to its default
            // value.
            SfxPlaybackSpec voiceSpec = pendingPhaseStartVoiceSpec;
            CancelPendingPhaseStartVoice();
            SfxDirector.PlayVoice(voiceSpec);
        }

        /// <summary>
        /// -1 never matches a real phase index, so a cleared entry cannot pass the phase check in
        /// TickPendingPhaseStartVoice.
        /// </summary>
        private void CancelPendingPhaseStartVoice()
        {
            pendingPhaseStartVoice = false;
            pendingPhaseStartVoicePhaseIndex = -1;
            pendingPhaseStartVoiceReadyAtTime = 0f;
            pendingPhaseStartVoiceSpec = default;
        }

        private void ClearDeferredPhaseStartPresentation()
        {
            deferredPhaseStartPresentation = false;
            deferredPhaseStartPresentationPhaseIndex = -1;
        }

        /// <summary>
        /// Replays a phase-start presentation held back by a combat event. Once the event has
        /// finished, it runs only if the same phase is still active.
        /// </summary>
        private void PlayDeferredPhaseStartPresentationIfNeeded()
        {
            if (!deferredPhaseStartPresentation)
            {
                return;
            }

            // The deferral is cleared before the checks, so a stale phase is dropped instead of
            // retried.
            int phaseIndex = deferredPhaseStartPresentationPhaseIndex;
            ClearDeferredPhaseStartPresentation();

            if (!running
                || bossDefeatSequenceActive
                || bossEncounterDirector == null
                || !bossEncounterDirector.HasActiveBoss
                || bossEncounterDirector.CurrentPhaseIndex != phaseIndex)
            {
                return;
            }

            // The phase can have its own start event waiting. If so, that event plays first and
            // the presentation is deferred again.
            if (!practiceMode && TryStartPhaseStartCombatEvent(phaseIndex))
            {
                DeferPhaseStartPresentation(phaseIndex);
                return;
            }

            SchedulePhaseStartVoiceIfNeeded(phaseIndex);
            PlayPhaseIntroPresentationIfNeeded(phaseIndex);
        }

        /// <summary>
        /// Applies the phase's clear-on-start options. It removes enemy bullets, enemy hazards or
        /// both, and plays a bomb-style effect large enough to cover the play area.
        /// </summary>
        private void ApplyPhaseStartClearIfNeeded(int phaseIndex)
        {
            if (bossData == null || phaseIndex < 0 || phaseIndex >= bossData.PhaseCount)
            {
                return;
            }

            BossData.PhaseData phase = bossData.GetPhase(phaseIndex);
            // A phase with neither flag plays no clear effect at all.
            if (!phase.clearEnemyProjectilesOnPhaseStart && !phase.clearEnemyHazardsOnPhaseStart)
            {
                return;
            }

            if (phase.clearEnemyProjectilesOnPhaseStart && enemyProjectilePool != null)
            {
                ClearEnemyProjectilesOnly();
            }

            if (phase.clearEnemyHazardsOnPhaseStart && enemyPool != null)
            {
                ClearAllEnemyHazards();
            }

            // The effect is centred on the boss, or on the world origin when no boss is active.
            Vector3 effectCenter = bossEncounterDirector != null
                                   && bossEncounterDirector.HasActiveBoss
                                   && bossEncounterDirector.ActiveBoss != null
                ? bossEncounterDirector.ActiveBoss.transform.position
                : Vector3.zero;
            float effectRadius = CalculatePhaseStartClearEffectRadius(effectCenter);
            bombEffectController.Play(effectCenter, effectRadius, phase.phaseStartClearEffectSeconds);
        }

        /// <summary>
        /// Shows the phase title presentation. Spell-card-style phases get the full intro at the
        /// boss's expected position, and other phases get a title-only caption when they have a
        /// spell card name.
        /// </summary>
        private void PlayPhaseIntroPresentationIfNeeded(int phaseIndex)
        {
            if (bossData == null || spellCardIntroController == null)
            {
                return;
            }

            BossData.PhaseData phase = bossData.GetPhase(phaseIndex);
            if (!phase.spellCardStyle)
            {
                PlayTitleOnlyPhaseTelopIfNeeded(phase);
                return;
            }

            // The full intro needs a boss position, so it is skipped when no boss is active.
            if (bossEncounterDirector == null || !bossEncounterDirector.HasActiveBoss)
            {
                return;
            }

            string phaseName = phase.ResolveDisplayName();
            Vector3 introPosition = ResolveSpellCardIntroPosition(phase, bossEncounterDirector.ActiveBoss.transform.position);

            SfxDirector.Play(spellCardStartCue);

            if (phase.overrideSpellCardTitlePresentation)
            {
                // Overridden titles use the phase's font size with a minimum of 12, so a
                // configured 8 is drawn at 12.
                int titleFontSize = Mathf.Max(12, phase.spellCardTitleFontSize);
                spellCardIntroController.Show(
                    phaseName,
                    introPosition,
                    titleFontSize,
                    phase.spellCardTitleViewportPosition);
                return;
            }

            spellCardIntroController.Show(phaseName, introPosition);
        }

        /// <summary>
        /// Shows only the spell card name, in overridden or default style. Nothing is shown when
        /// the name is empty or null.
        /// </summary>
        private void PlayTitleOnlyPhaseTelopIfNeeded(BossData.PhaseData phase)
        {
            string spellCardName = phase.ResolveSpellCardName();
            if (string.IsNullOrEmpty(spellCardName))
            {
                return;
            }

            if (phase.overrideSpellCardTitlePresentation)
            {
                int titleFontSize = Mathf.Max(12, phase.spellCardTitleFontSize);
                spellCardIntroController.ShowTitleOnly(
                    spellCardName,
                    titleFontSize,
                    phase.spellCardTitleViewportPosition);
                return;
            }

            spellCardIntroController.ShowTitleOnly(spellCardName);
        }

        /// <summary>
        /// Places the intro where the boss is about to be, not where it is now. This is the fixed
        /// position of a fixed move, the first path point of a path move, or the current position
        /// otherwise.
        /// </summary>
        private static Vector3 ResolveSpellCardIntroPosition(BossData.PhaseData phase, Vector3 bossPosition)
        {
            if (!phase.enableBossMove)
            {
                return bossPosition;
            }

            BossData.MobMoveConfig moveConfig = phase.bossMoveConfig;

            // A phase with boss movement on but no mode is positioned the same way as a fixed
            // move.
            if (moveConfig.mode == BossData.MobMoveMode.None)
            {
                moveConfig.mode = BossData.MobMoveMode.Fixed;
            }

            if (moveConfig.mode == BossData.MobMoveMode.Fixed)
            {
                // Only the x and y come from the config; the boss's z is kept so the intro stays
                // on the same depth.
                if (moveConfig.useFixedPosition)
                {
                    return new Vector3(
                        moveConfig.fixedPosition.x,
                        moveConfig.fixedPosition.y,
                        bossPosition.z);
                }
            }
            else if (moveConfig.mode == BossData.MobMoveMode.Path)
            {
                if (moveConfig.pathPoints != null && moveConfig.pathPoints.Length > 0)
                {
                    Vector2 firstPathPoint = moveConfig.pathPoints[0];
                    // Relative paths start from the current boss position. A boss at (0, 3, 0)
                    // with a first point of (1, -1) gives (1, 2, 0).
                    if (moveConfig.pathUseSpawnAsOrigin)
                    {
                        return bossPosition + new Vector3(
                            firstPathPoint.x,
                            firstPathPoint.y,
                            0f);
                    }

                    return new Vector3(firstPathPoint.x, firstPathPoint.y, bossPosition.z);
                }
            }

            return bossPosition;
        }

        /// <summary>
        /// Phase-end handler. Outside practice it tells the trigger director and may start a
        /// phase-end combat event; practice runs skip both.
        /// </summary>
        private void OnBossPhaseEnded(int phaseIndex)
        {
            if (!practiceMode)
            {
                combatEventTriggerDirector?.NotifyPhaseEnded(phaseIndex);
                TryStartPhaseEndCombatEvent(phaseIndex);
            }
        }

        /// <summary>
        /// Ends practice as a success only when the completed phase is the one being practised.
        /// </summary>
        private void OnPracticePhaseCompleted(int phaseIndex)
        {
            if (!practiceMode || phaseIndex != practicePhaseIndex)
            {
                return;
            }

            EndPractice(true);
        }

        /// <summary>
        /// Overlay finish callback. It resumes gameplay, unpauses the portrait, refreshes the
        /// portrait with the current HP ratio, and replays any deferred phase-start presentation.
        /// </summary>
        private void OnCombatEventFinished()
        {
            combatEventActive = false;
            SetBossPipAnimationPausedForCombatEvent(false);
            UpdateBossPipPortrait(
                bossEncounterDirector.HasActiveBoss && bossEncounterDirector.ActiveBoss != null && bossEncounterDirector.ActiveBoss.MaxHp > 0f
                    ? bossEncounterDirector.ActiveBoss.Hp / bossEncounterDirector.ActiveBoss.MaxHp
                    : 0f);
            PlayDeferredPhaseStartPresentationIfNeeded();
        }

        private void SetBossPipAnimationPausedForCombatEvent(bool paused)
        {
            if (playAreaBackgroundSync != null)
            {
                playAreaBackgroundSync.SetBossPipAnimationPaused(paused);
            }
        }

        /// <summary>
        /// Removes every enemy bullet in the pool and every hazard held by active enemies, whatever
        /// their Iai clear flags.
        /// </summary>
        private void ClearCombatEventHazards()
        {
            enemyProjectilePool.DespawnAll();
            ClearAllEnemyHazards();
        }

        /// <summary>
        /// Deactivates enemy-owned bullets but leaves enemy hazards alone.
        /// </summary>
        private void ClearEnemyProjectilesOnly()
        {
            var enemyProjectiles = enemyProjectilePool.ActiveItems;
            // The list is walked from the end. If deactivation removes the current entry from the
            // list, the entries not yet visited keep their indices.
            for (int i = enemyProjectiles.Count - 1; i >= 0; i--)
            {
                PooledProjectile projectile = enemyProjectiles[i];
                if (projectile.Owner == ProjectileOwner.Enemy)
                {
                    projectile.Deactivate();
                }
            }
        }

        /// <summary>
        /// Null entries in the active list are skipped.
        /// </summary>
        private void ClearAllEnemyHazards()
        {
            var activeEnemies = enemyPool.ActiveEnemies;
            for (int i = 0; i < activeEnemies.Count; i++)
            {
                activeEnemies[i]?.ClearAllActiveHazards();
            }
        }

        /// <summary>
        /// Returns the distance from the origin to the farthest corner of the despawn rectangle,
        /// plus 5%, so the effect reaches the whole area. With bounds x -5..5 and y -6..6 and an
        /// origin of (0, 2), the far corner is 5 across and 8 down, which gives sqrt(89), about
        /// 9.43, and 9.91 after scaling.
        /// </summary>
        private float CalculatePhaseStartClearEffectRadius(Vector3 origin)
        {
            float xMin = stageTimelineData.ProjectileDespawnXMin;
            float xMax = stageTimelineData.ProjectileDespawnXMax;
            float yMin = stageTimelineData.ProjectileDespawnYMin;
            float yMax = stageTimelineData.ProjectileDespawnYMax;

            float maxSqrDistance = 0f;
            Vector3 bottomLeft = new Vector3(xMin, yMin, origin.z);
            Vector3 topLeft = new Vector3(xMin, yMax, origin.z);
            Vector3 bottomRight = new Vector3(xMax, yMin, origin.z);
            Vector3 topRight = new Vector3(xMax, yMax, origin.z);

            maxSqrDistance = Mathf.Max(maxSqrDistance, (bottomLeft - origin).sqrMagnitude);
            maxSqrDistance = Mathf.Max(maxSqrDistance, (topLeft - origin).sqrMagnitude);
            maxSqrDistance = Mathf.Max(maxSqrDistance, (bottomRight - origin).sqrMagnitude);
            maxSqrDistance = Mathf.Max(maxSqrDistance, (topRight - origin).sqrMagnitude);

            return Mathf.Sqrt(maxSqrDistance) * 1.05f;
        }

        /// <summary>
        /// Graze-system callback for a bullet touching the player. Hits are ignored when play has
        /// stopped, during the defeat sequence, while the bomb system reports invulnerability, or
        /// while a hit-cancel window is already open.
        /// </summary>
        private void OnPlayerHit(PooledProjectile hitProjectile)
        {
            if (!running || bossDefeatSequenceActive)
            {
                return;
            }

            if (bombSystem.IsInvulnerable)
            {
                return;
            }

            if (pendingDeathbomb)
            {
                return;
            }

            // When an escape is possible, the hit is held open for a few frames instead of being
            // resolved at once.
            if (CanArmHitCancelWindow())
            {
                BeginPendingHitCancelWindow(hitProjectile);
                return;
            }

            ResolveFinalizedPlayerHit();
        }

        /// <summary>
        /// Applies a hit that was not cancelled. A bit absorbs it first, then a revive stock, and
        /// only when both are used up does the run or practice attempt end.
        /// </summary>
        private void ResolveFinalizedPlayerHit()
        {
            ClearPendingHitCancelWindow();

            // Losing a bit gives a short invulnerability and nothing else.
            if (playerBitSystem.TryConsumeBit())
            {
                SfxDirector.Play(playerReviveCue);
                bombSystem.GrantInvulnerability(balanceConfig.PlayerBitConsumeInvulnSeconds);
                return;
            }

            // A revive stock also clears bullets around the player and restores all bits. It is
            // the heavier fallback after the bits are gone.
            if (instantReviveStocksRemaining > 0)
            {
                instantReviveStocksRemaining--;
                SfxDirector.Play(playerReviveCue);
                bombSystem.GrantInvulnerability(balanceConfig.InstantReviveInvulnSeconds);
                bombSystem.ClearAtPlayer(balanceConfig.InstantReviveClearRadius);
                playerBitSystem.RestoreAll();
                return;
            }

            // The down effect and cue play before EndRun or EndPractice hides the HUD.
            SfxDirector.Play(playerHitCue);
            combatEffectController.PlayPlayerDown(playerController.Position);

            if (practiceMode)
            {
                EndPractice(false);
            }
            else
            {
                EndRun(false);
            }
        }

        /// <summary>
        /// Uses a bomb on the press edge. During a hit-cancel window, a successful bomb closes the
        /// window, and the held hit is never resolved.
        /// </summary>
        private void HandleBombInput()
        {
            bool bombPressed = GameSettingsState.IsBombPressed();
            if (!bombPressed)
            {
                return;
            }

            // A press while out of bombs leaves the window open, so the hit is still finalized
            // when it expires.
            if (pendingDeathbomb)
            {
                if (UseBombAtPlayer())
                {
                    ClearPendingHitCancelWindow();
                }
                return;
            }

            UseBombAtPlayer();
        }

        /// <summary>
        /// Returns true only when the bomb system accepted the use and took one from bombsRemaining
        /// through the ref parameter.
        /// </summary>
        private bool UseBombAtPlayer()
        {
            if (bombSystem.TryUseBomb(ref bombsRemaining))
            {
                SfxDirector.Play(bombUseCue);
                bombEffectController.Play(playerController.Position, balanceConfig.BombClearRadius);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The window opens only when it is configured to be at least one frame and the player can
        /// still escape, either with a bomb left or a fully charged Iai.
        /// </summary>
        private bool CanArmHitCancelWindow()
        {
            return balanceConfig.DeathbombWindowFrames > 0
                && (bombsRemaining > 0 || CanReleaseChargedIai());
        }

        /// <summary>
        /// Finalizes the held hit once the frame count passes the expiry frame. Update calls it
        /// after HandleBombInput and TickIai so escapes on the final frame still count.
        /// </summary>
        private void TickDeathbomb()
        {
            if (!pendingDeathbomb)
            {
                return;
            }

            if (Time.frameCount <= pendingDeathbombExpireFrame)
            {
                return;
            }

            ResolveFinalizedPlayerHit();
        }

        /// <summary>
        /// Opens the window. The player and the bullet that hit are both slowed by the same
        /// multiplier, the hit-start cue plays, and the expiry frame is set to the current frame
        /// plus the configured count.
        /// </summary>
        private void BeginPendingHitCancelWindow(PooledProjectile hitProjectile)
        {
            pendingDeathbomb = true;
            pendingDeathbombExpireFrame = Time.frameCount + balanceConfig.DeathbombWindowFrames;
            pendingHitCancelProjectile = hitProjectile;
            playerController.SetMoveSpeedMultiplier(balanceConfig.DeathbombWindowMoveSpeedMultiplier);
            if (pendingHitCancelProjectile != null)
            {
                pendingHitCancelProjectile.SetHitCancelMoveSpeedMultiplier(balanceConfig.DeathbombWindowMoveSpeedMultiplier);
            }

            SfxDirector.Play(playerHitStartCue);
            combatEffectController.PlayPlayerHitStart(playerController.Position);
        }

        /// <summary>
        /// Closes the window and restores normal speed for the player and the bullet. It is also
        /// called when no window is open, and then it only resets the player's speed.
        /// </summary>
        private void ClearPendingHitCancelWindow()
        {
            if (pendingHitCancelProjectile != null)
            {
                pendingHitCancelProjectile.SetHitCancelMoveSpeedMultiplier(1f);
                pendingHitCancelProjectile = null;
            }

            if (!pendingDeathbomb)
            {
                playerController.SetMoveSpeedMultiplier(1f);
                return;
            }

            pendingDeathbomb = false;
            pendingDeathbombExpireFrame = 0;
            playerController.SetMoveSpeedMultiplier(1f);
        }

        /// <summary>
        /// Tests every player shot against every active enemy. Each shot hits at most one enemy and
        /// is used up by that hit, whether the hit is blocked, does damage, or kills.
        /// </summary>
        private void ResolvePlayerShots()
        {
            var playerProjectiles = playerProjectilePool.ActiveItems;
            var enemies = enemyPool.ActiveEnemies;

            // Both lists are walked from the end, so entries not yet visited keep their indices if
            // deactivation or a kill removes the current one.
            for (int i = playerProjectiles.Count - 1; i >= 0; i--)
            {
                PooledProjectile projectile = playerProjectiles[i];
                // Shots from the player pool that are not player-owned are skipped.
                if (projectile.Owner != ProjectileOwner.Player)
                {
                    continue;
                }

                Vector3 projectilePosition = projectile.transform.position;

                for (int j = enemies.Count - 1; j >= 0; j--)
                {
                    EnemyController enemy = enemies[j];
                    Vector3 enemyPosition = enemy.transform.position;
                    float radius = enemy.HitRadius;

                    if (!projectile.IntersectsCircle(enemyPosition, radius))
                    {
                        continue;
                    }

                    // While the boss is shielded, the shot is absorbed with a barrier effect and
                    // does no damage or FP.
                    if (enemy.IsBossMode && bossEncounterDirector.IsBossDamageBlocked)
                    {
                        projectile.Deactivate();
                        SfxDirector.Play(bossBarrierHitCue);
                        combatEffectController.PlayBossBarrierHit(enemyPosition, projectilePosition);
                        break;
                    }

                    float appliedDamage;
                    // Only applied damage counts. A hit that does 0 damage, such as one on an
                    // enemy at 0 HP, gives no hit chain, FP or damage cue.
                    bool killed = enemy.ApplyDamage(projectile.Damage, out appliedDamage);
                    projectile.Deactivate();

                    if (appliedDamage > 0f)
                    {
                        // Hit-chain FP is added only on the ticks where the chain system reports
                        // true. Each such tick adds the base value times the current multiplier,
                        // so a base of 2 with a multiplier of 3 adds 6.
                        if (hitChainSystem.RegisterHit(false))
                        {
                            fpSystem.AddHitChain(balanceConfig.BaseHitFpPerTick * hitChainSystem.CurrentCMul);
                        }

                        if (enemy.IsBossMode)
                        {
                            SfxDirector.Play(bossDamageCue);
                            // Boss FP scales with HP actually removed, so 12 damage at 0.5 FP per
                            // HP adds 6.
                            fpSystem.AddBossDamage(appliedDamage * balanceConfig.BossDamageFpPerHp);
                        }
                        else
                        {
                            SfxDirector.Play(enemyDamageCue);
                        }
                    }

                    // A kill is reported to the director, which can advance phases or remove the
                    // boss, and then the enemy-down effect plays.
                    if (!killed)
                    {
                        break;
                    }

                    bossEncounterDirector.OnEnemyKilled(enemy);
                    combatEffectController.PlayEnemyDown(enemyPosition);
                    break;
                }
            }
        }

        /// <summary>
        /// Charges Iai while focus is held, updates the gauge every frame, and releases on the
        /// frame focus is let go. The release happens only if the charge reached the required time.
        /// For example, with 0.7 s required and a 60 fps frame time, full charge comes after about
        /// 42 frames.
        /// </summary>
        private void TickIai(float deltaTime)
        {
            bool holdingIai = playerController.IsFocusing;
            float requiredHoldSeconds = Mathf.Max(MinIaiFocusHoldSeconds, effectiveIaiFocusHoldSeconds);

            if (holdingIai)
            {
                // On the press edge the charge-start cue plays and the full-charge cue is
                // re-armed.
                if (!wasIaiFocusing)
                {
                    SfxDirector.Play(iaiChargeStartCue);
                    iaiGaugeMaxSfxPlayed = false;
                }

                // The charge is capped at the required time, so it never goes past a full gauge
                // and the full-charge cue plays once.
                iaiFocusChargeSeconds = Mathf.Min(requiredHoldSeconds, iaiFocusChargeSeconds + deltaTime);
                if (!iaiGaugeMaxSfxPlayed && iaiFocusChargeSeconds >= requiredHoldSeconds)
                {
                    SfxDirector.Play(iaiGaugeMaxCue);
                    iaiGaugeMaxSfxPlayed = true;
                }
            }

            if (iaiGaugeController != null)
            {
                // The gauge is a 0 to 1 ratio. requiredHoldSeconds is at least 0.25, so the
                // division is never by zero.
                float gaugeNormalized = iaiFocusChargeSeconds / requiredHoldSeconds;
                iaiGaugeController.SetGauge(playerController.Position, balanceConfig.IaiGaugeRadius, gaugeNormalized, holdingIai);
            }

            // An early release just resets the charge without any effect.
            if (wasIaiFocusing && !holdingIai)
            {
                if (iaiFocusChargeSeconds >= requiredHoldSeconds)
                {
                    ActivateIaiRelease();
                }

                iaiFocusChargeSeconds = 0f;
                iaiGaugeMaxSfxPlayed = false;
            }

            wasIaiFocusing = holdingIai;
        }

        /// <summary>
        /// True while the charge is full. CanArmHitCancelWindow uses it so a charged player can
        /// escape a hit by letting go of focus.
        /// </summary>
        private bool CanReleaseChargedIai()
        {
            float requiredHoldSeconds = Mathf.Max(MinIaiFocusHoldSeconds, effectiveIaiFocusHoldSeconds);
            return iaiFocusChargeSeconds >= requiredHoldSeconds;
        }

        /// <summary>
        /// Iai release. It clears bullets in a circle ahead of the player and adds FP for each one,
        /// tries direct boss damage in the same circle, and starts the lingering blade sweep. It
        /// also closes any open hit-cancel window, which cancels the held hit.
        /// </summary>
        private void ActivateIaiRelease()
        {
            // The circle is centred IaiForwardOffset units straight above the player.
            Vector3 clearCenter = playerController.Position
                + (Vector3.up * balanceConfig.IaiForwardOffset);
            int clearedBullets = ExecuteIaiClearAhead(clearCenter, effectiveIaiClearRadius);
            AddIaiClearFp(clearedBullets);
            TryApplyIaiBossDirectDamage(clearCenter, effectiveIaiClearRadius);
            SfxDirector.Play(iaiReleaseCue);
            ArmIaiSlashEffectClear(effectiveIaiClearRadius);
            combatEffectController.PlayIaiSlash(
                clearCenter,
                effectiveIaiClearRadius,
                playerController.transform,
                Vector3.up * balanceConfig.IaiForwardOffset);

            if (pendingDeathbomb)
            {
                ClearPendingHitCancelWindow();
            }
        }

        /// <summary>
        /// Switches battle music when the phase's configured cue differs from the last one
        /// requested. Nothing changes when play has stopped or no boss is active, and with no boss
        /// data the normal battle cue is used.
        /// </summary>
        private void UpdateGameplayBgmCue()
        {
            if (!running || !bossEncounterDirector.HasActiveBoss)
            {
                return;
            }

            BgmCueId targetCue = bossData != null
                ? bossData.GetPhaseBattleBgmCue(bossEncounterDirector.CurrentPhaseIndex)
                : BgmCueId.BattleNormal;

            if (targetCue == currentGameplayBgmCue)
            {
                return;
            }

            currentGameplayBgmCue = targetCue;
            BgmDirector.PlayCue(targetCue, false);
        }

        /// <summary>
        /// Clears Iai-clearable enemy bullets that touch the circle and returns how many were
        /// cleared. Bullets in the downward cone under the player are excluded. Enemy hazards
        /// inside the circle are also cleared but not counted for FP.
        /// </summary>
        private int ExecuteIaiClearAhead(Vector3 clearCenter, float clearRadius)
        {
            Vector3 playerPosition = playerController.Position;
            int clearedBullets = 0;

            var enemyProjectiles = enemyProjectilePool.ActiveItems;
            for (int i = enemyProjectiles.Count - 1; i >= 0; i--)
            {
                PooledProjectile projectile = enemyProjectiles[i];
                if (projectile.Owner != ProjectileOwner.Enemy)
                {
                    continue;
                }

                if (!projectile.CanBeClearedByIai)
                {
                    continue;
                }

                Vector3 projectilePosition = projectile.transform.position;

                // The cone is checked before the circle test, so a bullet below the player
                // survives even if the circle reaches it.
                if (IsInsideIaiExcludedDownCone(playerPosition, projectilePosition))
                {
                    continue;
                }

                if (!projectile.IntersectsCircle(clearCenter, clearRadius))
                {
                    continue;
                }

                projectile.Deactivate();
                clearedBullets++;
            }

            var activeEnemies = enemyPool.ActiveEnemies;
            for (int i = 0; i < activeEnemies.Count; i++)
            {
                activeEnemies[i]?.ClearIaiClearableActiveHazardsWithinRadius(clearCenter, clearRadius);
            }

            return clearedBullets;
        }

        /// <summary>
        /// Deals the configured Iai damage to the boss when its hit circle overlaps the clear
        /// circle. It follows the same barrier, hit-chain, FP and kill rules as a player shot.
        /// </summary>
        private void TryApplyIaiBossDirectDamage(Vector3 clearCenter, float clearRadius)
        {
            if (bossEncounterDirector == null || !bossEncounterDirector.HasActiveBoss)
            {
                return;
            }

            if (balanceConfig.IaiBossDirectDamage <= 0f)
            {
                return;
            }

            EnemyController boss = bossEncounterDirector.ActiveBoss;
            if (boss == null || !boss.IsActive)
            {
                return;
            }

            Vector2 bossPosition = boss.transform.position;
            // Circle-against-circle overlap test on x and y. A clear radius of 2.5 and a boss hit
            // radius of 0.5 give hits up to 3.0 units from the centre.
            float overlapRadius = Mathf.Max(0.1f, clearRadius) + boss.HitRadius;
            Vector2 fromCenterToBoss = bossPosition - (Vector2)clearCenter;
            if (fromCenterToBoss.sqrMagnitude > overlapRadius * overlapRadius)
            {
                return;
            }

            // A shielded boss gives only the barrier effect and cue.
            if (bossEncounterDirector.IsBossDamageBlocked)
            {
                SfxDirector.Play(bossBarrierHitCue);
                combatEffectController.PlayBossBarrierHit(boss.transform.position, clearCenter);
                return;
            }

            // A kill is reported to the director like a shot kill, so the boss-gone check in
            // Update can pick it up.
            bool killed = boss.ApplyDamage(balanceConfig.IaiBossDirectDamage, out float appliedDamage);
            if (appliedDamage <= 0f)
            {
                return;
            }

            if (hitChainSystem.RegisterHit(false))
            {
                fpSystem.AddHitChain(balanceConfig.BaseHitFpPerTick * hitChainSystem.CurrentCMul);
            }

            SfxDirector.Play(bossDamageCue);
            fpSystem.AddBossDamage(appliedDamage * balanceConfig.BossDamageFpPerHp);

            if (killed)
            {
                bossEncounterDirector.OnEnemyKilled(boss);
                combatEffectController.PlayEnemyDown(boss.transform.position);
            }
        }

        /// <summary>
        /// Starts the blade sweep with its root on the player. The radius is floored at 0.1.
        /// </summary>
        private void ArmIaiSlashEffectClear(float clearRadius)
        {
            iaiSlashEffectClearActive = true;
            iaiSlashEffectClearElapsedSeconds = 0f;
            iaiSlashEffectClearRoot = playerController.Position;
            iaiSlashEffectClearRadius = Mathf.Max(0.1f, clearRadius);
        }

        /// <summary>
        /// Keeps clearing bullets along the slash blades until the effect's lifetime ends. Blade i
        /// is live from i times the frame delay for one frame duration. Its root follows the
        /// player, and each live blade clears as a capsule from the root outward.
        /// </summary>
        private void TickIaiSlashEffectClear(float deltaTime)
        {
            if (!iaiSlashEffectClearActive)
            {
                return;
            }

            iaiSlashEffectClearElapsedSeconds += deltaTime;

            // The lifetime ends when the last blade stops. For example, 5 blades 0.03 s apart
            // lasting 0.1 s each give 4 × 0.03 + 0.1 = 0.22 s.
            const float effectLifetimeSeconds = (CombatEffectController.IaiSlashFrameCount - 1) * CombatEffectController.IaiSlashFrameDelaySeconds + CombatEffectController.IaiSlashFrameDurationSeconds;

            if (iaiSlashEffectClearElapsedSeconds > effectLifetimeSeconds)
            {
                iaiSlashEffectClearActive = false;
                return;
            }

            // The root tracks the player every tick, so the blades move with the player during the
            // sweep.
            iaiSlashEffectClearRoot = playerController.Position;

            float sweepRadius = iaiSlashEffectClearRadius * CombatEffectController.IaiSlashBladeLengthRadiusFactor;
            float bladeCollisionRadius = iaiSlashEffectClearRadius * CombatEffectController.IaiSlashCollisionRadiusFactor;

            // Several blades can be live at once when the duration is longer than the delay
            // between them.
            for (int i = 0; i < CombatEffectController.IaiSlashFrameCount; i++)
            {
                float pulseStartSeconds = i * CombatEffectController.IaiSlashFrameDelaySeconds;
                float pulseElapsed = iaiSlashEffectClearElapsedSeconds - pulseStartSeconds;
                if (pulseElapsed < 0f || pulseElapsed > CombatEffectController.IaiSlashFrameDurationSeconds)
                {
                    continue;
                }

                // Blade angles are spread evenly from the start angle to the end angle. With 5
                // blades, blade 2 gets t = 0.5, halfway between them.
                float t = i / (float)(CombatEffectController.IaiSlashFrameCount - 1);
                float angleDegrees = Mathf.Lerp(CombatEffectController.IaiSlashStartAngleDegrees, CombatEffectController.IaiSlashEndAngleDegrees, t);
                float angleRad = angleDegrees * Mathf.Deg2Rad;
                Vector2 direction = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));

                Vector2 start = iaiSlashEffectClearRoot;
                Vector2 end = start + (direction * sweepRadius);
                int clearedBullets = ClearEnemyProjectilesIntersectingIaiBlade(start, end, bladeCollisionRadius);
                AddIaiClearFp(clearedBullets);
            }
        }

        /// <summary>
        /// Deactivates Iai-clearable enemy bullets that touch the capsule along one blade and
        /// returns the count for FP.
        /// </summary>
        private int ClearEnemyProjectilesIntersectingIaiBlade(Vector2 bladeStart, Vector2 bladeEnd, float bladeRadius)
        {
            int clearedBullets = 0;
            var projectiles = enemyProjectilePool.ActiveItems;
            for (int i = projectiles.Count - 1; i >= 0; i--)
            {
                PooledProjectile projectile = projectiles[i];
                if (projectile.Owner != ProjectileOwner.Enemy)
                {
                    continue;
                }

                if (!projectile.CanBeClearedByIai)
                {
                    continue;
                }

                if (!projectile.IntersectsCapsule(bladeStart, bladeEnd, bladeRadius))
                {
                    continue;
                }

                projectile.Deactivate();
                clearedBullets++;
            }

            return clearedBullets;
        }

        /// <summary>
        /// Adds FP for the number of bullets cleared times the per-bullet value, so 12 bullets at
        /// 0.5 add 6. It adds nothing for zero bullets or a non-positive rate.
        /// </summary>
        private void AddIaiClearFp(int clearedBulletCount)
        {
            if (clearedBulletCount <= 0 || balanceConfig.IaiBulletClearFp <= 0f)
            {
                return;
            }

            fpSystem.AddIaiClear(clearedBulletCount * balanceConfig.IaiBulletClearFp);
        }

        /// <summary>
        /// True when the target is below the player and within 45 degrees of straight down, that is
        /// when |dx| is no more than |dy|. With the player at the origin, (0.5, -1) is inside,
        /// (1.5, -1) is outside, and anything level or above is outside.
        /// </summary>
        private static bool IsInsideIaiExcludedDownCone(Vector3 playerPosition, Vector3 targetPosition)
        {
            Vector2 fromPlayerToTarget = targetPosition - playerPosition;
            if (fromPlayerToTarget.y >= 0f)
            {
                return false;
            }

            float absY = -fromPlayerToTarget.y;
            return Mathf.Abs(fromPlayerToTarget.x) <= absY;
        }

        /// <summary>
        /// Graze callback from the graze system. It only plays the cue and the spark between the
        /// player and the bullet; any graze scoring is left to the graze system itself.
        /// </summary>
        private void OnGraze(Vector3 playerPosition, Vector3 bulletPosition)
        {
            SfxDirector.Play(playerGrazeCue);
            combatEffectController.PlayGraze(playerPosition, bulletPosition);
        }

        /// <summary>
        /// Draws the player, enemy, enemy-bullet and player-shot hitboxes in separate colours every
        /// frame while a run is live, including frozen frames.
        /// </summary>
        private void DrawHitboxDebug()
        {
            DebugHitboxDrawer.DrawCircle(playerController.Position, balanceConfig.PlayerHitboxRadius, Color.green);
            enemyPool.ActiveEnemies.ForEach(enemy => enemy.DebugDrawHitboxes());
            enemyProjectilePool.ActiveItems.ForEach(projectile => projectile.DebugDrawHitbox(Color.magenta));
            playerProjectilePool.ActiveItems.ForEach(projectile => projectile.DebugDrawHitbox(Color.cyan));
        }

        /// <summary>
        /// After a normal run ends, it waits out the proceed delay and then takes submit or a left
        /// click. The run flow controller may load the next scene; otherwise the run restarts in
        /// place.
        /// </summary>
        private void TickResultFlowInput()
        {
            if (Time.unscaledTime < resultProceedReadyAtTime)
            {
                return;
            }

            bool proceedPressed = GameSettingsState.IsUiSubmitPressed() || IsResultMouseProceedPressed();
            if (!proceedPressed)
            {
                return;
            }

            // A true result means the run flow controller has taken over, so no local restart
            // happens.
            if (runFlowController != null
                && runFlowController.ResolveAndLoadAfterResult(
                    maxBossDamageRateThisRun,
                    maxReachedPhaseNumberThisRun,
                    lastRunStageClear))
            {
                return;
            }

            // Without a run flow controller, or when it declines, the same scene starts a fresh
            // run.
            StartRun();
        }

        /// <summary>
        /// Left click on this frame only, so holding the button does not repeat.
        /// </summary>
        private static bool IsResultMouseProceedPressed()
        {
            return Input.GetMouseButtonDown(0);
        }

        /// <summary>
        /// Practice panel input after the proceed delay. R or submit retries the same phase, and M
        /// or cancel returns to the hub.
        /// </summary>
        private void TickPracticeResultInput()
        {
            if (Time.unscaledTime < resultProceedReadyAtTime)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.R) || GameSettingsState.IsUiSubmitPressed())
            {
                RetryPractice();
                return;
            }

            if (Input.GetKeyDown(KeyCode.M) || GameSettingsState.IsUiCancelPressed())
            {
                LoadMetaHubAfterPractice();
            }
        }

        /// <summary>
        /// Sets the practice request again so that StartRun's TryConsume picks practice mode and
        /// the same phase back up.
        /// </summary>
        private void RetryPractice()
        {
            PracticeRunRuntimeState.SetPending(practicePhaseIndex);
            StartRun();
        }

        /// <summary>
        /// Clears the practice request and tries to load the hub scene. If that fails, it leaves
        /// practice and starts a normal run here instead.
        /// </summary>
        private void LoadMetaHubAfterPractice()
        {
            PracticeRunRuntimeState.Clear();
            if (runFlowController != null && runFlowController.TryLoadSceneById(FlowSceneId.MetaHub))
            {
                return;
            }

            // The panel is hidden before restarting, so OnGUI and Update stop treating the session
            // as a practice result.
            practiceResultVisible = false;
            practiceMode = false;
            StartRun();
        }

        /// <summary>
        /// Draws the practice result panel only while it is visible. Its buttons do the same things
        /// as the R and M keys in TickPracticeResultInput, but they are not subject to the proceed
        /// delay.
        /// </summary>
        private void OnGUI()
        {
            if (!practiceResultVisible)
            {
                return;
            }

            // The panel is centred. On a 1920×1080 screen, the 420×190 box starts at (750, 445).
            float width = 420f;
            float height = 190f;
            Rect panel = new Rect(
                (Screen.width - width) * 0.5f,
                (Screen.height - height) * 0.5f,
                width,
                height);
            GUI.Box(panel, practiceSucceeded ? UiTextCatalog.PracticeClear : UiTextCatalog.PracticeFailed);
            // The phase is shown 1-based, so practicePhaseIndex 0 shows as 1.
            GUI.Label(new Rect(panel.x + 28f, panel.y + 42f, 364f, 28f), $"{UiTextCatalog.Phase} {practicePhaseIndex + 1}");
            GUI.Label(new Rect(panel.x + 28f, panel.y + 70f, 364f, 28f), UiTextCatalog.NoPracticePayout);

            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 112f, 170f, 42f), UiTextCatalog.Retry + " (R)"))
            {
                RetryPractice();
            }

            if (GUI.Button(new Rect(panel.x + 222f, panel.y + 112f, 170f, 42f), UiTextCatalog.UpgradeShopTitle))
            {
                LoadMetaHubAfterPractice();
            }
        }
    }
}
