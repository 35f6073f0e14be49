using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Game.Controllers;
using Game.Data;

namespace Game.Systems
{
    /// <summary>
    /// ExecuteAlways lets Start, Update and OnDisable run in Edit Mode as well, so StartPreview can
    /// set up the scene without entering Play Mode.
    /// </summary>
    [ExecuteAlways]
    public sealed class DanmakuPreviewRunner : MonoBehaviour
    {
        /// <summary>
        /// PhaseConfig uses the phase as authored in bossData. SinglePattern and CyclePatterns
        /// replace the phase's attack list with one generated element.
        /// </summary>
        private enum PreviewMode
        {
            PhaseConfig,
            SinglePattern,
            CyclePatterns
        }
        /// <summary>
        /// The order of this array is the order CyclePatterns steps through, and
        /// runtimePatternIndex indexes into it.
        /// </summary>
        private static readonly BossData.BossAttackPattern[] PreviewPatterns =
        {
            BossData.BossAttackPattern.Aimed,
            BossData.BossAttackPattern.Fan,
            BossData.BossAttackPattern.Spiral,
            BossData.BossAttackPattern.SpiralReverse,
            BossData.BossAttackPattern.DelayedOrbitShot,
            BossData.BossAttackPattern.CurvingHoming,
            BossData.BossAttackPattern.SummonTurretFailBurst,
            BossData.BossAttackPattern.FixedDirection,
            BossData.BossAttackPattern.ParabolicRain,
            BossData.BossAttackPattern.SineWave,
            BossData.BossAttackPattern.EffectStrike
        };

        [Header("Config")]
        [SerializeField] private StageTimelineData stageTimelineData;
        [SerializeField] private BossData bossData;
        [SerializeField] private PreviewMode previewMode;
        /// <summary>
        /// FormerlySerializedAs keeps values that were saved under the old field name when the
        /// scene or prefab loads.
        /// </summary>
        [FormerlySerializedAs("previewPhaseIndex")]
        [Min(1)]
        [SerializeField] private int previewPhaseNumber = 1;
        [SerializeField] private BossData.BossAttackPattern singlePattern = BossData.BossAttackPattern.Aimed;
        /// <summary>
        /// Only read in PhaseConfig mode, where it keeps just the attack elements and overlaps
        /// marked previewEnabled.
        /// </summary>
        [SerializeField] private bool useBossDataPreviewSelection = false;
        [Min(1f)]
        [SerializeField] private float cyclePatternSeconds = 4f;
        [SerializeField] private bool disableSupportSpawnsInPreview = true;
        [SerializeField] private bool enableMobPhasePreview = true;
        [SerializeField] private bool runInPlayModePreview = false;
        [SerializeField] private bool autoStart;
        [SerializeField] private bool loopPhases;
        [Min(1f)]
        [SerializeField] private float loopPhaseDurationSeconds = 20f;

        [Header("Preview Background")]
        [SerializeField] private bool overridePreviewBackground = false;
        [SerializeField] private Sprite previewBackgroundSprite;

        [Header("References")]
        [SerializeField] private EnemyPool enemyPool;
        [SerializeField] private ProjectilePool enemyProjectilePool;
        [SerializeField] private Transform playerDummy;
        [SerializeField] private PlayAreaBackgroundSync playAreaBackgroundSync;
        [SerializeField] private PlayAreaBackgroundScroller playAreaBackgroundScroller;

        private EnemyController previewBoss;
        /// <summary>
        /// Snapshot of the phase last pushed to the boss, so the timed mob spawns can read its
        /// spawn rules on each tick.
        /// </summary>
        private BossData.PhaseData currentPreviewPhase;
        /// <summary>
        /// True only while the applied phase has a mob phase and the mode is PhaseConfig.
        /// </summary>
        private bool mobPhaseActive;
        private float mobSpawnTimer;
        /// <summary>
        /// Counts initial and timed mob spawns alike, so initial spawns also use up
        /// mobMaxSpawnCount.
        /// </summary>
        private int mobSpawnedCount;

        private bool running;
        /// <summary>
        /// Seconds since the last phase or pattern change. Every change resets it to zero.
        /// </summary>
        private float phaseElapsed;
        private int runtimePhaseIndex;
        private int runtimePatternIndex;
        private double lastEditorTimestamp;
        private bool warnedNoPreviewSelection;

        private void Start()
        {
            // In Edit Mode autoStart alone is enough, but in Play Mode runInPlayModePreview must
            // also be set.
            if (autoStart && (!Application.isPlaying || runInPlayModePreview))
            {
                StartPreview();
            }
        }

        private void OnValidate()
        {
            // Keeps the value at one or higher even when it is typed directly into the Inspector.
            if (previewPhaseNumber < 1)
            {
                previewPhaseNumber = 1;
            }
        }

        private void OnDisable()
        {
            RestorePreviewBackgroundOverride();
            ResetPreviewBackgroundScroll();
        }

        private void Update()
        {
            // With play-mode preview turned off, a preview that was running stops here so it does
            // not run inside normal gameplay.
            if (Application.isPlaying && !runInPlayModePreview)
            {
                if (running)
                {
                    StopPreview();
                }

                return;
            }

            if (!running)
            {
                return;
            }
            // In Edit Mode the method returns before ticking, so the spawned boss and projectiles
            // stay as they are until Play Mode.
            if (!Application.isPlaying)
            {
                return;
            }

            if (enemyPool == null || enemyProjectilePool == null || stageTimelineData == null)
            {
                return;
            }

            TickPreview(Time.deltaTime);
        }

        [ContextMenu("Start Preview")]
        public void StartPreview()
        {
            if (Application.isPlaying && !runInPlayModePreview)
            {
                Debug.LogWarning("DanmakuPreviewRunner: preview is disabled in PlayMode. Enable runInPlayModePreview to use it.");
                return;
            }

            if (stageTimelineData == null || enemyPool == null || enemyProjectilePool == null || playerDummy == null)
            {
                Debug.LogWarning("DanmakuPreviewRunner: required references are missing.");
                return;
            }

            // Pools are sized from the stage timeline before despawning, so the first spawn has
            // enough capacity.
            enemyPool.EnsureInitialized(stageTimelineData.EnemyPoolSize);
            enemyProjectilePool.EnsureInitialized(stageTimelineData.EnemyProjectilePoolSize);
            enemyProjectilePool.DespawnAll();
            enemyPool.DespawnAll();

            runtimePhaseIndex = ResolvePreviewPhaseIndex();
            // Array.IndexOf returns -1 when singlePattern is not in PreviewPatterns, and Max turns
            // that into 0, so the cycle then starts at Aimed.
            runtimePatternIndex = Mathf.Max(0, Array.IndexOf(PreviewPatterns, singlePattern));
            if (runtimePatternIndex < 0)
            {
                runtimePatternIndex = 0;
            }

            phaseElapsed = 0f;
            // This clears mob state and the cached phase before the boss is spawned, so nothing
            // from a previous run carries over.
            ResetMobPreviewState();
            warnedNoPreviewSelection = false;
            lastEditorTimestamp = GetEditorNow();
            running = true;
            ApplyPreviewBackgroundOverride();
            ResetPreviewBackgroundScroll();
            SpawnPreviewBoss();
        }

        [ContextMenu("Stop Preview")]
        public void StopPreview()
        {
            running = false;
            // The boss reference is dropped before DespawnAll, and TickPreview treats a null boss
            // as one to respawn.
            previewBoss = null;
            lastEditorTimestamp = 0.0;
            warnedNoPreviewSelection = false;
            ResetMobPreviewState();
            RestorePreviewBackgroundOverride();
            ResetPreviewBackgroundScroll();
            if (enemyProjectilePool != null)
            {
                enemyProjectilePool.DespawnAll();
            }

            if (enemyPool != null)
            {
                enemyPool.DespawnAll();
            }
        }

        [ContextMenu("Next Preview Pattern")]
        public void NextPreviewPattern()
        {
            if (previewMode == PreviewMode.PhaseConfig)
            {
                return;
            }

            // ApplyNextCyclePattern does nothing unless the boss is active, but the timer is reset
            // in any case.
            ApplyNextCyclePattern();
            phaseElapsed = 0f;
        }

        private void SpawnPreviewBoss()
        {
            if (enemyPool == null || enemyProjectilePool == null || stageTimelineData == null || playerDummy == null)
            {
                return;
            }

            // These are the timeline values used when no bossData is assigned. A bossData
            // overrides the position, HP, fire interval and hit radius.
            Vector3 spawnPosition = new Vector3(0f, 3.8f, 0f);
            float bossMaxHp = stageTimelineData.EnemyMaxHp;
            float intervalSeconds = stageTimelineData.EnemyFireInterval;
            float bossHitRadius = stageTimelineData.EnemyHitRadius;

            if (bossData != null)
            {
                spawnPosition = new Vector3(bossData.SpawnX, bossData.SpawnY, 0f);
                bossMaxHp = bossData.MaxHp;
                intervalSeconds = bossData.DefaultFireIntervalSeconds;
                bossHitRadius = bossData.BossHitRadius;
            }

            // The boss is spawned with no attack elements, sprite or movement of its own. The
            // fifth argument is true here and false for mobs in SpawnMobFromSetting. Its attacks
            // come from the phase applied right after.
            previewBoss = enemyPool.Spawn(
                spawnPosition,
                playerDummy,
                enemyProjectilePool,
                stageTimelineData,
                true,
                bossMaxHp,
                intervalSeconds,
                false,
                default(BossData.PatternShotConfig),
                null,
                false,
                null,
                default(BossData.MobMoveConfig),
                1f,
                bossHitRadius,
                false,
                default(Color));

            if (previewBoss == null)
            {
                return;
            }

            // Without phases the boss keeps only its spawn settings and fires at the given
            // interval.
            if (bossData != null && bossData.PhaseCount > 0)
            {
                ApplyPreviewPhaseToBoss();
            }
        }

        private void ApplyNextCyclePattern()
        {
            if (previewBoss == null || !previewBoss.IsActive || previewMode == PreviewMode.PhaseConfig)
            {
                return;
            }

            // Wraps around, so after EffectStrike, the last of the 11 entries, the cycle goes back
            // to Aimed at index 0.
            runtimePatternIndex = (runtimePatternIndex + 1) % PreviewPatterns.Length;
            ApplyPreviewPhaseToBoss();
        }

        private void ApplyPreviewPhaseToBoss()
        {
            if (previewBoss == null || !previewBoss.IsActive)
            {
                return;
            }

            if (bossData == null || bossData.PhaseCount <= 0)
            {
                return;
            }

            BossData.PhaseData phase = bossData.GetPhase(runtimePhaseIndex);
            // These overrides are made on the phase value that is passed to the boss here, so
            // support spawns are kept out of the preview.
            if (disableSupportSpawnsInPreview)
            {
                phase.enableSupportSpawns = false;
                phase.supportMaxSpawnCount = 0;
            }

            if (previewMode == PreviewMode.PhaseConfig && useBossDataPreviewSelection)
            {
                // If no element is marked for preview, the whole preview stops and logs a warning
                // once.
                if (!ApplyBossDataPreviewSelection(ref phase))
                {
                    if (!warnedNoPreviewSelection)
                    {
                        warnedNoPreviewSelection = true;
                        Debug.LogWarning("DanmakuPreviewRunner: no previewEnabled AttackElement selected in this phase. Preview stopped.");
                    }

                    StopPreview();
                    return;
                }
            }

            if (previewMode == PreviewMode.SinglePattern || previewMode == PreviewMode.CyclePatterns)
            {
                BossData.BossAttackPattern pattern = previewMode == PreviewMode.SinglePattern
                    ? singlePattern
                    : PreviewPatterns[Mathf.Clamp(runtimePatternIndex, 0, PreviewPatterns.Length - 1)];

                // The pattern settings come from the boss's baseline for that pattern, and only
                // the look is borrowed from the phase's first attack element when it has one.
                BossData.PatternShotConfig preferredPattern = bossData.GetPreferredBaselinePattern(pattern);
                if (phase.AttackElementCount > 0)
                {
                    BulletVisualProfile previewVisual = phase.GetAttackElement(0).mainPattern.visual;
                    if (previewVisual != null)
                    {
                        preferredPattern.visual = previewVisual;
                    }
                }
                // The 99-second duration, no looping and no time transition together keep this one
                // pattern firing until the runner itself changes it.
                var previewPatternElement = new BossData.AttackElement
                {
                    elementId = "Preview_" + pattern.ToString(),
                    enabled = true,
                    durationSeconds = 99f,
                    mainPattern = preferredPattern,
                    overlaps = null
                };
                phase.loopAttackElements = false;
                phase.attackElements = new[] { previewPatternElement };
                phase.disableTimeTransition = true;
            }

            // Mob setup runs before currentPreviewPhase is assigned because it calls
            // ResetMobPreviewState, which clears that field.
            SetupMobPhasePreview(phase);
            currentPreviewPhase = phase;
            previewBoss.transform.position = ResolvePreviewBossPhasePosition(phase);
            previewBoss.ApplyBossPhaseSettings(phase);
            // A zero delta updates the scroller's phase and alive state without moving the
            // background.
            ApplyPreviewBackgroundScroll(0f);
        }

        /// <summary>
        /// Uses the fixed move position only when boss movement is on, the mode is Fixed and
        /// useFixedPosition is set. Every other case falls back to the bossData spawn point.
        /// </summary>
        private Vector3 ResolvePreviewBossPhasePosition(BossData.PhaseData phase)
        {
            Vector3 fallback = new Vector3(bossData.SpawnX, bossData.SpawnY, 0f);
            if (!phase.enableBossMove)
            {
                return fallback;
            }

            BossData.MobMoveConfig move = phase.bossMoveConfig;
            if (move.mode == BossData.MobMoveMode.Fixed && move.useFixedPosition)
            {
                return new Vector3(move.fixedPosition.x, move.fixedPosition.y, 0f);
            }

            return fallback;
        }

        /// <summary>
        /// Filters in two passes, one to count the selected elements and one to copy them, so the
        /// result array has exactly the right size. Overlaps of each kept element are filtered the
        /// same way. Returns false for an empty phase or one with nothing selected, and then the
        /// phase is left as it was.
        /// </summary>
        private bool ApplyBossDataPreviewSelection(ref BossData.PhaseData phase)
        {
            if (phase.attackElements == null || phase.attackElements.Length == 0)
            {
                return false;
            }

            int selectedCount = 0;
            for (int i = 0; i < phase.attackElements.Length; i++)
            {
                if (phase.attackElements[i].previewEnabled)
                {
                    selectedCount++;
                }
            }

            if (selectedCount <= 0)
            {
                return false;
            }

            BossData.AttackElement[] selected = new BossData.AttackElement[selectedCount];
            int outIndex = 0;
            for (int i = 0; i < phase.attackElements.Length; i++)
            {
                BossData.AttackElement element = phase.attackElements[i];
                if (!element.previewEnabled)
                {
                    continue;
                }

                if (element.overlaps != null && element.overlaps.Length > 0)
                {
                    int selectedOverlapCount = 0;
                    for (int j = 0; j < element.overlaps.Length; j++)
                    {
                        if (element.overlaps[j].previewEnabled)
                        {
                            selectedOverlapCount++;
                        }
                    }

                    // If no overlap is marked, the element keeps an empty overlap array rather
                    // than its original list.
                    BossData.OverlapPatternConfig[] selectedOverlaps = new BossData.OverlapPatternConfig[selectedOverlapCount];
                    int overlapOut = 0;
                    for (int j = 0; j < element.overlaps.Length; j++)
                    {
                        if (!element.overlaps[j].previewEnabled)
                        {
                            continue;
                        }

                        selectedOverlaps[overlapOut] = element.overlaps[j];
                        overlapOut++;
                    }

                    element.overlaps = selectedOverlaps;
                }

                selected[outIndex] = element;
                outIndex++;
            }

            phase.attackElements = selected;
            return true;
        }

        private float GetTickDeltaTime()
        {
            if (Application.isPlaying)
            {
                return Time.deltaTime;
            }

            return 0f;
        }

        private static double GetEditorNow()
        {
            return 0.0;
        }

        /// <summary>
        /// Example: previewPhaseNumber 5 with 3 phases gives zeroBased 4, which the Clamp lowers to
        /// 2, the last phase. Without bossData the method returns 4 as is.
        /// </summary>
        private int ResolvePreviewPhaseIndex()
        {
            int humanIndex = Mathf.Max(1, previewPhaseNumber);
            int zeroBased = humanIndex - 1;
            if (bossData == null || bossData.PhaseCount <= 0)
            {
                return Mathf.Max(0, zeroBased);
            }

            return Mathf.Clamp(zeroBased, 0, bossData.PhaseCount - 1);
        }

        private void TickPreview(float deltaTime)
        {
            // A zero or negative delta advances nothing, neither the pools nor the timers.
            if (deltaTime <= 0f)
            {
                return;
            }

            if (enemyPool == null || enemyProjectilePool == null || stageTimelineData == null)
            {
                return;
            }

            enemyPool.Tick(deltaTime);
            enemyProjectilePool.Tick(
                deltaTime,
                stageTimelineData.ProjectileDespawnXMin,
                stageTimelineData.ProjectileDespawnXMax,
                stageTimelineData.ProjectileDespawnYMin,
                stageTimelineData.ProjectileDespawnYMax);
            ApplyPreviewBackgroundScroll(deltaTime);
            phaseElapsed += deltaTime;
            TickMobPhasePreview(deltaTime);

            // A boss that was destroyed or deactivated is spawned again at once, and phase and
            // pattern switching waits until the next tick.
            if (previewBoss == null || !previewBoss.IsActive)
            {
                SpawnPreviewBoss();
                return;
            }

            // Without loopPhases the only change possible is a pattern change, once
            // cyclePatternSeconds has passed in CyclePatterns mode.
            if (!loopPhases)
            {
                if (previewMode != PreviewMode.CyclePatterns || phaseElapsed < cyclePatternSeconds)
                {
                    return;
                }
            }

            if (loopPhases)
            {
                // With loopPhases, going on requires the phase time to be used up and phases to
                // exist, or otherwise a pattern change to be due. That means the modulo below
                // never sees a PhaseCount of zero.
                if (phaseElapsed < loopPhaseDurationSeconds || bossData == null || bossData.PhaseCount <= 0)
                {
                    if (previewMode != PreviewMode.CyclePatterns || phaseElapsed < cyclePatternSeconds)
                    {
                        return;
                    }
                }
            }

            // Pattern changes come before phase changes and reset phaseElapsed. Example: with
            // cyclePatternSeconds 4 and loopPhaseDurationSeconds 20, the timer never reaches 20,
            // so phases advance only when cyclePatternSeconds is greater than
            // loopPhaseDurationSeconds.
            if (previewMode == PreviewMode.CyclePatterns && phaseElapsed >= cyclePatternSeconds)
            {
                ApplyNextCyclePattern();
                phaseElapsed = 0f;
                return;
            }

            runtimePhaseIndex = (runtimePhaseIndex + 1) % bossData.PhaseCount;
            phaseElapsed = 0f;
            ApplyPreviewPhaseToBoss();
        }

        private void SetupMobPhasePreview(BossData.PhaseData phase)
        {
            // Mobs from the earlier phase are removed first, even when the new phase has no mob
            // phase.
            DespawnPreviewMobs();
            ResetMobPreviewState();

            if (!enableMobPhasePreview)
            {
                return;
            }

            // Mobs are only previewed with the phase as authored, never in the generated
            // single-pattern modes.
            if (previewMode != PreviewMode.PhaseConfig)
            {
                return;
            }

            if (!phase.enableMobPhase)
            {
                return;
            }

            mobPhaseActive = true;

            SpawnInitialPreviewMobs(phase);
        }

        private void DespawnPreviewMobs()
        {
            if (enemyPool == null)
            {
                return;
            }

            List<EnemyController> activeEnemies = enemyPool.ActiveEnemies;
            // Goes from the end so the loop stays valid if deactivating an enemy takes it out of
            // ActiveEnemies. Enemies in boss mode are skipped, so the preview boss stays.
            for (int i = activeEnemies.Count - 1; i >= 0; i--)
            {
                EnemyController enemy = activeEnemies[i];
                if (enemy != null && enemy.IsActive && !enemy.IsBossMode)
                {
                    enemy.Deactivate();
                }
            }
        }

        private void TickMobPhasePreview(float deltaTime)
        {
            if (!mobPhaseActive || !currentPreviewPhase.enableMobPhase || !currentPreviewPhase.mobEnableTimedSpawns)
            {
                return;
            }

            // A negative mobMaxSpawnCount means there is no limit on spawns.
            if (currentPreviewPhase.mobMaxSpawnCount >= 0 && mobSpawnedCount >= currentPreviewPhase.mobMaxSpawnCount)
            {
                return;
            }

            // The timer starts at zero, so the first timed spawn happens on the first tick after
            // setup.
            mobSpawnTimer -= deltaTime;
            if (mobSpawnTimer > 0f)
            {
                return;
            }

            // The interval is added rather than assigned, so any overshoot carries into the next
            // wait. It is floored at 0.05 seconds so a zero or negative interval cannot spawn
            // every tick.
            mobSpawnTimer += Mathf.Max(0.05f, currentPreviewPhase.mobSpawnIntervalSeconds);
            SpawnOneTimedPreviewMob(currentPreviewPhase);
        }

        private void SpawnInitialPreviewMobs(BossData.PhaseData phase)
        {
            BossData.MobSpawnSetting[] initialSpawns = phase.mobInitialSpawns;
            if (initialSpawns == null || initialSpawns.Length == 0)
            {
                return;
            }

            for (int i = 0; i < initialSpawns.Length; i++)
            {
                SpawnMobFromSetting(initialSpawns[i]);
            }
        }

        private void SpawnOneTimedPreviewMob(BossData.PhaseData phase)
        {
            BossData.MobSpawnSetting[] settings = phase.mobTimedSpawnSettings;
            if (settings == null || settings.Length == 0)
            {
                return;
            }

            int enabledCount = 0;
            for (int i = 0; i < settings.Length; i++)
            {
                if (settings[i].enabled)
                {
                    enabledCount++;
                }
            }

            if (enabledCount <= 0)
            {
                return;
            }

            // Picks evenly among the enabled settings only. Example: with settings [on, off, on]
            // and pick 1, the first is skipped and pick becomes 0, the disabled one is passed
            // over, and the third is spawned.
            int pick = UnityEngine.Random.Range(0, enabledCount);
            for (int i = 0; i < settings.Length; i++)
            {
                if (!settings[i].enabled)
                {
                    continue;
                }

                if (pick == 0)
                {
                    SpawnMobFromSetting(settings[i]);
                    return;
                }

                pick--;
            }
        }

        private void SpawnMobFromSetting(BossData.MobSpawnSetting setting)
        {
            if (!setting.enabled || enemyPool == null || stageTimelineData == null)
            {
                return;
            }

            Vector3 spawnPosition = ResolveMobSpawnPosition(setting);
            // A zero or negative hp in the setting falls back to the timeline's enemy HP.
            float hp = setting.hp > 0f ? setting.hp : stageTimelineData.EnemyMaxHp;
            BossData.MobSpawnSetting.MobAttackElement[] attackElements = setting.attackElements;
            if (attackElements == null || attackElements.Length == 0)
            {
                // With no attack list the mob gets a one-element list from GetAttackElement(0), so
                // the interval lookup below always has an entry.
                attackElements = new[] { setting.GetAttackElement(0) };
            }

            float intervalSeconds = stageTimelineData.EnemyFireInterval;
            if (attackElements[0].attackElement.mainPattern.shotIntervalSeconds > 0f)
            {
                intervalSeconds = attackElements[0].attackElement.mainPattern.shotIntervalSeconds;
            }

            // A scale of 1 is used when scaleMultiplier is not positive, and a hit radius of -1 is
            // passed when there is no positive override.
            EnemyController spawned = enemyPool.Spawn(
                spawnPosition,
                playerDummy,
                enemyProjectilePool,
                stageTimelineData,
                false,
                hp,
                intervalSeconds,
                false,
                default(BossData.PatternShotConfig),
                attackElements,
                setting.loopAttackElements,
                setting.sprite,
                setting.moveConfig,
                setting.scaleMultiplier > 0f ? setting.scaleMultiplier : 1f,
                setting.hitRadiusOverride > 0f ? setting.hitRadiusOverride : -1f,
                setting.overrideSpriteTint,
                setting.spriteTint);

            // Only successful spawns count, so a full pool does not use up mobMaxSpawnCount.
            if (spawned != null)
            {
                mobSpawnedCount++;
            }
        }

        private static Vector3 ResolveMobSpawnPosition(BossData.MobSpawnSetting setting)
        {
            if (setting.useFixedPosition)
            {
                return new Vector3(setting.fixedPosition.x, setting.fixedPosition.y, 0f);
            }

            // The bounds are ordered first, so a setting with min and max swapped still yields a
            // valid range.
            float xMin = Mathf.Min(setting.randomXMin, setting.randomXMax);
            float xMax = Mathf.Max(setting.randomXMin, setting.randomXMax);
            float x = UnityEngine.Random.Range(xMin, xMax);
            return new Vector3(x, setting.spawnY, 0f);
        }

        private void ResetMobPreviewState()
        {
            mobPhaseActive = false;
            mobSpawnTimer = 0f;
            mobSpawnedCount = 0;
            currentPreviewPhase = default;
        }

        /// <summary>
        /// Without the flag or a sprite the override is cleared instead, so a previous override
        /// does not stay in place.
        /// </summary>
        private void ApplyPreviewBackgroundOverride()
        {
            if (!overridePreviewBackground || previewBackgroundSprite == null)
            {
                RestorePreviewBackgroundOverride();
                return;
            }

            PlayAreaBackgroundSync sync = ResolvePreviewBackgroundSync();
            sync?.SetPreviewBackgroundOverride(previewBackgroundSprite);
        }

        private void RestorePreviewBackgroundOverride()
        {
            PlayAreaBackgroundSync sync = ResolvePreviewBackgroundSync();
            sync?.ClearPreviewBackgroundOverride();
        }

        /// <summary>
        /// Uses the assigned reference, or else finds one in the scene and keeps it in the field so
        /// later calls do not search again. Returns null when the scene has none, and callers then
        /// skip the background work.
        /// </summary>
        private PlayAreaBackgroundSync ResolvePreviewBackgroundSync()
        {
            if (playAreaBackgroundSync != null)
            {
                return playAreaBackgroundSync;
            }

            playAreaBackgroundSync = FindFirstObjectByType<PlayAreaBackgroundSync>();
            return playAreaBackgroundSync;
        }

        private void ResetPreviewBackgroundScroll()
        {
            PlayAreaBackgroundScroller scroller = ResolvePreviewBackgroundScroller();
            scroller?.ResetScrollState();
        }

        private void ApplyPreviewBackgroundScroll(float deltaTime)
        {
            PlayAreaBackgroundScroller scroller = ResolvePreviewBackgroundScroller();
            if (scroller == null)
            {
                return;
            }

            // The scroller is told whether the boss is alive, not just whether the preview is
            // running.
            bool bossAlive = running && previewBoss != null && previewBoss.IsActive;
            scroller.UpdatePhaseState(bossData, runtimePhaseIndex, bossAlive, deltaTime);
        }

        private PlayAreaBackgroundScroller ResolvePreviewBackgroundScroller()
        {
            if (playAreaBackgroundScroller != null)
            {
                return playAreaBackgroundScroller;
            }

            playAreaBackgroundScroller = FindFirstObjectByType<PlayAreaBackgroundScroller>();
            return playAreaBackgroundScroller;
        }
    }
}
