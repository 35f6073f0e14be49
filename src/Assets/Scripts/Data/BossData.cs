/*
 * Stores one boss encounter's tuning as a Unity asset: spawn point, HP, hit radius, an ordered
 * list of phases and combat event triggers, plus the nested structs for attack elements, bullet
 * patterns, movement and mob spawns. Callers read through getters that clamp the index. GetPhase
 * hands back a copy of a phase after EnsurePhaseDefaults has filled its gaps, and OnValidate runs
 * the same pass in the editor and writes the result into the asset. Gap filling has two layers: a
 * phase or mob with no attack elements gets one built from other fields, and each bullet pattern
 * is either swapped whole for a per-pattern baseline from CreateP1BaselinePattern or has only its
 * zero fields filled by MergeWithBaseline.
 */
using System;
using UnityEngine;

namespace Game.Data
{
    /// <summary>
    /// Assets of this type are made through the Create menu entry named here. All tuning lives in
    /// serialized fields, and the public getters return sanitized copies rather than exposing the
    /// arrays.
    /// </summary>
    [CreateAssetMenu(fileName = "BossData", menuName = "Game/Boss Data")]
    public sealed class BossData : ScriptableObject
    {
        /// <summary>
        /// World position where the boss is placed. Nothing in this class clamps these two values.
        /// </summary>
        [Header("Boss Base")]
        [SerializeField] private float spawnX = 0f;
        [SerializeField] private float spawnY = 3.8f;
        /// <summary>
        /// The Min attributes on these three fields only limit edits in the inspector. The getters
        /// below return whatever value the asset actually stores.
        /// </summary>
        [Min(0.1f)]
        [SerializeField] private float maxHp = 120f;
        /// <summary>
        /// Exposed through DefaultFireIntervalSeconds. Nothing in this class falls back to it. Each
        /// phase carries its own hidden bossFireIntervalSeconds, and BuildLegacyPattern reads that
        /// one instead.
        /// </summary>
        [Min(0.1f)]
        [SerializeField] private float defaultFireIntervalSeconds = 1.2f;
        [Min(0.01f)]
        [SerializeField] private float bossHitRadius = 0.45f;

        /// <summary>
        /// The default phase list a new asset starts with. It has three phases whose HP thresholds
        /// run 0.75, 0.45 and 0 and whose maximum durations run 25, 30 and 45 seconds. The pattern
        /// configs set only some fields; the rest stay zero and MergeWithBaseline fills them when
        /// EnsurePhaseDefaults runs.
        /// </summary>
        [Header("Phases")]
        [SerializeField]
        private PhaseData[] phases =
        {
            new PhaseData
            {
                // First default phase. It has one non-looping attack element and support spawns
                // turned off, and supportMaxSpawnCount is 0 to match.
                phaseId = "P1",
                spellCardStyle = false,
                battleBgmCue = Game.Systems.BgmCueId.B1BossHighHpAndMobPhase,
                disableTimeTransition = false,
                hpThresholdNormalized = 0.75f,
                maxPhaseDurationSeconds = 25f,
                bossFireIntervalSeconds = 1.2f,
                enableSupportSpawns = false,
                supportSpawnIntervalSeconds = 2.2f,
                supportMaxSpawnCount = 0,
                supportSpawnXMin = -3.2f,
                supportSpawnXMax = 3.2f,
                supportSpawnY = 6.0f,
                loopAttackElements = false,
                attackElements = new[]
                {
                    new AttackElement
                    {
                        // Its numbers equal the default branch of CreateP1BaselinePattern, which
                        // is the branch that handles Aimed. shotIntervalSeconds is above zero, so
                        // this counts as authored, and only zero fields such as
                        // projectileLifetimeSeconds (becoming 7) and projectileScaleMultiplier
                        // (becoming 1) get filled.
                        elementId = "P1_Aimed",
                        enabled = true,
                        durationSeconds = 2f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.Aimed,
                            shotIntervalSeconds = 1.2f,
                            projectileSpeedMultiplier = 1f,
                            bulletsPerShot = 1,
                            fanSpreadDegrees = 0f,
                            spiralStepDegrees = 12f,
                            curvingTurnRateDegPerSec = 60f,
                            curvingSpreadDegrees = 0f,
                            delayedOrbitCount = 8,
                            delayedOrbitRadius = 1.2f,
                            delayedLaunchDelaySeconds = 1.0f,
                            delayedLaunchSpeedMultiplier = 1f,
                            summonOffset = new Vector2(1.2f, 0f),
                            summonFailureSeconds = 4f,
                            summonTurretHp = 4f,
                            summonFailureBurstCount = 12,
                            summonFailureBurstSpeedMultiplier = 1f
                        }
                    }
                }
            },
            new PhaseData
            {
                phaseId = "P2",
                spellCardStyle = false,
                battleBgmCue = Game.Systems.BgmCueId.B2BossMidHp,
                disableTimeTransition = false,
                hpThresholdNormalized = 0.45f,
                maxPhaseDurationSeconds = 30f,
                bossFireIntervalSeconds = 1.0f,
                enableSupportSpawns = true,
                supportSpawnIntervalSeconds = 2.0f,
                supportMaxSpawnCount = 6,
                supportSpawnXMin = -3.2f,
                supportSpawnXMax = 3.2f,
                supportSpawnY = 6.0f,
                loopAttackElements = false,
                attackElements = new[]
                {
                    new AttackElement
                    {
                        // The Fan values here are the same as the Fan case of
                        // CreateP1BaselinePattern. Changing one set without the other makes the
                        // inline default and the fallback baseline differ.
                        elementId = "P2_Fan",
                        enabled = true,
                        durationSeconds = 2f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.Fan,
                            shotIntervalSeconds = 1.0f,
                            projectileSpeedMultiplier = 1.05f,
                            bulletsPerShot = 5,
                            fanSpreadDegrees = 36f,
                            spiralStepDegrees = 12f,
                            curvingTurnRateDegPerSec = 75f,
                            curvingSpreadDegrees = 24f,
                            delayedOrbitCount = 10,
                            delayedOrbitRadius = 1.4f,
                            delayedLaunchDelaySeconds = 1.2f,
                            delayedLaunchSpeedMultiplier = 1.05f,
                            summonOffset = new Vector2(1.4f, 0f),
                            summonFailureSeconds = 4f,
                            summonTurretHp = 5f,
                            summonFailureBurstCount = 16,
                            summonFailureBurstSpeedMultiplier = 1.05f
                        }
                    }
                }
            },
            new PhaseData
            {
                phaseId = "P3",
                spellCardStyle = true,
                battleBgmCue = Game.Systems.BgmCueId.B3BossLowHp,
                disableTimeTransition = true,
                hpThresholdNormalized = 0f,
                maxPhaseDurationSeconds = 45f,
                bossFireIntervalSeconds = 0.85f,
                enableSupportSpawns = true,
                supportSpawnIntervalSeconds = 1.6f,
                supportMaxSpawnCount = 10,
                supportSpawnXMin = -3.2f,
                supportSpawnXMax = 3.2f,
                supportSpawnY = 6.0f,
                loopAttackElements = true,
                attackElements = new[]
                {
                    new AttackElement
                    {
                        // P3 loops through five elements of 3 seconds each, giving a 15 second
                        // cycle. Its Spiral numbers (0.85 s interval, 3 bullets, 18 degree step)
                        // differ from the Spiral baseline (0.2 s, 9 bullets, 37 degrees). Because
                        // the config is authored, merging keeps these values and fills only the
                        // zero fields.
                        elementId = "P3_Spiral",
                        enabled = true,
                        durationSeconds = 3f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.Spiral,
                            shotIntervalSeconds = 0.85f,
                            projectileSpeedMultiplier = 1.10f,
                            bulletsPerShot = 3,
                            fanSpreadDegrees = 24f,
                            spiralStepDegrees = 18f,
                            curvingTurnRateDegPerSec = 90f,
                            curvingSpreadDegrees = 30f,
                            delayedOrbitCount = 12,
                            delayedOrbitRadius = 1.6f,
                            delayedLaunchDelaySeconds = 1.4f,
                            delayedLaunchSpeedMultiplier = 1.15f,
                            summonOffset = new Vector2(1.6f, 0f),
                            summonFailureSeconds = 3.2f,
                            summonTurretHp = 6f,
                            summonFailureBurstCount = 20,
                            summonFailureBurstSpeedMultiplier = 1.15f
                        },
                        overlaps = new[]
                        {
                            new OverlapPatternConfig
                            {
                                // An overlap pattern attached to the Spiral element. It uses
                                // CurvingHoming with the default-branch numbers (1.2 s interval)
                                // rather than the CurvingHoming baseline (0.85 s), and those set
                                // values survive merging.
                                enabled = true,
                                pattern = new PatternShotConfig
                                {
                                    pattern = BossAttackPattern.CurvingHoming,
                                    shotIntervalSeconds = 1.2f,
                                    projectileSpeedMultiplier = 1f,
                                    bulletsPerShot = 1,
                                    fanSpreadDegrees = 0f,
                                    spiralStepDegrees = 12f,
                                    curvingTurnRateDegPerSec = 60f,
                                    curvingSpreadDegrees = 0f,
                                    delayedOrbitCount = 8,
                                    delayedOrbitRadius = 1.2f,
                                    delayedLaunchDelaySeconds = 1.0f,
                                    delayedLaunchSpeedMultiplier = 1f,
                                    summonOffset = new Vector2(1.2f, 0f),
                                    summonFailureSeconds = 4f,
                                    summonTurretHp = 4f,
                                    summonFailureBurstCount = 12,
                                    summonFailureBurstSpeedMultiplier = 1f
                                }
                            }
                        }
                    },
                    new AttackElement
                    {
                        elementId = "P3_Reverse",
                        enabled = true,
                        durationSeconds = 3f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.SpiralReverse,
                            shotIntervalSeconds = 0.85f,
                            projectileSpeedMultiplier = 1.10f,
                            bulletsPerShot = 3,
                            fanSpreadDegrees = 24f,
                            spiralStepDegrees = 18f,
                            curvingTurnRateDegPerSec = 90f,
                            curvingSpreadDegrees = 30f,
                            delayedOrbitCount = 12,
                            delayedOrbitRadius = 1.6f,
                            delayedLaunchDelaySeconds = 1.4f,
                            delayedLaunchSpeedMultiplier = 1.15f,
                            summonOffset = new Vector2(1.6f, 0f),
                            summonFailureSeconds = 3.2f,
                            summonTurretHp = 6f,
                            summonFailureBurstCount = 20,
                            summonFailureBurstSpeedMultiplier = 1.15f
                        }
                    },
                    new AttackElement
                    {
                        elementId = "P3_Delayed",
                        enabled = true,
                        durationSeconds = 3f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.DelayedOrbitShot,
                            shotIntervalSeconds = 0.85f,
                            projectileSpeedMultiplier = 1.10f,
                            bulletsPerShot = 3,
                            fanSpreadDegrees = 24f,
                            spiralStepDegrees = 18f,
                            curvingTurnRateDegPerSec = 90f,
                            curvingSpreadDegrees = 30f,
                            delayedOrbitCount = 12,
                            delayedOrbitRadius = 1.6f,
                            delayedLaunchDelaySeconds = 1.4f,
                            delayedLaunchSpeedMultiplier = 1.15f,
                            summonOffset = new Vector2(1.6f, 0f),
                            summonFailureSeconds = 3.2f,
                            summonTurretHp = 6f,
                            summonFailureBurstCount = 20,
                            summonFailureBurstSpeedMultiplier = 1.15f
                        }
                    },
                    new AttackElement
                    {
                        elementId = "P3_Homing",
                        enabled = true,
                        durationSeconds = 3f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.CurvingHoming,
                            shotIntervalSeconds = 0.85f,
                            projectileSpeedMultiplier = 1.10f,
                            bulletsPerShot = 1,
                            fanSpreadDegrees = 24f,
                            spiralStepDegrees = 18f,
                            curvingTurnRateDegPerSec = 90f,
                            curvingSpreadDegrees = 30f,
                            delayedOrbitCount = 12,
                            delayedOrbitRadius = 1.6f,
                            delayedLaunchDelaySeconds = 1.4f,
                            delayedLaunchSpeedMultiplier = 1.15f,
                            summonOffset = new Vector2(1.6f, 0f),
                            summonFailureSeconds = 3.2f,
                            summonTurretHp = 6f,
                            summonFailureBurstCount = 20,
                            summonFailureBurstSpeedMultiplier = 1.15f
                        }
                    },
                    new AttackElement
                    {
                        elementId = "P3_Summon",
                        enabled = true,
                        durationSeconds = 3f,
                        mainPattern = new PatternShotConfig
                        {
                            pattern = BossAttackPattern.SummonTurretFailBurst,
                            shotIntervalSeconds = 0.85f,
                            projectileSpeedMultiplier = 1.10f,
                            bulletsPerShot = 1,
                            fanSpreadDegrees = 24f,
                            spiralStepDegrees = 18f,
                            curvingTurnRateDegPerSec = 90f,
                            curvingSpreadDegrees = 30f,
                            delayedOrbitCount = 12,
                            delayedOrbitRadius = 1.6f,
                            delayedLaunchDelaySeconds = 1.4f,
                            delayedLaunchSpeedMultiplier = 1.15f,
                            summonOffset = new Vector2(1.6f, 0f),
                            summonFailureSeconds = 3.2f,
                            summonTurretHp = 6f,
                            summonFailureBurstCount = 20,
                            summonFailureBurstSpeedMultiplier = 1.15f
                        }
                    }
                }
            }
        };

        /// <summary>
        /// Starts as an empty array, so CombatEventTriggerCount is 0 and GetCombatEventTrigger
        /// returns a default struct until triggers are authored.
        /// </summary>
        [Header("Combat Events")]
        [SerializeField] private CombatEventTrigger[] combatEventTriggers = Array.Empty<CombatEventTrigger>();

        /// <summary>
        /// Read-only views of the serialized base fields. They pass values through unchanged, with
        /// no fallback or clamping.
        /// </summary>
        public float SpawnX => spawnX;
        public float SpawnY => spawnY;
        public float MaxHp => maxHp;
        public float DefaultFireIntervalSeconds => defaultFireIntervalSeconds;
        public float BossHitRadius => bossHitRadius;
        /// <summary>
        /// Returns 0 when the array is null or empty. Callers looping from 0 to PhaseCount - 1
        /// never reach the clamped or default paths of GetPhase.
        /// </summary>
        public int PhaseCount => phases?.Length ?? 0;
        /// <summary>
        /// Uses the same null-safe count as PhaseCount, which keeps loops over
        /// GetCombatEventTrigger within range.
        /// </summary>
        public int CombatEventTriggerCount => combatEventTriggers?.Length ?? 0;

        /// <summary>
        /// Returns the trigger at a clamped index. Out-of-range indices are pulled to the nearest
        /// end instead of throwing.
        /// </summary>
        public CombatEventTrigger GetCombatEventTrigger(int index)
        {
            // With no triggers there is nothing to clamp to, so a default struct comes back. Its
            // enabled is false and its sequence is null.
            if (combatEventTriggers == null || combatEventTriggers.Length == 0)
            {
                return default;
            }

            // Example with 3 triggers: index 5 becomes 2 and index -1 becomes 0. The caller gets a
            // real trigger, but possibly a different one from the one it asked for.
            var clamped = Mathf.Clamp(index, 0, combatEventTriggers.Length - 1);
            return combatEventTriggers[clamped];
        }

        /// <summary>
        /// Returns a phase with defaults applied. PhaseData is a struct, so changes to the copy's
        /// own fields do not reach the asset. The arrays inside it are shared, though, so element
        /// and mob spawn defaults written by EnsurePhaseDefaults do land in the stored arrays.
        /// </summary>
        public PhaseData GetPhase(int index)
        {
            // An empty phase list yields a default PhaseData with no defaults applied. Its
            // attackElements is null, and its GetAttackElement would build an element from zeroed
            // hidden fields.
            if (phases == null || phases.Length == 0)
            {
                return default;
            }

            // Asking past the last phase returns the last phase. With three phases, index 7 gives
            // phase index 2.
            var clamped = Mathf.Clamp(index, 0, phases.Length - 1);
            var phase = phases[clamped];
            // Applied on every call, not cached. Repeated calls return equivalent results because
            // each default is only written where a value is still zero or missing.
            EnsurePhaseDefaults(ref phase);
            return phase;
        }

        /// <summary>
        /// Reads the cue straight from the stored phase without running EnsurePhaseDefaults, then
        /// maps it through ResolveBattleBgmCue.
        /// </summary>
        public Game.Systems.BgmCueId GetPhaseBattleBgmCue(int index)
        {
            // With no phases, returns the same cue that ResolveBattleBgmCue uses as its fallback.
            if (phases == null || phases.Length == 0)
            {
                return Game.Systems.BgmCueId.B1BossHighHpAndMobPhase;
            }

            // Uses the same clamping as GetPhase, so index 7 on a three-phase asset reads the
            // third phase's cue.
            var clamped = Mathf.Clamp(index, 0, phases.Length - 1);
            return ResolveBattleBgmCue(phases[clamped].battleBgmCue);
        }

        /// <summary>
        /// Narrows any cue to the set a boss battle may play. Values not listed here fall back to
        /// B1BossHighHpAndMobPhase.
        /// </summary>
        public static Game.Systems.BgmCueId ResolveBattleBgmCue(Game.Systems.BgmCueId cue)
        {
            switch (cue)
            {
                // A2MobPhase is folded into B1BossHighHpAndMobPhase. A phase authored with
                // A2MobPhase therefore plays the B1 cue.
                case Game.Systems.BgmCueId.A2MobPhase:
                case Game.Systems.BgmCueId.B1BossHighHpAndMobPhase:
                    return Game.Systems.BgmCueId.B1BossHighHpAndMobPhase;
                case Game.Systems.BgmCueId.B2BossMidHp:
                    return Game.Systems.BgmCueId.B2BossMidHp;
                case Game.Systems.BgmCueId.B3BossLowHp:
                    return Game.Systems.BgmCueId.B3BossLowHp;
                // B4 through B12 pass through unchanged, just like B2 and B3.
                case Game.Systems.BgmCueId.B4BattlePhase:
                case Game.Systems.BgmCueId.B5BattlePhase:
                case Game.Systems.BgmCueId.B6BattlePhase:
                case Game.Systems.BgmCueId.B7BattlePhase:
                case Game.Systems.BgmCueId.B8BattlePhase:
                case Game.Systems.BgmCueId.B9BattlePhase:
                case Game.Systems.BgmCueId.B10BattlePhase:
                case Game.Systems.BgmCueId.B11BattlePhase:
                case Game.Systems.BgmCueId.B12BattlePhase:
                    return cue;
                // Every enum value not named above ends up here, and so does any out-of-range
                // integer cast into the enum.
                default:
                    return Game.Systems.BgmCueId.B1BossHighHpAndMobPhase;
            }
        }

        /// <summary>
        /// Unity serializes enum fields as their integer values, so reordering or inserting members
        /// changes what existing assets mean. Aimed is 0, so a zeroed PatternShotConfig reads as
        /// Aimed and resolves through the default branch of CreateP1BaselinePattern.
        /// </summary>
        public enum BossAttackPattern
        {
            Aimed,
            Fan,
            Spiral,
            SpiralReverse,
            SummonTurretFailBurst,
            DelayedOrbitShot,
            CurvingHoming,
            /// <summary>
            /// None of these six patterns has its own visual field among the hidden phase fields.
            /// ResolveLegacyVisual gives each of them aimedVisual.
            /// </summary>
            Laser,
            FixedDirection,
            ParabolicRain,
            EffectStrike,
            SineWave,
            RandomFanSpray
        }

        /// <summary>
        /// Used by PhaseData.backgroundScrollEase and MobMoveConfig.bossPhaseTransitionEase.
        /// EaseOut is 0, so it is what a zeroed field holds.
        /// </summary>
        public enum BossPhaseTransitionEase
        {
            EaseOut,
            Linear,
            EaseIn,
            EaseInOut
        }

        /// <summary>
        /// Chosen per phase through mobPhasePipPose. A zeroed phase uses SittingStraight.
        /// </summary>
        public enum BossPipMobPose
        {
            SittingStraight,
            SittingSmirk
        }

        /// <summary>
        /// Selects which of CombatEventTrigger's fields are relevant. BossHpThreshold is 0 and is
        /// the default.
        /// </summary>
        public enum CombatEventConditionType
        {
            BossHpThreshold,
            PhaseStart,
            PhaseEnd
        }

        /// <summary>
        /// None is 0, so a zeroed MobMoveConfig, including the default bossMoveConfig of a phase,
        /// has mode None.
        /// </summary>
        public enum MobMoveMode
        {
            None,
            StraightDown,
            Fixed,
            RandomRange,
            Path,
            ChasePlayer,
            TelegraphDashLoop
        }

        /// <summary>
        /// Ease choice used by MobMoveConfig.randomMoveEase. Linear is 0 and is the default.
        /// </summary>
        public enum MobMoveEase
        {
            Linear,
            EaseIn,
            EaseOut,
            EaseInOut
        }

        /// <summary>
        /// Decides how a mob moves to its next attack element. Only Time is acted on in this class:
        /// EnsureMobSpawnDefaults copies the threshold into the element's duration for it.
        /// </summary>
        public enum MobAttackTransitionMode
        {
            Time,
            SelfHpRatio,
            MobPhaseKillProgress
        }

        /// <summary>
        /// TrackingToLock is an alias with the same value 0 as TrackThenLock, so both names read
        /// the same stored value. FixedArea is 1.
        /// </summary>
        public enum LaserTargetMode
        {
            TrackThenLock,
            TrackingToLock = TrackThenLock,
            FixedArea
        }

        /// <summary>
        /// EnemyPosition is 0, and it is what patterns get when shotOriginMode is never set. No
        /// code here fills origin fields.
        /// </summary>
        public enum ShotOriginMode
        {
            EnemyPosition,
            FixedWorldPosition,
            EnemyOffset,
            RandomRange
        }

        /// <summary>
        /// FixedWorldOffset aliases FixedOffset (0). RandomRange is 1 and PlayerPosition is 2,
        /// because numbering continues from the alias.
        /// </summary>
        public enum EffectStrikeTargetMode
        {
            FixedOffset,
            FixedWorldOffset = FixedOffset,
            RandomRange,
            PlayerPosition
        }

        /// <summary>
        /// PlayerDirection is what the RandomFanSpray baseline uses. A zeroed config gets
        /// FixedDirection.
        /// </summary>
        public enum RandomFanCenterMode
        {
            FixedDirection,
            PlayerDirection
        }

        /// <summary>
        /// One bullet pattern's full parameter set. The Min and Range attributes only limit
        /// inspector edits, so code-built or zeroed instances can hold zeros.
        /// IsPatternUninitialized and MergeWithBaseline read zeros and negatives as unset for a
        /// chosen subset of these fields.
        /// </summary>
        [Serializable]
        public struct PatternShotConfig
        {
            /// <summary>
            /// The sound cues and playback specs below are never filled or merged in this class.
            /// They keep whatever the source config holds, including default values.
            /// </summary>
            public BossAttackPattern pattern;
            public Game.Systems.SfxCueId fireSfxCue;
            public SfxPlaybackSpec fireSfxOverride;
            public Game.Systems.SfxCueId delayedOrbitLaunchSfxCue;
            public SfxPlaybackSpec delayedOrbitLaunchSfx;

            /// <summary>
            /// Merged from the baseline when zero or below. The baselines range from 0.12 s
            /// (ParabolicRain) to 1.2 s (Laser and the default branch).
            /// </summary>
            [Min(0.05f)] public float shotIntervalSeconds;
            /// <summary>
            /// Not merged. A zero here stays zero after defaults are applied.
            /// </summary>
            [Min(0f)] public float startDelaySeconds;

            /// <summary>
            /// The blank timings and every shot-origin field are passed through untouched by the
            /// default-filling code here.
            /// </summary>
            [Min(0f)] public float blankStartSeconds;
            [Min(0f)] public float blankEndSeconds;
            [Min(0f)] public float blankIntervalSeconds;
            public ShotOriginMode shotOriginMode;
            public Vector2 shotOriginFixedPosition;
            public Vector2 shotOriginOffset;
            public Vector2 shotOriginRandomMin;
            public Vector2 shotOriginRandomMax;

            /// <summary>
            /// Speed, lifetime and scale are each merged when zero or below. Every baseline sets
            /// lifetime 7 and scale 1, so an authored pattern missing those ends up with 7 s and
            /// 1x.
            /// </summary>
            [Min(0.1f)] public float projectileSpeedMultiplier;
            [Min(0.1f)] public float projectileLifetimeSeconds;
            [Min(0.05f)] public float projectileScaleMultiplier;
            /// <summary>
            /// Merged when zero or below. The baseline gives 5 for Fan, 9 for Spiral and
            /// SpiralReverse, 3 for DelayedOrbitShot and RandomFanSpray, and 1 for everything else.
            /// </summary>
            [Min(1)] public int bulletsPerShot;
            /// <summary>
            /// The angle fields from here through sinePhaseDegrees are not merged, since zero is a
            /// usable angle. They only take baseline values when the whole config is swapped out.
            /// </summary>
            [Range(0f, 180f)] public float fanSpreadDegrees;
            [Range(-180f, 180f)] public float spiralStepDegrees;
            [Range(-180f, 180f)] public float initialAngleDegrees;
            [Range(-180f, 180f)] public float fixedDirectionDegrees;
            [Range(-180f, 180f)] public float parabolaAngleStepDegrees;
            [Min(0.1f)] public float parabolaGravity;
            /// <summary>
            /// Only sineFrequency is merged. The SineWave and RandomFanSpray baselines give it 2;
            /// every other baseline leaves it 0, so for other patterns a zero stays zero.
            /// </summary>
            [Min(0f)] public float sineAmplitude;
            [Min(0.1f)] public float sineFrequency;
            [Range(-180f, 180f)] public float sinePhaseDegrees;
            /// <summary>
            /// Turn rate and curving spread are not merged. An authored zero turn rate is kept.
            /// </summary>
            [Min(0f)] public float curvingTurnRateDegPerSec;
            [Range(0f, 360f)] public float curvingSpreadDegrees;
            /// <summary>
            /// Not merged. Note that RandomFanSpray's baseline sets PlayerDirection, but that value
            /// is used only when an unset config is swapped whole.
            /// </summary>
            public RandomFanCenterMode randomFanCenterMode;
            /// <summary>
            /// Both bounds are merged when zero or below. Only the RandomFanSpray baseline supplies
            /// values (0.18 s and 0.55 s); every other baseline leaves them 0.
            /// </summary>
            [Min(0f)] public float randomIntervalMinSeconds;
            [Min(0f)] public float randomIntervalMaxSeconds;

            /// <summary>
            /// Count is merged, with baselines of 8, 10 (Fan) or 12 (DelayedOrbitShot,
            /// CurvingHoming, SummonTurretFailBurst). Radius, start angle and delay are not merged.
            /// </summary>
            [Min(1)] public int delayedOrbitCount;
            [Min(0f)] public float delayedOrbitRadius;
            [Range(-180f, 180f)] public float delayedOrbitStartAngleDegrees;
            [Min(0f)] public float delayedLaunchDelaySeconds;
            /// <summary>
            /// Merged when zero or below. Every baseline leaves it at 0, so in practice the merge
            /// only changes a negative value to 0.
            /// </summary>
            [Range(0f, 1f)] public float delayedLaunchAimStaggerRatio;
            /// <summary>
            /// Merged when zero or below, taking 1, 1.05 or 1.15 depending on the pattern's
            /// baseline.
            /// </summary>
            [Min(0.1f)] public float delayedLaunchSpeedMultiplier;

            /// <summary>
            /// Of the summon fields, only summonTurretHp is merged, taking 4, 5 or 6 from the
            /// baseline. A zero burst count or failure time is kept as authored.
            /// </summary>
            public Vector2 summonOffset;
            [Min(0f)] public float summonFailureSeconds;
            [Min(0.1f)] public float summonTurretHp;
            [Min(0)] public int summonFailureBurstCount;
            [Min(0.1f)] public float summonFailureBurstSpeedMultiplier;

            /// <summary>
            /// Telegraph time, reveal time, width and color are merged. Target mode, offsets, track
            /// ratio and hold time are not, so their baseline values (0.7 ratio, 0.3 s hold) appear
            /// only when the whole config is unset.
            /// </summary>
            public LaserTargetMode laserTargetMode;
            public Vector2 laserFirePointOffset;
            public Vector2 laserFixedTargetOffset;
            [Min(0.05f)] public float laserTelegraphSeconds;
            [Range(0f, 1f)] public float laserTrackRatio;
            [Min(0.05f)] public float laserRevealSeconds;
            [Min(0f)] public float laserHoldSeconds;
            [Min(0.02f)] public float laserWidth;
            /// <summary>
            /// The color is merged when its alpha is zero or below, not when its RGB channels are
            /// zero. A fully transparent color counts as unset.
            /// </summary>
            public Color laserTelegraphColor;
            public Game.Systems.SfxCueId laserTelegraphSfxCue;
            public SfxPlaybackSpec laserTelegraphSfx;
            public Game.Systems.SfxCueId laserFireSfxCue;
            public SfxPlaybackSpec laserFireSfx;

            /// <summary>
            /// Telegraph time, active time, radius and color are merged. The Fan, Spiral,
            /// SpiralReverse, DelayedOrbitShot, CurvingHoming, SummonTurretFailBurst, Laser and
            /// FixedDirection baselines leave these at zero, so for those patterns a merge cannot
            /// supply them.
            /// </summary>
            public EffectStrikeTargetMode effectStrikeTargetMode;
            public Vector2 effectStrikeFixedOffset;
            public Vector2 effectStrikeRandomMin;
            public Vector2 effectStrikeRandomMax;
            [Min(0.05f)] public float effectStrikeTelegraphSeconds;
            [Min(0.05f)] public float effectStrikeActiveSeconds;
            [Min(0.05f)] public float effectStrikeRadius;
            public Color effectStrikeTelegraphColor;
            public Game.Systems.SfxCueId effectStrikeTelegraphSfxCue;
            public SfxPlaybackSpec effectStrikeTelegraphSfx;
            public Game.Systems.SfxCueId effectStrikeActiveSfxCue;
            public SfxPlaybackSpec effectStrikeActiveSfx;
            public bool effectStrikeRandomFlipX;

            /// <summary>
            /// Visuals are never merged, and every baseline sets them to null. A config swapped
            /// whole for its baseline loses any visual it held.
            /// </summary>
            public BulletVisualProfile visual;
            public BulletVisualProfile summonFailureBurstVisual;
        }

        /// <summary>
        /// Another pattern attached to an AttackElement. Its pattern is defaulted the same way as
        /// the element's main pattern.
        /// </summary>
        [Serializable]
        public struct OverlapPatternConfig
        {
            public bool enabled;
            public bool previewEnabled;
            public PatternShotConfig pattern;
        }

        /// <summary>
        /// One timed step of a phase or mob attack flow. It has a main pattern, optional overlap
        /// patterns and an optional movement override.
        /// </summary>
        [Serializable]
        public struct AttackElement
        {
            public string elementId;
            public bool enabled;
            public bool previewEnabled;
            /// <summary>
            /// Mob elements in Time mode have this overwritten from transitionThreshold in
            /// EnsureMobSpawnDefaults. Boss phase elements keep the authored value.
            /// </summary>
            [Min(0.1f)] public float durationSeconds;
            public PatternShotConfig mainPattern;
            /// <summary>
            /// May be null; EnsurePhaseDefaults and EnsureMobSpawnDefaults skip overlap defaulting
            /// when it is.
            /// </summary>
            public OverlapPatternConfig[] overlaps;
            /// <summary>
            /// Only when this is set does EnsureBossMoveDefaults run on bossMoveConfig. Otherwise
            /// its transition seconds can remain 0.
            /// </summary>
            public bool overrideBossMove;
            public MobMoveConfig bossMoveConfig;
        }

        /// <summary>
        /// An event sequence gated by a condition. Which threshold or phase number applies depends
        /// on conditionType, and this class only stores and hands out these values.
        /// </summary>
        [Serializable]
        public struct CombatEventTrigger
        {
            public bool enabled;
            public string triggerId;
            public CombatEventConditionType conditionType;
            /// <summary>
            /// Limited to 0..1 in the inspector, the same scale as PhaseData.hpThresholdNormalized.
            /// </summary>
            [Range(0f, 1f)] public float bossHpThresholdNormalized;
            /// <summary>
            /// Kept at 1 or more by the inspector. Code-built or default triggers can still hold 0.
            /// </summary>
            [Min(1)] public int phaseNumber;
            public EventSequenceData sequence;
        }

        /// <summary>
        /// One boss phase. Visible fields drive the attack flow; the hidden flat fields near the
        /// end feed BuildLegacyPattern and BuildLegacyElement when attackElements is empty. Methods
        /// that change it must be called on a stored array slot or on a ref, or the changes are
        /// lost with the copy.
        /// </summary>
        [Serializable]
        public struct PhaseData
        {
            [Tooltip("Debug label")]
            public string phaseId;
            public bool spellCardStyle;
            /// <summary>
            /// Passed to localizedSpellCardName.Resolve as its fallback argument, and
            /// ResolveDisplayName then falls back to phaseId.
            /// </summary>
            [Tooltip("Display name shown when Spell Card Style starts. Falls back to Phase Id when empty.")]
            public string spellCardName;
            public LocalizedText localizedSpellCardName;

            /// <summary>
            /// Read raw by GetPhaseBattleBgmCue and narrowed by ResolveBattleBgmCue, so an
            /// unsupported cue plays B1BossHighHpAndMobPhase.
            /// </summary>
            [Header("BGM")]
            public Game.Systems.BgmCueId battleBgmCue;

            [Header("Spell Card Telop")]
            public bool overrideSpellCardTitlePresentation;
            /// <summary>
            /// The inspector keeps this at 12 or more. Code-built phases start at 0, and nothing in
            /// this class fills it.
            /// </summary>
            [Min(12)] public int spellCardTitleFontSize;
            public Vector2 spellCardTitleViewportPosition;

            [Header("Phase Start Voice")]
            public SfxPlaybackSpec phaseStartVoice;
            [Min(0f)] public float phaseStartVoiceDelaySeconds;

            [Tooltip("When true, this phase ignores phase-time transition and needs HP condition.")]
            public bool disableTimeTransition;
            /// <summary>
            /// Limited to 0..1 in the inspector. The default phases use 0.75, 0.45 and 0.
            /// </summary>
            [Range(0f, 1f)]
            public float hpThresholdNormalized;
            /// <summary>
            /// The inspector keeps this at 1 second or more. Nothing in this class fills it when it
            /// is zero.
            /// </summary>
            [Min(1f)]
            public float maxPhaseDurationSeconds;
            /// <summary>
            /// Hidden but still serialized. BuildLegacyPattern uses it as shotIntervalSeconds: 0
            /// becomes 1 s, and 0.02 is raised to 0.05 s.
            /// </summary>
            [HideInInspector]
            [Min(0.1f)] public float bossFireIntervalSeconds;

            /// <summary>
            /// Range and count fields for support spawns. The first default phase disables them and
            /// sets the count to 0; the later phases allow 6 and 10.
            /// </summary>
            public bool enableSupportSpawns;
            [Min(0.1f)] public float supportSpawnIntervalSeconds;
            [Min(0)] public int supportMaxSpawnCount;
            public float supportSpawnXMin;
            public float supportSpawnXMax;
            public float supportSpawnY;

            /// <summary>
            /// Both spawn arrays pass through EnsureMobSpawnDefaults whenever the phase is
            /// defaulted. Each setting in them ends up with at least one attack element and an id
            /// on every element.
            /// </summary>
            [Header("Mob Phase")]
            public bool enableMobPhase;
            public bool mobPhaseClearWhenNoMobAlive;
            /// <summary>
            /// The inspector keeps this at 0 or more. Nothing in this class reads it.
            /// </summary>
            [Min(0)] public int mobPhaseRequiredKillCount;
            public MobSpawnSetting[] mobInitialSpawns;
            public bool mobEnableTimedSpawns;
            [Min(0.05f)] public float mobSpawnIntervalSeconds;
            [Min(0)] public int mobMaxSpawnCount;
            public MobSpawnSetting[] mobTimedSpawnSettings;
            public BossPipMobPose mobPhasePipPose;

            /// <summary>
            /// Both fields are defaulted in EnsureAttackElements. An empty array is replaced with
            /// one built element, and the loop flag is then copied from the hidden
            /// enablePatternLoop.
            /// </summary>
            [Header("Attack Flow")]
            public bool loopAttackElements;
            public AttackElement[] attackElements;

            /// <summary>
            /// EnsurePhaseDefaults sets the transition time of this config to 0.35 s when it is
            /// zero or below, whether or not enableBossMove is on.
            /// </summary>
            [Header("Boss Movement")]
            public bool enableBossMove;
            public MobMoveConfig bossMoveConfig;

            /// <summary>
            /// phaseStartClearEffectSeconds becomes 0.45 s when zero or below. The two clear flags
            /// are left as authored.
            /// </summary>
            [Header("Phase Start Clear")]
            public bool clearEnemyProjectilesOnPhaseStart;
            public bool clearEnemyHazardsOnPhaseStart;
            [Min(0.05f)] public float phaseStartClearEffectSeconds;

            /// <summary>
            /// When the override is off, a zero position is replaced with the centre (0.5, 0.5).
            /// With the override on, (0, 0) is kept, so that corner can only be chosen with the
            /// override on. A transition time of zero or below becomes 0.35 s.
            /// </summary>
            [Header("Background Scroll")]
            public bool overrideBackgroundScroll;
            public Vector2 backgroundScrollNormalizedPosition;
            [Min(0f)] public float backgroundScrollTransitionSeconds;
            public BossPhaseTransitionEase backgroundScrollEase;

            /// <summary>
            /// Hidden flat pattern settings, read only by BuildLegacyPattern, BuildLegacyElement
            /// and ResolveLegacyVisual. They matter when attackElements is empty or when a caller
            /// calls BuildLegacyPattern directly.
            /// </summary>
            [HideInInspector] public BossAttackPattern attackPattern;
            [HideInInspector] [Min(0.1f)] public float projectileSpeedMultiplier;
            [HideInInspector] [Min(0.05f)] public float projectileScaleMultiplier;
            [HideInInspector] [Min(1)] public int bulletsPerShot;
            [HideInInspector] [Range(0f, 180f)] public float fanSpreadDegrees;
            [HideInInspector] [Range(-180f, 180f)] public float spiralStepDegrees;
            [HideInInspector] [Min(0f)] public float curvingTurnRateDegPerSec;
            [HideInInspector] [Min(1)] public int delayedOrbitCount;
            [HideInInspector] [Min(0f)] public float delayedOrbitRadius;
            [HideInInspector] [Min(0f)] public float delayedLaunchDelaySeconds;
            [HideInInspector] [Range(0f, 1f)] public float delayedLaunchAimStaggerRatio;
            [HideInInspector] [Min(0.1f)] public float delayedLaunchSpeedMultiplier;
            [HideInInspector] public Vector2 summonOffset;
            [HideInInspector] [Min(0f)] public float summonFailureSeconds;
            [HideInInspector] [Min(0.1f)] public float summonTurretHp;
            [HideInInspector] [Min(0)] public int summonFailureBurstCount;
            [HideInInspector] [Min(0.1f)] public float summonFailureBurstSpeedMultiplier;
            [HideInInspector] public LaserTargetMode laserTargetMode;
            [HideInInspector] public Vector2 laserFirePointOffset;
            [HideInInspector] public Vector2 laserFixedTargetOffset;
            [HideInInspector] [Min(0.05f)] public float laserTelegraphSeconds;
            [HideInInspector] [Range(0f, 1f)] public float laserTrackRatio;
            [HideInInspector] [Min(0.05f)] public float laserRevealSeconds;
            [HideInInspector] [Min(0f)] public float laserHoldSeconds;
            [HideInInspector] [Min(0.02f)] public float laserWidth;
            [HideInInspector] public Color laserTelegraphColor;
            [HideInInspector] public EffectStrikeTargetMode effectStrikeTargetMode;
            [HideInInspector] public Vector2 effectStrikeFixedOffset;
            [HideInInspector] public Vector2 effectStrikeRandomMin;
            [HideInInspector] public Vector2 effectStrikeRandomMax;
            [HideInInspector] [Min(0.05f)] public float effectStrikeTelegraphSeconds;
            [HideInInspector] [Min(0.05f)] public float effectStrikeActiveSeconds;
            [HideInInspector] [Min(0.05f)] public float effectStrikeRadius;
            [HideInInspector] public Color effectStrikeTelegraphColor;
            /// <summary>
            /// enablePatternLoop becomes loopAttackElements when EnsureAttackElements builds the
            /// element. patternSwitchSeconds becomes that element's duration, with 0 or below
            /// giving 2 s.
            /// </summary>
            [HideInInspector] public bool enablePatternLoop;
            [HideInInspector] [Min(0.1f)] public float patternSwitchSeconds;
            [HideInInspector] public BossAttackPattern[] patternLoop;
            /// <summary>
            /// When enablePatternOverlap is set, BuildLegacyElement adds one enabled overlap built
            /// from overlapPattern through the same BuildLegacyPattern path.
            /// </summary>
            [HideInInspector] public bool enablePatternOverlap;
            [HideInInspector] public BossAttackPattern overlapPattern;
            [HideInInspector] [Min(1)] public int overlapEveryShots;
            /// <summary>
            /// ResolveLegacyVisual picks one of these per pattern type. summonBurstVisual is also
            /// copied into every built pattern's summonFailureBurstVisual.
            /// </summary>
            [HideInInspector] public BulletVisualProfile aimedVisual;
            [HideInInspector] public BulletVisualProfile fanVisual;
            [HideInInspector] public BulletVisualProfile spiralVisual;
            [HideInInspector] public BulletVisualProfile spiralReverseVisual;
            [HideInInspector] public BulletVisualProfile delayedVisual;
            [HideInInspector] public BulletVisualProfile homingVisual;
            [HideInInspector] public BulletVisualProfile summonBurstVisual;
            /// <summary>
            /// Null-safe count used by GetAttackElement and EnsureAttackElements to decide whether
            /// to build an element.
            /// </summary>
            public int AttackElementCount => attackElements?.Length ?? 0;

            /// <summary>
            /// Delegates to LocalizedText.Resolve, passing the plain spellCardName as the argument.
            /// What comes back is decided inside that type.
            /// </summary>
            public string ResolveSpellCardName()
            {
                return localizedSpellCardName.Resolve(spellCardName);
            }

            /// <summary>
            /// Used as the phase's display label. Falls back to the debug phaseId when the resolved
            /// name is null, empty or whitespace.
            /// </summary>
            public string ResolveDisplayName()
            {
                var localizedName = ResolveSpellCardName();
                return string.IsNullOrWhiteSpace(localizedName) ? phaseId : localizedName;
            }

            /// <summary>
            /// Reads an element without changing the phase. With no authored elements, it builds a
            /// fresh element each call from the hidden fields and stores nothing.
            /// </summary>
            public AttackElement GetAttackElement(int index)
            {
                if (AttackElementCount <= 0)
                {
                    return BuildLegacyElement();
                }

                // Clamps like GetPhase: with 5 elements, index 7 gives element 4 and -1 gives
                // element 0.
                var clamped = Mathf.Clamp(index, 0, AttackElementCount - 1);
                return attackElements[clamped];
            }

            /// <summary>
            /// Makes attackElements non-empty by storing one built element. EnsurePhaseDefaults
            /// calls it before EnsureAttackElementIds and the pattern merge, so those always have
            /// something to work on.
            /// </summary>
            public void EnsureAttackElements()
            {
                if (AttackElementCount > 0)
                {
                    return;
                }

                // This assigns a new array to this struct instance only. The result persists only
                // when the caller writes the struct back, as OnValidate does.
                attackElements = new[] { BuildLegacyElement() };
                // The loop setting is taken from enablePatternLoop only when the element list is
                // built here. An authored list keeps its own loopAttackElements.
                loopAttackElements = enablePatternLoop;
            }

            /// <summary>
            /// Gives every element with a null, empty or whitespace id a positional id. Authored
            /// ids are never replaced.
            /// </summary>
            public void EnsureAttackElementIds()
            {
                if (attackElements == null || attackElements.Length == 0)
                {
                    return;
                }

                for (var i = 0; i < attackElements.Length; i++)
                {
                    var element = attackElements[i];
                    if (!string.IsNullOrWhiteSpace(element.elementId))
                    {
                        continue;
                    }

                    // The ids count from 1: elements with ids "", "Boss_X" and " " become "AE1",
                    // "Boss_X" and "AE3". AttackElement is a struct, so the edited copy must be
                    // written back to its slot.
                    element.elementId = $"AE{i + 1}";
                    attackElements[i] = element;
                }
            }

            /// <summary>
            /// Turns the hidden flat fields into a complete PatternShotConfig. Zero or negative
            /// values become fixed defaults, and then each value is raised to its floor. Fields
            /// with no flat counterpart, such as sound cues, blank timings and shot origins, stay
            /// default.
            /// </summary>
            public PatternShotConfig BuildLegacyPattern(BossAttackPattern patternType)
            {
                // Two steps per field: a value of 0 or less first becomes a default, then Max
                // applies the floor. For example, a laserWidth of 0 becomes 0.4, 0.01 becomes
                // 0.02, and 0.5 stays 0.5. Fields like bulletsPerShot skip the default step, so 0
                // becomes 1.
                return new PatternShotConfig
                {
                    pattern = patternType,
                    shotIntervalSeconds = Mathf.Max(0.05f, bossFireIntervalSeconds <= 0f ? 1f : bossFireIntervalSeconds),
                    startDelaySeconds = 0f,
                    projectileSpeedMultiplier = Mathf.Max(0.1f, projectileSpeedMultiplier <= 0f ? 1f : projectileSpeedMultiplier),
                    projectileLifetimeSeconds = 7f,
                    projectileScaleMultiplier = Mathf.Max(0.05f, projectileScaleMultiplier <= 0f ? 1f : projectileScaleMultiplier),
                    bulletsPerShot = Mathf.Max(1, bulletsPerShot),
                    fanSpreadDegrees = fanSpreadDegrees,
                    spiralStepDegrees = spiralStepDegrees,
                    initialAngleDegrees = 0f,
                    fixedDirectionDegrees = -90f,
                    parabolaAngleStepDegrees = -3f,
                    parabolaGravity = 7f,
                    sineAmplitude = 0.35f,
                    sineFrequency = 2f,
                    sinePhaseDegrees = 0f,
                    curvingTurnRateDegPerSec = Mathf.Max(0f, curvingTurnRateDegPerSec),
                    curvingSpreadDegrees = fanSpreadDegrees,
                    delayedOrbitCount = Mathf.Max(1, delayedOrbitCount),
                    delayedOrbitRadius = Mathf.Max(0f, delayedOrbitRadius),
                    delayedLaunchDelaySeconds = Mathf.Max(0f, delayedLaunchDelaySeconds),
                    delayedLaunchAimStaggerRatio = Mathf.Clamp01(delayedLaunchAimStaggerRatio),
                    delayedLaunchSpeedMultiplier = Mathf.Max(0.1f, delayedLaunchSpeedMultiplier <= 0f ? 1f : delayedLaunchSpeedMultiplier),
                    summonOffset = summonOffset,
                    summonFailureSeconds = Mathf.Max(0f, summonFailureSeconds),
                    summonTurretHp = Mathf.Max(0.1f, summonTurretHp <= 0f ? 4f : summonTurretHp),
                    summonFailureBurstCount = Mathf.Max(0, summonFailureBurstCount),
                    summonFailureBurstSpeedMultiplier = Mathf.Max(0.1f, summonFailureBurstSpeedMultiplier <= 0f ? 1f : summonFailureBurstSpeedMultiplier),
                    laserTargetMode = laserTargetMode,
                    laserFirePointOffset = laserFirePointOffset,
                    laserFixedTargetOffset = laserFixedTargetOffset,
                    laserTelegraphSeconds = Mathf.Max(0.05f, laserTelegraphSeconds <= 0f ? 0.8f : laserTelegraphSeconds),
                    laserTrackRatio = Mathf.Clamp01(laserTrackRatio),
                    laserRevealSeconds = Mathf.Max(0.05f, laserRevealSeconds <= 0f ? 0.25f : laserRevealSeconds),
                    laserHoldSeconds = Mathf.Max(0f, laserHoldSeconds),
                    laserWidth = Mathf.Max(0.02f, laserWidth <= 0f ? 0.4f : laserWidth),
                    laserTelegraphColor = laserTelegraphColor.a <= 0f ? new Color(1f, 0.2f, 0.2f, 0.5f) : laserTelegraphColor,
                    effectStrikeTargetMode = effectStrikeTargetMode,
                    effectStrikeFixedOffset = effectStrikeFixedOffset,
                    effectStrikeRandomMin = effectStrikeRandomMin,
                    effectStrikeRandomMax = effectStrikeRandomMax,
                    effectStrikeTelegraphSeconds = Mathf.Max(0.05f, effectStrikeTelegraphSeconds <= 0f ? 0.8f : effectStrikeTelegraphSeconds),
                    effectStrikeActiveSeconds = Mathf.Max(0.05f, effectStrikeActiveSeconds <= 0f ? 0.35f : effectStrikeActiveSeconds),
                    effectStrikeRadius = Mathf.Max(0.05f, effectStrikeRadius <= 0f ? 0.9f : effectStrikeRadius),
                    effectStrikeTelegraphColor = effectStrikeTelegraphColor.a <= 0f ? new Color(1f, 0.85f, 0.35f, 0.55f) : effectStrikeTelegraphColor,
                    visual = ResolveLegacyVisual(patternType),
                    summonFailureBurstVisual = summonBurstVisual
                };
            }

            /// <summary>
            /// Wraps BuildLegacyPattern's output in a single enabled element, with preview off and
            /// an optional overlap. GetAttackElement returns it unstored, and EnsureAttackElements
            /// stores it.
            /// </summary>
            private AttackElement BuildLegacyElement()
            {
                // The id is phaseId + "_Main", or "Element1" when phaseId is null or empty. A
                // phaseId of "P4" gives "P4_Main". Duration comes from patternSwitchSeconds: 0
                // gives 2 s, and 0.03 is raised to 0.1 s.
                var element = new AttackElement
                {
                    elementId = string.IsNullOrEmpty(phaseId) ? "Element1" : $"{phaseId}_Main",
                    enabled = true,
                    previewEnabled = false,
                    durationSeconds = Mathf.Max(0.1f, patternSwitchSeconds <= 0f ? 2f : patternSwitchSeconds),
                    mainPattern = BuildLegacyPattern(attackPattern),
                    overlaps = null
                };

                // Overlaps stay null unless the overlap flag is set, and that null is what the
                // overlap loops in EnsurePhaseDefaults check for.
                if (enablePatternOverlap)
                {
                    element.overlaps = new[]
                    {
                        new OverlapPatternConfig
                        {
                            enabled = true,
                            previewEnabled = false,
                            pattern = BuildLegacyPattern(overlapPattern)
                        }
                    };
                }

                return element;
            }

            /// <summary>
            /// Maps a pattern type to one of the hidden visual fields. Patterns without their own
            /// field, and Aimed, get aimedVisual.
            /// </summary>
            private BulletVisualProfile ResolveLegacyVisual(BossAttackPattern patternType)
            {
                switch (patternType)
                {
                    case BossAttackPattern.Fan:
                        return fanVisual;
                    case BossAttackPattern.Spiral:
                        return spiralVisual;
                    case BossAttackPattern.SpiralReverse:
                        return spiralReverseVisual;
                    case BossAttackPattern.DelayedOrbitShot:
                        return delayedVisual;
                    case BossAttackPattern.CurvingHoming:
                        return homingVisual;
                    case BossAttackPattern.SummonTurretFailBurst:
                        return summonBurstVisual;
                    // These six cases return the same field as the default case. Listing them
                    // makes that explicit rather than leaving it to the default.
                    case BossAttackPattern.Laser:
                    case BossAttackPattern.FixedDirection:
                    case BossAttackPattern.ParabolicRain:
                    case BossAttackPattern.EffectStrike:
                    case BossAttackPattern.SineWave:
                    case BossAttackPattern.RandomFanSpray:
                        return aimedVisual;
                    case BossAttackPattern.Aimed:
                    default:
                        return aimedVisual;
                }
            }
        }

        /// <summary>
        /// Movement settings shared by mob spawns, phase-level boss movement and per-element boss
        /// overrides. In this class only bossPhaseTransitionSeconds gets a default (0.35 s),
        /// through EnsureBossMoveDefaults.
        /// </summary>
        [Serializable]
        public struct MobMoveConfig
        {
            public MobMoveMode mode;
            [Min(0.05f)] public float moveSpeed;

            /// <summary>
            /// Headers group the fields by the move mode each group serves. None of them is
            /// validated or filled in this class.
            /// </summary>
            [Header("Fixed")]
            public bool useFixedPosition;
            public Vector2 fixedPosition;

            [Header("Random Range")]
            public bool randomUseSpawnAsCenter;
            public Vector2 randomCenter;
            public Vector2 randomHalfExtents;
            [Min(0.05f)] public float randomRetargetSeconds;
            public MobMoveEase randomMoveEase;

            [Header("Path")]
            public bool pathUseSpawnAsOrigin;
            public bool pathLoop;
            [Min(0.01f)] public float pathReachDistance;
            public bool pathUseSplineCurve;
            /// <summary>
            /// Limited to 1..24 in the inspector. A code-built or zeroed config holds 0.
            /// </summary>
            [Range(1, 24)] public int pathSplineSubdivisionsPerSegment;
            public Vector2[] pathPoints;

            /// <summary>
            /// The Min attributes on the dash fields only limit inspector edits. A default config
            /// holds zeros, and nothing here replaces them.
            /// </summary>
            [Header("Telegraph Dash Loop")]
            [Min(0.05f)] public float telegraphSeconds;
            [Min(0.05f)] public float telegraphDashSeconds;
            [Min(0.05f)] public float telegraphDashDistance;
            [Min(0f)] public float telegraphDashCooldownSeconds;
            [Min(0.01f)] public float telegraphLineWidth;
            public Color telegraphLineColor;

            /// <summary>
            /// EnsureBossMoveDefaults raises a zero or negative value here to 0.35 s, for the
            /// phase-level config and for element overrides. Mob spawn moveConfig is not passed
            /// through it.
            /// </summary>
            [Header("Boss Phase Transition")]
            [Min(0f)] public float bossPhaseTransitionSeconds;
            public BossPhaseTransitionEase bossPhaseTransitionEase;
        }

        /// <summary>
        /// One mob spawn entry within a phase's mob lists. Its attack flow is a list of
        /// MobAttackElement, each wrapping an AttackElement with a rule for moving on.
        /// </summary>
        [Serializable]
        public struct MobSpawnSetting
        {
            public string spawnId;
            public bool enabled;
            public bool useFixedPosition;
            public Vector2 fixedPosition;
            public float randomXMin;
            public float randomXMax;
            public float spawnY;
            [Min(0.1f)] public float scaleMultiplier;
            [Min(0f), Tooltip("<=0: StageTimelineData.EnemyHitRadiusを使用")] public float hitRadiusOverride;
            public Sprite sprite;
            public bool overrideSpriteTint;
            public Color spriteTint;
            /// <summary>
            /// The inspector keeps hp at 0.1 or more. Nothing in this class fills it when a spawn
            /// is built in code.
            /// </summary>
            [Min(0.1f)] public float hp;
            /// <summary>
            /// EnsureAttackElements forces this to false when it builds the single default element.
            /// An authored list keeps its own value.
            /// </summary>
            public bool loopAttackElements;
            public MobAttackElement[] attackElements;
            public MobMoveConfig moveConfig;

            /// <summary>
            /// Null-safe count used to decide whether a default element is needed.
            /// </summary>
            public int AttackElementCount => attackElements?.Length ?? 0;

            /// <summary>
            /// Like PhaseData.GetAttackElement, this clamps the index and builds an unstored
            /// default element when the list is empty. That element's mainPattern is all zeros
            /// until something runs it through the baseline.
            /// </summary>
            public MobAttackElement GetAttackElement(int index)
            {
                if (AttackElementCount <= 0)
                {
                    return BuildDefaultAttackElement();
                }

                var clamped = Mathf.Clamp(index, 0, AttackElementCount - 1);
                return attackElements[clamped];
            }

            /// <summary>
            /// Stores one default element when the list is empty, so the defaulting loop in
            /// EnsureMobSpawnDefaults has something to process.
            /// </summary>
            public void EnsureAttackElements()
            {
                if (AttackElementCount > 0)
                {
                    return;
                }

                attackElements = new[]
                {
                    BuildDefaultAttackElement()
                };
                // A spawn with only the built default element does not loop.
                loopAttackElements = false;
            }

            /// <summary>
            /// Gives blank element ids a 1-based id built from spawnId. A spawn "Wisp" with a blank
            /// second element gets "Wisp_AE2"; with a blank spawnId it gets "MobAE2".
            /// </summary>
            public void EnsureAttackElementIds()
            {
                if (attackElements == null || attackElements.Length == 0)
                {
                    return;
                }

                for (var i = 0; i < attackElements.Length; i++)
                {
                    var element = attackElements[i];
                    if (!string.IsNullOrWhiteSpace(element.attackElement.elementId))
                    {
                        continue;
                    }

                    // The id sits inside the nested attackElement struct. Both the wrapper copy
                    // and the array slot have to be written back for it to stick.
                    element.attackElement.elementId = string.IsNullOrWhiteSpace(spawnId) ? $"MobAE{i + 1}" : $"{spawnId}_AE{i + 1}";
                    attackElements[i] = element;
                }
            }

            /// <summary>
            /// Pairs an attack element with a transition rule. transitionThreshold is read as
            /// seconds only for Time mode here, where it replaces durationSeconds.
            /// </summary>
            [Serializable]
            public struct MobAttackElement
            {
                public AttackElement attackElement;
                public MobAttackTransitionMode transitionMode;
                [Min(0f)] public float transitionThreshold;
            }

            /// <summary>
            /// A Time-mode element with a 2 s threshold and 2 s duration. Its id is spawnId +
            /// "_Main", or "MobMain" when spawnId is blank. The all-zero mainPattern counts as
            /// unset, so the defaulting pass turns it into the Aimed baseline (1.2 s interval, one
            /// bullet).
            /// </summary>
            private MobAttackElement BuildDefaultAttackElement()
            {
                return new MobAttackElement
                {
                    transitionMode = MobAttackTransitionMode.Time,
                    transitionThreshold = 2f,
                    attackElement = new AttackElement
                    {
                        elementId = string.IsNullOrWhiteSpace(spawnId) ? "MobMain" : $"{spawnId}_Main",
                        enabled = true,
                        previewEnabled = false,
                        durationSeconds = 2f,
                        mainPattern = default,
                        overlaps = null
                    }
                };
            }
        }

        /// <summary>
        /// Fills gaps in one phase. The phase-level scalars are set first, then attack elements are
        /// created and given ids, then mob spawn arrays are defaulted, and then each element's
        /// patterns are completed. Ids must exist before patterns are completed, because the loop
        /// copies each element and writes it back into the array.
        /// </summary>
        private void EnsurePhaseDefaults(ref PhaseData phase)
        {
            // Runs regardless of enableBossMove, so the phase-level config always leaves here with
            // a positive transition time.
            EnsureBossMoveDefaults(ref phase.bossMoveConfig);
            // Only a zero position is replaced. A deliberate (0, 0) needs overrideBackgroundScroll
            // on to survive.
            if (!phase.overrideBackgroundScroll && phase.backgroundScrollNormalizedPosition == Vector2.zero)
            {
                phase.backgroundScrollNormalizedPosition = new Vector2(0.5f, 0.5f);
            }

            // A transition time of zero or below would give an instant scroll change; it is set to
            // 0.35 s instead.
            if (phase.backgroundScrollTransitionSeconds <= 0f)
            {
                phase.backgroundScrollTransitionSeconds = 0.35f;
            }

            // A clear-effect length of zero or below becomes 0.45 s.
            if (phase.phaseStartClearEffectSeconds <= 0f)
            {
                phase.phaseStartClearEffectSeconds = 0.45f;
            }

            // EnsureAttackElements may replace the array with a new one on this struct. Only a
            // caller that writes the struct back, as OnValidate does, keeps that new array.
            phase.EnsureAttackElements();
            phase.EnsureAttackElementIds();
            // The mob arrays are edited in place, so their settings change in the array this phase
            // points to.
            EnsureMobSpawnDefaults(phase.mobInitialSpawns);
            EnsureMobSpawnDefaults(phase.mobTimedSpawnSettings);
            if (phase.attackElements == null || phase.attackElements.Length == 0)
            {
                return;
            }

            for (var i = 0; i < phase.attackElements.Length; i++)
            {
                var attackElement = phase.attackElements[i];
                // Element-level movement defaults apply only when the element overrides boss
                // movement. Otherwise its bossMoveConfig is left alone.
                if (attackElement.overrideBossMove)
                {
                    EnsureBossMoveDefaults(ref attackElement.bossMoveConfig);
                }

                // The baseline is picked by the element's own pattern type, so a Fan element is
                // completed from the Fan preset. With an all-zero config, whose pattern reads as
                // Aimed, the default branch is used.
                var preferred = GetPreferredBaselinePattern(attackElement.mainPattern.pattern);
                // An all-unset pattern is replaced whole; otherwise only zero fields are filled.
                // P3_Spiral, for example, keeps 3 bullets and a 0.85 s interval but gains a 7 s
                // lifetime, 1x scale and the laser numbers.
                attackElement.mainPattern = IsPatternUninitialized(attackElement.mainPattern)
                    ? preferred
                    : MergeWithBaseline(attackElement.mainPattern, preferred);

                // Overlaps go through the same unset-or-merge choice, each with the baseline for
                // its own pattern type.
                if (attackElement.overlaps != null)
                {
                    for (var j = 0; j < attackElement.overlaps.Length; j++)
                    {
                        var overlap = attackElement.overlaps[j];
                        var preferredOverlap = GetPreferredBaselinePattern(overlap.pattern.pattern);
                        overlap.pattern = IsPatternUninitialized(overlap.pattern)
                            ? preferredOverlap
                            : MergeWithBaseline(overlap.pattern, preferredOverlap);
                        attackElement.overlaps[j] = overlap;
                    }
                }

                // Writes the changed element back into the array. Since the array is shared with
                // the stored phase, this also takes effect when called from GetPhase.
                phase.attackElements[i] = attackElement;
            }
        }

        /// <summary>
        /// Raises a zero or negative bossPhaseTransitionSeconds to 0.35 s and leaves every other
        /// field unchanged.
        /// </summary>
        private static void EnsureBossMoveDefaults(ref MobMoveConfig config)
        {
            if (config.bossPhaseTransitionSeconds <= 0f)
            {
                config.bossPhaseTransitionSeconds = 0.35f;
            }
        }

        /// <summary>
        /// Defaults every mob spawn in place. Each setting gets an element list and ids, its
        /// patterns are completed against baselines, and Time-mode durations are synced to their
        /// thresholds. A null or empty array is left untouched.
        /// </summary>
        private void EnsureMobSpawnDefaults(MobSpawnSetting[] settings)
        {
            if (settings == null || settings.Length == 0)
            {
                return;
            }

            for (var i = 0; i < settings.Length; i++)
            {
                // MobSpawnSetting is a struct, so edits go to this copy and reach the array only
                // through the write-back at the end of the loop.
                var setting = settings[i];
                // This runs before the element loop, so a spawn with no elements gets its default
                // element completed in the same pass.
                setting.EnsureAttackElements();
                setting.EnsureAttackElementIds();
                if (setting.attackElements != null)
                {
                    for (var j = 0; j < setting.attackElements.Length; j++)
                    {
                        var element = setting.attackElements[j];
                        if (element.attackElement.overrideBossMove)
                        {
                            EnsureBossMoveDefaults(ref element.attackElement.bossMoveConfig);
                        }

                        // Same unset-or-merge rule as for phase elements. The default element's
                        // zero pattern becomes the Aimed default-branch baseline.
                        var preferred = GetPreferredBaselinePattern(element.attackElement.mainPattern.pattern);
                        element.attackElement.mainPattern = IsPatternUninitialized(element.attackElement.mainPattern)
                            ? preferred
                            : MergeWithBaseline(element.attackElement.mainPattern, preferred);

                        if (element.attackElement.overlaps != null)
                        {
                            for (var k = 0; k < element.attackElement.overlaps.Length; k++)
                            {
                                var overlap = element.attackElement.overlaps[k];
                                var preferredOverlap = GetPreferredBaselinePattern(overlap.pattern.pattern);
                                overlap.pattern = IsPatternUninitialized(overlap.pattern)
                                    ? preferredOverlap
                                    : MergeWithBaseline(overlap.pattern, preferredOverlap);
                                element.attackElement.overlaps[k] = overlap;
                            }
                        }

                        // In Time mode the threshold becomes the element's duration. With
                        // threshold 2.5 and duration 1, the duration becomes 2.5. With threshold 0
                        // the duration is kept, but still raised to at least 0.1 s. Other modes
                        // leave the duration alone.
                        if (element.transitionMode == MobAttackTransitionMode.Time)
                        {
                            element.attackElement.durationSeconds = Mathf.Max(
                                0.1f,
                                element.transitionThreshold > 0f
                                    ? element.transitionThreshold
                                    : element.attackElement.durationSeconds);
                        }

                        // Writes the element back into the setting's array, which may be the array
                        // EnsureAttackElements just created on the copy.
                        setting.attackElements[j] = element;
                    }
                }

                // Stores the updated setting. Without this, a newly created element array would be
                // lost.
                settings[i] = setting;
            }
        }

        /// <summary>
        /// Forwards to the static preset and reads no field of this asset, so every BossData
        /// resolves the same baselines.
        /// </summary>
        public PatternShotConfig GetPreferredBaselinePattern(BossAttackPattern patternType)
        {
            return CreateP1BaselinePattern(patternType);
        }

        /// <summary>
        /// Returns a full preset for a pattern type and is the fallback source for all pattern
        /// defaults. Aimed has no case of its own and gets the default branch. Fields a case does
        /// not list stay zero, and MergeWithBaseline then cannot supply them either.
        /// </summary>
        public static PatternShotConfig CreateP1BaselinePattern(BossAttackPattern patternType)
        {
            switch (patternType)
            {
                // These numbers match the P2_Fan inline default. It is the only preset with a
                // 10-orbit count and a turret HP of 5.
                case BossAttackPattern.Fan:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.Fan,
                        shotIntervalSeconds = 1.0f,
                        projectileSpeedMultiplier = 1.05f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 5,
                        fanSpreadDegrees = 36f,
                        spiralStepDegrees = 12f,
                        curvingTurnRateDegPerSec = 75f,
                        curvingSpreadDegrees = 24f,
                        delayedOrbitCount = 10,
                        delayedOrbitRadius = 1.4f,
                        delayedLaunchDelaySeconds = 1.2f,
                        delayedLaunchSpeedMultiplier = 1.05f,
                        summonOffset = new Vector2(1.4f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 5f,
                        summonFailureBurstCount = 16,
                        summonFailureBurstSpeedMultiplier = 1.05f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Spiral and SpiralReverse share one preset and keep the requested type in
                // pattern: 0.2 s interval, 9 bullets and a 37 degree step.
                case BossAttackPattern.Spiral:
                case BossAttackPattern.SpiralReverse:
                    return new PatternShotConfig
                    {
                        pattern = patternType,
                        shotIntervalSeconds = 0.2f,
                        projectileSpeedMultiplier = 1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 9,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 37f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Same values as the P3_Delayed inline element. Like the next two presets, it
                // leaves effect strike and sine fields at zero.
                case BossAttackPattern.DelayedOrbitShot:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.DelayedOrbitShot,
                        shotIntervalSeconds = 0.85f,
                        projectileSpeedMultiplier = 1.1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 3,
                        fanSpreadDegrees = 24f,
                        spiralStepDegrees = 18f,
                        curvingTurnRateDegPerSec = 90f,
                        curvingSpreadDegrees = 30f,
                        delayedOrbitCount = 12,
                        delayedOrbitRadius = 1.6f,
                        delayedLaunchDelaySeconds = 1.4f,
                        delayedLaunchSpeedMultiplier = 1.15f,
                        summonOffset = new Vector2(1.6f, 0f),
                        summonFailureSeconds = 3.2f,
                        summonTurretHp = 6f,
                        summonFailureBurstCount = 20,
                        summonFailureBurstSpeedMultiplier = 1.15f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Same values as the P3_Homing inline element: 0.85 s interval, 90 deg/s turn rate
                // and 30 degree spread.
                case BossAttackPattern.CurvingHoming:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.CurvingHoming,
                        shotIntervalSeconds = 0.85f,
                        projectileSpeedMultiplier = 1.1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 24f,
                        spiralStepDegrees = 18f,
                        curvingTurnRateDegPerSec = 90f,
                        curvingSpreadDegrees = 30f,
                        delayedOrbitCount = 12,
                        delayedOrbitRadius = 1.6f,
                        delayedLaunchDelaySeconds = 1.4f,
                        delayedLaunchSpeedMultiplier = 1.15f,
                        summonOffset = new Vector2(1.6f, 0f),
                        summonFailureSeconds = 3.2f,
                        summonTurretHp = 6f,
                        summonFailureBurstCount = 20,
                        summonFailureBurstSpeedMultiplier = 1.15f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Same values as the P3_Summon inline element: turret HP 6, a 3.2 s failure time
                // and a burst of 20.
                case BossAttackPattern.SummonTurretFailBurst:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.SummonTurretFailBurst,
                        shotIntervalSeconds = 0.85f,
                        projectileSpeedMultiplier = 1.1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 24f,
                        spiralStepDegrees = 18f,
                        curvingTurnRateDegPerSec = 90f,
                        curvingSpreadDegrees = 30f,
                        delayedOrbitCount = 12,
                        delayedOrbitRadius = 1.6f,
                        delayedLaunchDelaySeconds = 1.4f,
                        delayedLaunchSpeedMultiplier = 1.15f,
                        summonOffset = new Vector2(1.6f, 0f),
                        summonFailureSeconds = 3.2f,
                        summonTurretHp = 6f,
                        summonFailureBurstCount = 20,
                        summonFailureBurstSpeedMultiplier = 1.15f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Shares the default branch's shot numbers but also sets the start delay, initial
                // angle, fixed direction and parabola fields. It leaves the effect strike fields
                // at zero.
                case BossAttackPattern.Laser:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.Laser,
                        shotIntervalSeconds = 1.2f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 12f,
                        initialAngleDegrees = 0f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = -3f,
                        parabolaGravity = 7f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // A fast 0.24 s single stream along fixedDirectionDegrees -90 with no spiral step.
                // Effect strike fields stay zero.
                case BossAttackPattern.FixedDirection:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.FixedDirection,
                        shotIntervalSeconds = 0.24f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1.1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 0f,
                        initialAngleDegrees = 0f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = 0f,
                        parabolaGravity = 7f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // A 0.12 s stream starting at 105 degrees and stepping -3.5 degrees per shot, with
                // gravity 9 and speed 1.25. It is the first preset here to fill the effect strike
                // fields.
                case BossAttackPattern.ParabolicRain:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.ParabolicRain,
                        shotIntervalSeconds = 0.12f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1.25f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 0f,
                        initialAngleDegrees = 105f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = -3.5f,
                        parabolaGravity = 9f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        effectStrikeTargetMode = EffectStrikeTargetMode.FixedOffset,
                        effectStrikeFixedOffset = new Vector2(0f, -4f),
                        effectStrikeRandomMin = new Vector2(-3f, -2f),
                        effectStrikeRandomMax = new Vector2(3f, 2f),
                        effectStrikeTelegraphSeconds = 0.8f,
                        effectStrikeActiveSeconds = 0.35f,
                        effectStrikeRadius = 0.9f,
                        effectStrikeTelegraphColor = new Color(1f, 0.85f, 0.35f, 0.55f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Amplitude 0.45 and frequency 2 at a 0.18 s interval. This and RandomFanSpray are
                // the only presets that give sineFrequency a value the merge can copy.
                case BossAttackPattern.SineWave:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.SineWave,
                        shotIntervalSeconds = 0.18f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1.05f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 0f,
                        initialAngleDegrees = 0f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = 0f,
                        parabolaGravity = 7f,
                        sineAmplitude = 0.45f,
                        sineFrequency = 2f,
                        sinePhaseDegrees = 0f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchAimStaggerRatio = 0f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        effectStrikeTargetMode = EffectStrikeTargetMode.FixedOffset,
                        effectStrikeFixedOffset = new Vector2(0f, -4f),
                        effectStrikeRandomMin = new Vector2(-3f, -2f),
                        effectStrikeRandomMax = new Vector2(3f, 2f),
                        effectStrikeTelegraphSeconds = 0.8f,
                        effectStrikeActiveSeconds = 0.35f,
                        effectStrikeRadius = 0.9f,
                        effectStrikeTelegraphColor = new Color(1f, 0.85f, 0.35f, 0.55f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // The only preset with random interval bounds (0.18 s to 0.55 s). It also centres
                // the spray on the player and spreads 3 bullets over 70 degrees.
                case BossAttackPattern.RandomFanSpray:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.RandomFanSpray,
                        shotIntervalSeconds = 0.35f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 3,
                        fanSpreadDegrees = 70f,
                        spiralStepDegrees = 12f,
                        initialAngleDegrees = 0f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = -3f,
                        parabolaGravity = 7f,
                        sineAmplitude = 0.35f,
                        sineFrequency = 2f,
                        sinePhaseDegrees = 0f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        randomFanCenterMode = RandomFanCenterMode.PlayerDirection,
                        randomIntervalMinSeconds = 0.18f,
                        randomIntervalMaxSeconds = 0.55f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedOrbitStartAngleDegrees = 0f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchAimStaggerRatio = 0f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        effectStrikeTargetMode = EffectStrikeTargetMode.FixedOffset,
                        effectStrikeFixedOffset = new Vector2(0f, -4f),
                        effectStrikeRandomMin = new Vector2(-3f, -2f),
                        effectStrikeRandomMax = new Vector2(3f, 2f),
                        effectStrikeTelegraphSeconds = 0.8f,
                        effectStrikeActiveSeconds = 0.35f,
                        effectStrikeRadius = 0.9f,
                        effectStrikeTelegraphColor = new Color(1f, 0.85f, 0.35f, 0.55f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Effect strike timing of 0.8 s telegraph, 0.35 s active and radius 0.9, at a 1 s
                // interval with one shot.
                case BossAttackPattern.EffectStrike:
                    return new PatternShotConfig
                    {
                        pattern = BossAttackPattern.EffectStrike,
                        shotIntervalSeconds = 1.0f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 12f,
                        initialAngleDegrees = 0f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = -3f,
                        parabolaGravity = 7f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        effectStrikeTargetMode = EffectStrikeTargetMode.FixedOffset,
                        effectStrikeFixedOffset = new Vector2(0f, -4f),
                        effectStrikeRandomMin = new Vector2(-3f, -2f),
                        effectStrikeRandomMax = new Vector2(3f, 2f),
                        effectStrikeTelegraphSeconds = 0.8f,
                        effectStrikeActiveSeconds = 0.35f,
                        effectStrikeRadius = 0.9f,
                        effectStrikeTelegraphColor = new Color(1f, 0.85f, 0.35f, 0.55f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
                // Used for Aimed, the only pattern without a case, and for any out-of-range value.
                // Its shot numbers match the P1_Aimed inline element, and it fills the effect
                // strike fields but not the sine fields.
                default:
                    return new PatternShotConfig
                    {
                        pattern = patternType,
                        shotIntervalSeconds = 1.2f,
                        startDelaySeconds = 0f,
                        projectileSpeedMultiplier = 1f,
                        projectileLifetimeSeconds = 7f,
                        projectileScaleMultiplier = 1f,
                        bulletsPerShot = 1,
                        fanSpreadDegrees = 0f,
                        spiralStepDegrees = 12f,
                        initialAngleDegrees = 0f,
                        fixedDirectionDegrees = -90f,
                        parabolaAngleStepDegrees = -3f,
                        parabolaGravity = 7f,
                        curvingTurnRateDegPerSec = 60f,
                        curvingSpreadDegrees = 0f,
                        delayedOrbitCount = 8,
                        delayedOrbitRadius = 1.2f,
                        delayedLaunchDelaySeconds = 1f,
                        delayedLaunchSpeedMultiplier = 1f,
                        summonOffset = new Vector2(1.2f, 0f),
                        summonFailureSeconds = 4f,
                        summonTurretHp = 4f,
                        summonFailureBurstCount = 12,
                        summonFailureBurstSpeedMultiplier = 1f,
                        laserTargetMode = LaserTargetMode.TrackThenLock,
                        laserFirePointOffset = Vector2.zero,
                        laserFixedTargetOffset = new Vector2(0f, -4f),
                        laserTelegraphSeconds = 0.8f,
                        laserTrackRatio = 0.7f,
                        laserRevealSeconds = 0.25f,
                        laserHoldSeconds = 0.3f,
                        laserWidth = 0.4f,
                        laserTelegraphColor = new Color(1f, 0.2f, 0.2f, 0.5f),
                        effectStrikeTargetMode = EffectStrikeTargetMode.FixedOffset,
                        effectStrikeFixedOffset = new Vector2(0f, -4f),
                        effectStrikeRandomMin = new Vector2(-3f, -2f),
                        effectStrikeRandomMax = new Vector2(3f, 2f),
                        effectStrikeTelegraphSeconds = 0.8f,
                        effectStrikeActiveSeconds = 0.35f,
                        effectStrikeRadius = 0.9f,
                        effectStrikeTelegraphColor = new Color(1f, 0.85f, 0.35f, 0.55f),
                        visual = null,
                        summonFailureBurstVisual = null
                    };
            }
        }

        /// <summary>
        /// Public version of the unset-or-merge rule that EnsurePhaseDefaults applies. Callers can
        /// run it on a pattern they got without going through GetPhase, such as a default mob
        /// element.
        /// </summary>
        public PatternShotConfig ResolvePatternWithBaseline(PatternShotConfig source)
        {
            var baseline = GetPreferredBaselinePattern(source.pattern);
            // An all-unset source comes back as the pure baseline, so any of its non-numeric
            // settings are replaced too.
            if (IsPatternUninitialized(source))
            {
                return baseline;
            }

            return MergeWithBaseline(source, baseline);
        }

        /// <summary>
        /// True only when every one of the fourteen checked numbers is zero or below. A single
        /// positive value, such as shotIntervalSeconds 0.5, makes the config count as authored and
        /// sends it to field-by-field merging.
        /// </summary>
        private static bool IsPatternUninitialized(PatternShotConfig pattern)
        {
            // The checked set is not the same as the merged set. Color alpha, random intervals,
            // aim stagger and sine frequency are merged but not checked here.
            return pattern.shotIntervalSeconds <= 0f &&
                pattern.projectileSpeedMultiplier <= 0f &&
                pattern.projectileLifetimeSeconds <= 0f &&
                pattern.projectileScaleMultiplier <= 0f &&
                pattern.bulletsPerShot <= 0 &&
                pattern.delayedOrbitCount <= 0 &&
                pattern.delayedLaunchSpeedMultiplier <= 0f &&
                pattern.laserTelegraphSeconds <= 0f &&
                pattern.laserRevealSeconds <= 0f &&
                pattern.laserWidth <= 0f &&
                pattern.effectStrikeTelegraphSeconds <= 0f &&
                pattern.effectStrikeActiveSeconds <= 0f &&
                pattern.effectStrikeRadius <= 0f &&
                pattern.summonTurretHp <= 0f;
        }

        /// <summary>
        /// Returns a copy of source where each of twenty listed fields that is zero or below, or
        /// each color with alpha zero or below, takes the baseline value. Fields outside that list
        /// keep the source value even when zero.
        /// </summary>
        private static PatternShotConfig MergeWithBaseline(
            PatternShotConfig source,
            PatternShotConfig baseline)
        {
            // PatternShotConfig is a struct, so this copy leaves the caller's source untouched.
            var merged = source;
            // Example: a Fan source with interval 0.5 and bulletsPerShot 0 keeps the 0.5 s
            // interval and takes 5 bullets from the Fan baseline.
            if (merged.shotIntervalSeconds <= 0f)
            {
                merged.shotIntervalSeconds = baseline.shotIntervalSeconds;
            }

            if (merged.projectileSpeedMultiplier <= 0f)
            {
                merged.projectileSpeedMultiplier = baseline.projectileSpeedMultiplier;
            }

            if (merged.projectileLifetimeSeconds <= 0f)
            {
                merged.projectileLifetimeSeconds = baseline.projectileLifetimeSeconds;
            }

            if (merged.projectileScaleMultiplier <= 0f)
            {
                merged.projectileScaleMultiplier = baseline.projectileScaleMultiplier;
            }

            // Zero or negative bullet counts fall back; a count of 1 or more is kept.
            if (merged.bulletsPerShot <= 0)
            {
                merged.bulletsPerShot = baseline.bulletsPerShot;
            }

            if (merged.delayedOrbitCount <= 0)
            {
                merged.delayedOrbitCount = baseline.delayedOrbitCount;
            }

            // For patterns other than RandomFanSpray the baseline bound is also 0, so these two
            // stay zero after merging.
            if (merged.randomIntervalMinSeconds <= 0f)
            {
                merged.randomIntervalMinSeconds = baseline.randomIntervalMinSeconds;
            }

            if (merged.randomIntervalMaxSeconds <= 0f)
            {
                merged.randomIntervalMaxSeconds = baseline.randomIntervalMaxSeconds;
            }

            // Every baseline holds 0 here, so this only changes a negative ratio to 0.
            if (merged.delayedLaunchAimStaggerRatio <= 0f)
            {
                merged.delayedLaunchAimStaggerRatio = baseline.delayedLaunchAimStaggerRatio;
            }

            if (merged.delayedLaunchSpeedMultiplier <= 0f)
            {
                merged.delayedLaunchSpeedMultiplier = baseline.delayedLaunchSpeedMultiplier;
            }

            // Only SineWave and RandomFanSpray baselines hold 2. For other pattern types this
            // copies 0 back in.
            if (merged.sineFrequency <= 0f)
            {
                merged.sineFrequency = baseline.sineFrequency;
            }

            if (merged.laserTelegraphSeconds <= 0f)
            {
                merged.laserTelegraphSeconds = baseline.laserTelegraphSeconds;
            }

            if (merged.laserRevealSeconds <= 0f)
            {
                merged.laserRevealSeconds = baseline.laserRevealSeconds;
            }

            if (merged.laserWidth <= 0f)
            {
                merged.laserWidth = baseline.laserWidth;
            }

            // Colors are judged by alpha alone. Opaque black counts as set; any color with alpha 0
            // takes the red telegraph color from the baseline.
            if (merged.laserTelegraphColor.a <= 0f)
            {
                merged.laserTelegraphColor = baseline.laserTelegraphColor;
            }

            if (merged.effectStrikeTelegraphSeconds <= 0f)
            {
                merged.effectStrikeTelegraphSeconds = baseline.effectStrikeTelegraphSeconds;
            }

            if (merged.effectStrikeActiveSeconds <= 0f)
            {
                merged.effectStrikeActiveSeconds = baseline.effectStrikeActiveSeconds;
            }

            if (merged.effectStrikeRadius <= 0f)
            {
                merged.effectStrikeRadius = baseline.effectStrikeRadius;
            }

            if (merged.effectStrikeTelegraphColor.a <= 0f)
            {
                merged.effectStrikeTelegraphColor = baseline.effectStrikeTelegraphColor;
            }

            if (merged.summonTurretHp <= 0f)
            {
                merged.summonTurretHp = baseline.summonTurretHp;
            }

            // The result is a new struct. Callers store it back into their array slot or field
            // themselves.
            return merged;
        }

        /// <summary>
        /// Runs in the editor when the asset loads or is edited in the inspector. It applies
        /// EnsurePhaseDefaults to every phase and writes each result back, so phase-level defaults
        /// and newly built element arrays are saved into the asset.
        /// </summary>
        private void OnValidate()
        {
            if (phases == null)
            {
                return;
            }

            // Each phase is processed on its own. A null phases array is skipped, while an empty
            // one simply runs zero iterations.
            for (var i = 0; i < phases.Length; i++)
            {
                var phase = phases[i];
                EnsurePhaseDefaults(ref phase);
                // The write-back is needed because PhaseData is a struct. Without it, scalar
                // defaults and replaced arrays would stay only on the local copy.
                phases[i] = phase;
            }
        }
    }
}
