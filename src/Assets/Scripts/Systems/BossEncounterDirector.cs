/*
 * Runs one boss fight. It spawns the boss through the enemy pool, applies each phase's settings to
 * it and decides when to move on to the next phase. Each Tick either runs the mob phase or spawns
 * support enemies, then rechecks progression. The mob phase covers timed mob spawns and pushing
 * kill progress to mobs, with IsBossDamageBlocked reporting true. Phases advance on an HP
 * threshold, on elapsed time or on mob kills. Initialize must run before ResetRun or
 * ResetRunFromPhase, and kills must be forwarded to OnEnemyKilled for kill counts to grow. Phase
 * boundaries go out through PhaseStarted and PhaseEnded, and a run started from a phase raises
 * PracticePhaseCompleted.
 */
using System;
using Game.Controllers;
using UnityEngine;
using Game.Data;

namespace Game.Systems
{
    public sealed class BossEncounterDirector
    {
        private StageTimelineData stageTimelineData;
        private BossData bossData;
        private EnemyPool enemyPool;
        private ProjectilePool enemyProjectilePool;
        private Transform playerTransform;
        private EnemyController activeBoss;

        private float supportSpawnTimer;
        private int supportSpawnedCount;
        private int currentPhaseIndex;
        private float phaseElapsed;
        private bool skipMobPhases;
        /// <summary>
        /// True while the current phase is a mob phase that is not being skipped. The director only
        /// exposes this flag, and while it is set, progression depends on mobs rather than on boss
        /// HP.
        /// </summary>
        private bool bossDamageBlocked;
        private float mobSpawnTimer;
        private int mobSpawnedCount;
        private int mobKilledCount;
        /// <summary>
        /// Set only by ResetRunFromPhase: the first time progression becomes ready, the run stops
        /// instead of advancing.
        /// </summary>
        private bool stopAfterCurrentPhase;
        /// <summary>
        /// Makes that stop happen once. After it is set, later ready checks advance phases as usual
        /// and raise PhaseEnded again.
        /// </summary>
        private bool practicePhaseCompleted;

        public event Action<int> PhaseStarted;
        public event Action<int> PhaseEnded;
        public event Action<int> PracticePhaseCompleted;

        public int CurrentPhaseIndex => currentPhaseIndex;
        /// <summary>
        /// Reports at least 1, even with no data or zero phases.
        /// </summary>
        public int PhaseCount => bossData != null ? Mathf.Max(1, bossData.PhaseCount) : 1;
        public bool HasActiveBoss => activeBoss != null && activeBoss.IsActive;
        public EnemyController ActiveBoss => activeBoss;
        public bool IsBossDamageBlocked => bossDamageBlocked;
        public int MobPhaseKillCount => mobKilledCount;
        /// <summary>
        /// Falls back to a 1-based label built from the index when the phase id is null or empty;
        /// for example, index 2 gives "P3".
        /// </summary>
        public string CurrentPhaseId => bossData != null && bossData.PhaseCount > 0
            ? (string.IsNullOrEmpty(bossData.GetPhase(currentPhaseIndex).phaseId)
                ? $"P{currentPhaseIndex + 1}"
                : bossData.GetPhase(currentPhaseIndex).phaseId)
            : "P1";

        /// <summary>Called to assign the boss data and initialize the director.</summary>
        public void Initialize(StageTimelineData stageData, BossData bossConfig, EnemyPool pool, ProjectilePool enemyBullets, Transform player)
        {
            stageTimelineData = stageData;
            bossData = bossConfig;
            enemyPool = pool;
            enemyProjectilePool = enemyBullets;
            playerTransform = player;
        }

        public void SetMobPhaseSkipEnabled(bool enabled)
        {
            skipMobPhases = enabled;
        }

        /// <summary>
        /// Subtracting 1 puts the boss just below the threshold, so a &lt;= comparison against that
        /// threshold counts as reached. Example: MaxHp 1000, threshold 0.6 and Hp 900 give a target
        /// of 599 and 301 damage; if Hp is already 599 or lower, it returns false. The threshold is
        /// clamped to 0..1 and the target floored at 0. Progression is checked at once rather than
        /// on the next Tick.
        /// </summary>
        public bool ReduceBossHpToNormalizedThreshold(float normalizedThreshold)
        {
            if (activeBoss == null || !activeBoss.IsActive)
            {
                return false;
            }

            float targetHp = Mathf.Max(
                0f,
                activeBoss.MaxHp * Mathf.Clamp01(normalizedThreshold) - 1f);
            float damage = activeBoss.Hp - targetHp;
            if (damage <= 0f)
            {
                return false;
            }

            activeBoss.ApplyDamage(damage, out _);
            EvaluatePhaseProgression();
            return true;
        }

        /// <summary>
        /// Clears all per-run state, spawns a fresh boss and enters phase 0, which raises
        /// PhaseStarted for it when notifications apply.
        /// </summary>
        public void ResetRun()
        {
            activeBoss = null;
            supportSpawnTimer = 0f;
            supportSpawnedCount = 0;
            currentPhaseIndex = 0;
            phaseElapsed = 0f;
            mobSpawnTimer = 0f;
            mobSpawnedCount = 0;
            mobKilledCount = 0;
            bossDamageBlocked = false;
            stopAfterCurrentPhase = false;
            practicePhaseCompleted = false;

            SpawnBoss();
            EnterCurrentPhase(true);
        }

        /// <summary>
        /// Clamps the index to the valid range; for example, 7 with 3 phases becomes 2, and with no
        /// phases it is 0. Stop-after-phase mode is switched on here.
        /// </summary>
        public void ResetRunFromPhase(int phaseIndex)
        {
            activeBoss = null;
            supportSpawnTimer = 0f;
            supportSpawnedCount = 0;
            currentPhaseIndex = bossData == null || bossData.PhaseCount <= 0
                ? 0
                : Mathf.Clamp(phaseIndex, 0, bossData.PhaseCount - 1);
            phaseElapsed = 0f;
            mobSpawnTimer = 0f;
            mobSpawnedCount = 0;
            mobKilledCount = 0;
            bossDamageBlocked = false;
            stopAfterCurrentPhase = true;
            practicePhaseCompleted = false;

            SpawnBoss();
            ApplyPracticeStartHp(currentPhaseIndex);
            EnterCurrentPhase(true);
        }

        /// <summary>
        /// An inactive boss is dropped here, which stops all further ticks until the next reset.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (activeBoss == null)
            {
                return;
            }

            if (!activeBoss.IsActive)
            {
                activeBoss = null;
                return;
            }

            phaseElapsed += deltaTime;

            // Mob spawning and support spawning never overlap: mob phases spawn no support
            // enemies, and other phases spawn no timed mobs.
            if (bossDamageBlocked)
            {
                TickMobPhase(deltaTime);
                UpdateMobAttackProgress();
            }
            else
            {
                TrySpawnSupportEnemy(deltaTime);
            }

            EvaluatePhaseProgression();
        }

        /// <summary>
        /// Counts kills only during a blocked mob phase and ignores the boss itself.
        /// </summary>
        public void OnEnemyKilled(EnemyController enemy)
        {
            if (!bossDamageBlocked || enemy == null || enemy.IsBossMode)
            {
                return;
            }

            mobKilledCount++;
        }

        private void TickMobPhase(float deltaTime)
        {
            if (bossData == null || bossData.PhaseCount == 0)
            {
                return;
            }

            var phase = bossData.GetPhase(currentPhaseIndex);
            if (!phase.enableMobPhase)
            {
                return;
            }

            if (!phase.mobEnableTimedSpawns)
            {
                return;
            }

            // A negative maximum means there is no spawn limit.
            if (phase.mobMaxSpawnCount >= 0 && mobSpawnedCount >= phase.mobMaxSpawnCount)
            {
                return;
            }

            // The timer is 0 on phase entry, so the first timed mob spawns on the first tick; any
            // leftover time carries into the next interval.
            mobSpawnTimer -= deltaTime;
            if (mobSpawnTimer > 0f)
            {
                return;
            }

            // The interval is floored at 0.05 s, and at most one mob spawns per tick, however far
            // behind the timer is.
            mobSpawnTimer += Mathf.Max(0.05f, phase.mobSpawnIntervalSeconds);
            SpawnOneTimedMob(phase);
        }

        private void TrySpawnSupportEnemy(float deltaTime)
        {
            if (bossData == null || bossData.PhaseCount == 0)
            {
                return;
            }

            var phase = bossData.GetPhase(currentPhaseIndex);
            if (!phase.enableSupportSpawns)
            {
                return;
            }

            if (phase.supportMaxSpawnCount >= 0 && supportSpawnedCount >= phase.supportMaxSpawnCount)
            {
                return;
            }

            // Uses the same countdown as timed mobs, but without the floor on the interval.
            supportSpawnTimer -= deltaTime;
            if (supportSpawnTimer > 0f)
            {
                return;
            }

            supportSpawnTimer += phase.supportSpawnIntervalSeconds;

            Vector3 spawnPosition = new Vector3(
                UnityEngine.Random.Range(phase.supportSpawnXMin, phase.supportSpawnXMax),
                phase.supportSpawnY,
                0f);

            // The count rises only when the pool returns an enemy, so a failed spawn does not use
            // up the limit.
            var spawnedEnemy = enemyPool.Spawn(spawnPosition, playerTransform, enemyProjectilePool, stageTimelineData);
            if (spawnedEnemy != null)
            {
                supportSpawnedCount++;
            }
        }

        /// <summary>
        /// Loops so that several phases can pass in one call, such as a large hit taking HP below
        /// two thresholds. The last phase never ends here, because the loop stops at PhaseCount -
        /// 1. EnterCurrentPhase runs once, for the phase finally reached, so phases passed through
        /// raise PhaseEnded but not PhaseStarted.
        /// </summary>
        private void EvaluatePhaseProgression()
        {
            if (bossData == null || bossData.PhaseCount == 0 || activeBoss == null)
            {
                return;
            }

            bool changedPhase = false;

            while (currentPhaseIndex < bossData.PhaseCount - 1)
            {
                var phase = bossData.GetPhase(currentPhaseIndex);
                bool nextPhaseReady;

                if (phase.enableMobPhase)
                {
                    if (skipMobPhases)
                    {
                        nextPhaseReady = true;
                    }
                    else
                    {
                        // A required kill count of 0 or less turns off the kill route. Without
                        // kills, a mob phase ends only when no mob is alive and timed spawns are
                        // off or used up.
                        bool killReached = phase.mobPhaseRequiredKillCount > 0 && mobKilledCount >= phase.mobPhaseRequiredKillCount;
                        bool noMobAlive = phase.mobPhaseClearWhenNoMobAlive && CountActiveNonBossEnemies() <= 0;
                        bool spawnDepleted = !phase.mobEnableTimedSpawns || phase.mobMaxSpawnCount >= 0 && mobSpawnedCount >= phase.mobMaxSpawnCount;
                        nextPhaseReady = killReached || (noMobAlive && spawnDepleted);
                    }
                }
                else
                {
                    // A boss with MaxHp 0 counts as having 0 HP, which meets any threshold of 0 or
                    // more. Time-based advancing is skipped when time transitions are disabled.
                    float bossHpNormalized = activeBoss.MaxHp > 0f ? activeBoss.Hp / activeBoss.MaxHp : 0f;
                    bool hpReached = bossHpNormalized <= phase.hpThresholdNormalized;
                    bool timeReached = !phase.disableTimeTransition && phaseElapsed >= phase.maxPhaseDurationSeconds;
                    nextPhaseReady = hpReached || timeReached;
                }

                if (!nextPhaseReady)
                {
                    break;
                }

                // In practice mode the first ready check ends the run here: PhaseEnded and
                // PracticePhaseCompleted fire, and the index stays where it is.
                if (stopAfterCurrentPhase && !practicePhaseCompleted)
                {
                    practicePhaseCompleted = true;
                    NotifyPhaseEndedIfActive(currentPhaseIndex);
                    PracticePhaseCompleted?.Invoke(currentPhaseIndex);
                    return;
                }

                NotifyPhaseEndedIfActive(currentPhaseIndex);
                currentPhaseIndex++;
                phaseElapsed = 0f;
                changedPhase = true;
            }

            if (changedPhase)
            {
                EnterCurrentPhase(true);
            }
        }

        /// <summary>
        /// Counts pool entries that are active and not in boss mode; only the mob-phase clear check
        /// uses it.
        /// </summary>
        private int CountActiveNonBossEnemies()
        {
            if (enemyPool == null)
            {
                return 0;
            }

            int count = 0;
            var enemies = enemyPool.ActiveEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null || !enemy.IsActive || enemy.IsBossMode)
                {
                    continue;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// The parameter controls only the support count. The support timer and the mob timer,
        /// spawn count and kill count always restart. The blocked flag is decided here, so changing
        /// mob-phase skipping affects that flag from the next phase entry.
        /// </summary>
        private void EnterCurrentPhase(bool resetSupportCounter)
        {
            if (activeBoss == null || bossData == null || bossData.PhaseCount == 0)
            {
                return;
            }

            var phase = bossData.GetPhase(currentPhaseIndex);
            activeBoss.ApplyBossPhaseSettings(phase);
            supportSpawnTimer = 0f;
            if (resetSupportCounter)
            {
                supportSpawnedCount = 0;
            }
            mobSpawnTimer = 0f;
            mobSpawnedCount = 0;
            mobKilledCount = 0;
            bossDamageBlocked = phase.enableMobPhase && !skipMobPhases;

            if (bossDamageBlocked)
            {
                // Initial mobs spawn before PhaseStarted is raised, and they count toward
                // mobSpawnedCount and so toward the timed-spawn limit.
                SpawnInitialMobs(phase);
            }

            NotifyPhaseStartedIfActive(currentPhaseIndex);
        }

        private void SpawnInitialMobs(BossData.PhaseData phase)
        {
            var settings = phase.mobInitialSpawns;
            if (settings == null)
            {
                return;
            }

            for (int i = 0; i < settings.Length; i++)
            {
                SpawnMobFromSetting(settings[i], phase);
            }
        }

        /// <summary>
        /// Picks uniformly among enabled settings. With settings [on, off, on], total is 2; a pick
        /// of 1 skips the first enabled entry, passes the disabled one and spawns from the third.
        /// </summary>
        private void SpawnOneTimedMob(BossData.PhaseData phase)
        {
            var settings = phase.mobTimedSpawnSettings;
            if (settings == null || settings.Length == 0) return;

            int total = 0;
            for (int i = 0; i < settings.Length; i++)
            {
                if (settings[i].enabled)
                    total++;
            }

            if (total <= 0) return;

            int pickIndex = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < settings.Length; i++)
            {
                if (!settings[i].enabled)
                    continue;

                if (pickIndex == 0)
                {
                    SpawnMobFromSetting(settings[i], phase);
                    return;
                }

                pickIndex--;
            }
        }

        /// <summary>
        /// Fills gaps from stage defaults. HP of 0 or less uses the stage enemy HP, an empty attack
        /// list becomes the setting's first attack element, and the first element's main-pattern
        /// interval replaces the stage fire interval when it is positive. A scale of 0 or less
        /// becomes 1, and a hit radius of 0 or less is passed as -1.
        /// </summary>
        private void SpawnMobFromSetting(BossData.MobSpawnSetting setting, BossData.PhaseData phase)
        {
            if (enemyPool == null || stageTimelineData == null || !setting.enabled)
                return;

            Vector3 spawnPosition = ResolveMobSpawnPosition(setting);
            float hp = setting.hp > 0f ? setting.hp : stageTimelineData.EnemyMaxHp;
            var attackElements = setting.attackElements;
            if (attackElements == null || attackElements.Length == 0)
            {
                attackElements = new[] { setting.GetAttackElement(0) };
            }
            float fireInterval = stageTimelineData.EnemyFireInterval;
            if (attackElements[0].attackElement.mainPattern.shotIntervalSeconds > 0f)
            {
                fireInterval = attackElements[0].attackElement.mainPattern.shotIntervalSeconds;
            }

            var spawned = enemyPool.Spawn(
                spawnPosition,
                playerTransform,
                enemyProjectilePool,
                stageTimelineData,
                false,
                hp,
                fireInterval,
                false,
                default,
                attackElements,
                setting.loopAttackElements,
                setting.sprite,
                setting.moveConfig,
                setting.scaleMultiplier > 0f ? setting.scaleMultiplier : 1f,
                setting.hitRadiusOverride > 0f ? setting.hitRadiusOverride : -1f,
                setting.overrideSpriteTint,
                setting.spriteTint);
            if (spawned != null)
            {
                // A new mob starts at the current kill progress, so it matches the mobs already
                // alive.
                spawned.SetMobPhaseKillProgressNormalized(GetMobPhaseKillProgressNormalized());
                mobSpawnedCount++;
            }
        }

        /// <summary>
        /// Pushes the same 0..1 progress to every active non-boss enemy on each mob-phase tick.
        /// </summary>
        private void UpdateMobAttackProgress()
        {
            if (enemyPool == null)
            {
                return;
            }

            float progress = GetMobPhaseKillProgressNormalized();
            var enemies = enemyPool.ActiveEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null || !enemy.IsActive || enemy.IsBossMode)
                {
                    continue;
                }

                enemy.SetMobPhaseKillProgressNormalized(progress);
            }
        }

        /// <summary>
        /// Example: 3 kills of 12 required gives 0.25. Counts past the requirement clamp to 1, and
        /// a requirement of 0 or less gives 0.
        /// </summary>
        private float GetMobPhaseKillProgressNormalized()
        {
            if (bossData == null || bossData.PhaseCount == 0)
            {
                return 0f;
            }

            var phase = bossData.GetPhase(currentPhaseIndex);
            if (phase.mobPhaseRequiredKillCount <= 0)
            {
                return 0f;
            }

            return Mathf.Clamp01((float)mobKilledCount / phase.mobPhaseRequiredKillCount);
        }

        private void NotifyPhaseStartedIfActive(int phaseIndex)
        {
            if (!ShouldNotifyPhaseBoundary(phaseIndex))
            {
                return;
            }

            PhaseStarted?.Invoke(phaseIndex);
        }

        private void NotifyPhaseEndedIfActive(int phaseIndex)
        {
            if (!ShouldNotifyPhaseBoundary(phaseIndex))
            {
                return;
            }

            PhaseEnded?.Invoke(phaseIndex);
        }

        /// <summary>
        /// Mob-phase boundaries stay silent while mob phases are skipped. Out-of-range indices and
        /// missing data are never reported.
        /// </summary>
        private bool ShouldNotifyPhaseBoundary(int phaseIndex)
        {
            if (bossData == null || phaseIndex < 0 || phaseIndex >= bossData.PhaseCount)
            {
                return false;
            }

            var phase = bossData.GetPhase(phaseIndex);
            return !phase.enableMobPhase || !skipMobPhases;
        }

        /// <summary>
        /// The random X bounds are ordered first, so a min and max swapped in the data still give a
        /// valid range.
        /// </summary>
        private static Vector3 ResolveMobSpawnPosition(BossData.MobSpawnSetting setting)
        {
            if (setting.useFixedPosition)
            {
                return new Vector3(setting.fixedPosition.x, setting.fixedPosition.y, 0f);
            }

            float minX = Mathf.Min(setting.randomXMin, setting.randomXMax);
            float maxX = Mathf.Max(setting.randomXMin, setting.randomXMax);
            return new Vector3(
                UnityEngine.Random.Range(minX, maxX),
                setting.spawnY,
                0f);
        }

        /// <summary>
        /// Without boss data, the boss uses a fixed spawn point and stage enemy stats. With data
        /// and at least one phase, phase 0's fire interval replaces the default.
        /// </summary>
        private void SpawnBoss()
        {
            if (enemyPool == null || stageTimelineData == null)
            {
                return;
            }

            Vector3 spawnPos = new Vector3(0f, 3.8f, 0f);
            float maxHp = stageTimelineData.EnemyMaxHp;
            float fireInterval = stageTimelineData.EnemyFireInterval;
            float hitRadius = stageTimelineData.EnemyHitRadius;

            if (bossData != null)
            {
                spawnPos = new Vector3(bossData.SpawnX, bossData.SpawnY, 0f);
                maxHp = bossData.MaxHp;
                fireInterval = bossData.DefaultFireIntervalSeconds;
                hitRadius = bossData.BossHitRadius;

                if (bossData.PhaseCount > 0)
                {
                    fireInterval = bossData.GetPhase(0).bossFireIntervalSeconds; // First phase setting
                }
            }

            activeBoss = enemyPool.Spawn(spawnPos, playerTransform, enemyProjectilePool, stageTimelineData, true, maxHp, fireInterval, false, default, null, false, null, default, 1.0f, hitRadius);
        }

        /// <summary>
        /// Phase 0 keeps full HP. For later phases the boss is cut to just below the previous
        /// phase's threshold, where a normal run would enter this phase, so HP-based progression
        /// lines up.
        /// </summary>
        private void ApplyPracticeStartHp(int phaseIndex)
        {
            if (activeBoss == null || !activeBoss.IsActive || bossData == null || phaseIndex <= 0)
            {
                return;
            }

            var previousPhase = bossData.GetPhase(phaseIndex - 1);
            ReduceBossHpToNormalizedThreshold(previousPhase.hpThresholdNormalized);
        }
    }
}
