/*
 * Holds the tunable combat and scoring numbers as an inspector-editable asset, and turns some of
 * them into multipliers on request. Graze charge, chain count and nearby bullet count go in
 * through the Evaluate methods and come back as stepped or interpolated multipliers. Other code
 * reads the remaining values only through properties. Stepped lookups compare with >= from the
 * highest step down, so each threshold set behaves as a ladder only when its values ascend. The
 * asset keeps no runtime state, so every call depends only on its arguments and the serialized
 * values.
 */
using UnityEngine;

namespace Game.Data
{
    [CreateAssetMenu(fileName = "BalanceConfig", menuName = "Game/Balance Config")]
    public sealed class BalanceConfig : ScriptableObject
    {
        /// <summary>
        /// One row of the chain multiplier table: a chain count of at least minChainCount earns
        /// multiplier. The Min attributes clamp only inspector edits, not values set from code.
        /// </summary>
        [System.Serializable]
        public struct ChainMulBand
        {
            [Min(0f)] public int minChainCount;
            [Min(1f)] public float multiplier;
        }

        [Header("Collision")]
        [Min(0.01f), SerializeField] private float playerHitboxRadius = 0.08f;
        [Min(0.02f), SerializeField] private float playerGrazeRadius = 0.42f;
        [Min(1), SerializeField] private int sameBulletGrazeCooldownFrames = 12;

        [Header("Graze")]
        [Min(0.1f), SerializeField] private float baseGrazeFp = 1f;
        [Min(0f), SerializeField] private float gChargePerGraze = 8f;
        [Min(0f), SerializeField] private float gChargeDecayPerSecond = 7f;
        /// <summary>
        /// EvaluateGMul and GetBombPenaltyGCharge both read these three charge thresholds, and step
        /// 3 also serves as GChargeMax. A charge below step 1 gets gMulStep0.
        /// </summary>
        [Min(0f), SerializeField] private float gChargeThresholdStep1 = 20f;
        [Min(0f), SerializeField] private float gChargeThresholdStep2 = 45f;
        [Min(0f), SerializeField] private float gChargeThresholdStep3 = 80f;
        [Min(1f), SerializeField] private float gMulStep0 = 1f;
        [Min(1f), SerializeField] private float gMulStep1 = 1.2f;
        [Min(1f), SerializeField] private float gMulStep2 = 1.4f;
        [Min(1f), SerializeField] private float gMulStep3 = 1.6f;

        /// <summary>
        /// EvaluateDensityMul reads only the reference count and the two maxima. The radius and the
        /// high-chain threshold are exposed for the caller, which counts nearby bullets and decides
        /// whether the high-chain maximum applies.
        /// </summary>
        [Min(0.1f), SerializeField] private float densityRadius = 1.6f;
        [Min(1), SerializeField] private int densityReferenceBulletCount = 14;
        [Min(1f), SerializeField] private float densityMulMax = 2f;
        [Min(1f), SerializeField] private float densityMulMaxHighChain = 2.3f;
        [Min(1), SerializeField] private int densityMulHighChainThreshold = 80;

        /// <summary>
        /// EvaluateChainGrazeBonus gives step 2 at or above threshold 2 and step 1 from threshold 1
        /// up. If threshold 1 were not below threshold 2, any count reaching threshold 1 would also
        /// reach threshold 2, and step 1 could never be returned.
        /// </summary>
        [Min(1), SerializeField] private int chainGrazeBonusThreshold1 = 200;
        [Min(1), SerializeField] private int chainGrazeBonusThreshold2 = 300;
        [Min(1f), SerializeField] private float chainGrazeBonusStep0 = 1f;
        [Min(1f), SerializeField] private float chainGrazeBonusStep1 = 1.1f;
        [Min(1f), SerializeField] private float chainGrazeBonusStep2 = 1.15f;

        [Header("Hit Chain / Synergy")]
        [Min(0.1f), SerializeField] private float chainGraceTime = 1.25f;
        [Min(1f), SerializeField] private float chainGraceOvercapFactor = 1.2f;
        [Min(0f), SerializeField] private float grazeToChainGraceAddSeconds = 0.02f;
        [Min(0f), SerializeField] private float hitChainTickCooldownSeconds = 0.06f;
        [Min(0.1f), SerializeField] private float baseHitFpPerTick = 1f;
        [SerializeField] private bool bombContributesToHitChain = true;
        /// <summary>
        /// The default band table is listed by ascending minChainCount. EvaluateChainMultiplier
        /// lets the last matching band win, so if rows are reordered, a later, lower band overrides
        /// a higher one.
        /// </summary>
        [SerializeField] private ChainMulBand[] chainMulBands = new[]
        {
            new ChainMulBand { minChainCount = 0, multiplier = 1f },
            new ChainMulBand { minChainCount = 25, multiplier = 1.2f },
            new ChainMulBand { minChainCount = 60, multiplier = 1.6f },
            new ChainMulBand { minChainCount = 120, multiplier = 2.2f },
            new ChainMulBand { minChainCount = 200, multiplier = 3f },
            new ChainMulBand { minChainCount = 300, multiplier = 3.8f }
        };

        [Header("BGM")]
        [Range(0f, 1f), SerializeField] private float bossBgmHighHpThresholdNormalized = 0.7f;
        [Range(0f, 1f), SerializeField] private float bossBgmLowHpThresholdNormalized = 0.3f;

        [Header("Bomb")]
        [Min(0), SerializeField] private int deathbombWindowFrames = 6;
        [Range(0.05f, 1f), SerializeField] private float deathbombWindowMoveSpeedMultiplier = 0.25f;
        [Min(0f), SerializeField] private float bombInvulnSeconds = 0.2f;
        [Min(0f), SerializeField] private float bombAfterglowSeconds = 1.5f;
        [Min(0.1f), SerializeField] private float bombClearRadius = 1.8f;

        [Header("Meta Combat")]
        [Min(0f), SerializeField] private float instantReviveInvulnSeconds = 0.7f;
        [Min(0.1f), SerializeField] private float instantReviveClearRadius = 1.1f;
        [Min(0f), SerializeField] private float attackPowerAddPerStack = 0.1f;
        [Min(0), SerializeField] private int attackPowerMaxStacks = 3;
        [Min(0.1f), SerializeField] private float iaiFocusHoldSeconds = 1.25f;
        [Min(0.1f), SerializeField] private float iaiGaugeRadius = 0.45f;
        [Min(0.1f), SerializeField] private float iaiClearRadius = 1f;
        [Min(0f), SerializeField] private float iaiForwardOffset = 1.2f;
        [Min(0f), SerializeField] private float iaiBossDirectDamage = 20f;
        [Min(0f), SerializeField] private float iaiBulletClearFp = 0.2f;
        [Min(0.02f), SerializeField] private float playerShotVisualWorldSize = 0.16f;
        [Min(0.1f), SerializeField] private float playerBitOrbitRadius = 0.42f;
        [Min(0f), SerializeField] private float playerBitOrbitSpeedDegreesPerSecond = 180f;
        [Min(0.02f), SerializeField] private float playerBitVisualWorldSize = 0.18f;
        [Min(0.02f), SerializeField] private float playerBitShotVisualWorldSize = 0.12f;
        [Min(0.05f), SerializeField] private float playerBitShotIntervalSeconds = 0.55f;
        [Min(0f), SerializeField] private float playerBitShotDamage = 0.45f;
        [Min(0.1f), SerializeField] private float playerBitShotSpeed = 7f;
        [Min(0.1f), SerializeField] private float playerBitProjectileLifetimeSeconds = 1.8f;
        [Min(0f), SerializeField] private float playerBitConsumeInvulnSeconds = 0.35f;

        [Header("Boss Defeat")]
        [Min(0f), SerializeField] private float bossDefeatPresentationDelaySeconds = 1.2f;

        [Header("FP Result")]
        [Min(0f), SerializeField] private float spellBreakFp = 150f;
        [Min(0f), SerializeField] private float bossDamageFpPerHp = 1f;
        /// <summary>
        /// Fractions of FP carried over; GetCarryRate picks one depending on whether the stage was
        /// cleared.
        /// </summary>
        [Range(0f, 1f), SerializeField] private float carryRateClear = 1f;
        [Range(0f, 1f), SerializeField] private float carryRateDeath = 1f;

        /// <summary>
        /// Read-only accessors: runtime code can read the tuning but cannot change the asset
        /// through them.
        /// </summary>
        public float PlayerHitboxRadius => playerHitboxRadius;
        public float PlayerGrazeRadius => playerGrazeRadius;
        public int SameBulletGrazeCooldownFrames => sameBulletGrazeCooldownFrames;
        public float BaseGrazeFp => baseGrazeFp;
        public float GChargePerGraze => gChargePerGraze;
        public float GChargeDecayPerSecond => gChargeDecayPerSecond;
        public float DensityRadius => densityRadius;
        public int DensityReferenceBulletCount => densityReferenceBulletCount;
        public float DensityMulMax => densityMulMax;
        public float DensityMulMaxHighChain => densityMulMaxHighChain;
        public int DensityMulHighChainThreshold => densityMulHighChainThreshold;
        public float HitChainTickCooldownSeconds => hitChainTickCooldownSeconds;
        public float BaseHitFpPerTick => baseHitFpPerTick;
        public bool BombContributesToHitChain => bombContributesToHitChain;
        public float ChainGraceTime => chainGraceTime;
        public float ChainGraceOvercapFactor => chainGraceOvercapFactor;
        public float GrazeToChainGraceAddSeconds => grazeToChainGraceAddSeconds;
        public float BossBgmHighHpThresholdNormalized => bossBgmHighHpThresholdNormalized;
        public float BossBgmLowHpThresholdNormalized => bossBgmLowHpThresholdNormalized;
        public float BombInvulnSeconds => bombInvulnSeconds;
        public float BombAfterglowSeconds => bombAfterglowSeconds;
        public int DeathbombWindowFrames => deathbombWindowFrames;
        public float DeathbombWindowMoveSpeedMultiplier => deathbombWindowMoveSpeedMultiplier;
        public float BombClearRadius => bombClearRadius;
        public float BossDefeatPresentationDelaySeconds => bossDefeatPresentationDelaySeconds;
        public float SpellBreakFp => spellBreakFp;
        public float BossDamageFpPerHp => bossDamageFpPerHp;
        public float InstantReviveInvulnSeconds => instantReviveInvulnSeconds;
        public float InstantReviveClearRadius => instantReviveClearRadius;
        public float AttackPowerAddPerStack => attackPowerAddPerStack;
        public int AttackPowerMaxStacks => attackPowerMaxStacks;
        public float IaiFocusHoldSeconds => iaiFocusHoldSeconds;
        public float IaiGaugeRadius => iaiGaugeRadius;
        public float IaiClearRadius => iaiClearRadius;
        public float IaiForwardOffset => iaiForwardOffset;
        public float IaiBossDirectDamage => iaiBossDirectDamage;
        public float IaiBulletClearFp => iaiBulletClearFp;
        public float PlayerShotVisualWorldSize => playerShotVisualWorldSize;
        public float PlayerBitOrbitRadius => playerBitOrbitRadius;
        public float PlayerBitOrbitSpeedDegreesPerSecond => playerBitOrbitSpeedDegreesPerSecond;
        public float PlayerBitVisualWorldSize => playerBitVisualWorldSize;
        public float PlayerBitShotVisualWorldSize => playerBitShotVisualWorldSize;
        public float PlayerBitShotIntervalSeconds => playerBitShotIntervalSeconds;
        public float PlayerBitShotDamage => playerBitShotDamage;
        public float PlayerBitShotSpeed => playerBitShotSpeed;
        public float PlayerBitProjectileLifetimeSeconds => playerBitProjectileLifetimeSeconds;
        public float PlayerBitConsumeInvulnSeconds => playerBitConsumeInvulnSeconds;

        /// <summary>
        /// Walks from the highest threshold down and returns the first step reached. With defaults,
        /// a charge of 50 passes 45 but not 80 and yields 1.4. Anything under 20, including a
        /// negative charge, yields gMulStep0.
        /// </summary>
        public float EvaluateGMul(float gCharge)
        {
            if (gCharge >= gChargeThresholdStep3) return gMulStep3;
            if (gCharge >= gChargeThresholdStep2) return gMulStep2;
            if (gCharge >= gChargeThresholdStep1) return gMulStep1;
            return gMulStep0;
        }

        /// <summary>
        /// Scans every band and keeps the multiplier of the last one whose minimum the count
        /// reaches, so in an ascending table the highest band reached wins. With defaults, 70
        /// matches the 0, 25 and 60 bands and returns 1.6. An empty table, or a count below every
        /// minimum, returns 1.
        /// </summary>
        public float EvaluateChainMultiplier(int chainCount)
        {
            var multiplier = 1f;
            for (var i = 0; i < chainMulBands.Length; i++)
            {
                if (chainCount >= chainMulBands[i].minChainCount)
                {
                    multiplier = chainMulBands[i].multiplier;
                }
            }

            return multiplier;
        }

        public float EvaluateDensityMul(int nearbyBulletCount, bool highChainBonus)
        {
            // The bullet count is divided by the reference count and clamped to 0..1, then used to
            // interpolate from 1 to the chosen maximum. With defaults, 7 bullets give a ratio of
            // 0.5 and a result of 1.5, or 1.65 with the high-chain flag. Fourteen or more bullets
            // give the full maximum.
            var ratio = Mathf.Clamp01(nearbyBulletCount / (float)densityReferenceBulletCount);
            var maxMul = highChainBonus ? densityMulMaxHighChain : densityMulMax;
            return Mathf.Lerp(1f, maxMul, ratio);
        }

        /// <summary>
        /// Returns carryRateClear for a cleared stage and carryRateDeath otherwise.
        /// </summary>
        public float GetCarryRate(bool isStageClear, int reachedStage)
        {
            if (!isStageClear) return carryRateDeath;
            return carryRateClear;
        }

        /// <summary>
        /// Drops the charge by one step: at or above step 3 it falls to the step 2 threshold, at or
        /// above step 2 it falls to the step 1 threshold, and below step 2 it goes to zero. With
        /// defaults, 90 becomes 45 and 50 becomes 20.
        /// </summary>
        public float GetBombPenaltyGCharge(float currentGCharge)
        {
            if (currentGCharge >= gChargeThresholdStep3)
            {
                return gChargeThresholdStep2;
            }

            if (currentGCharge >= gChargeThresholdStep2)
            {
                return gChargeThresholdStep1;
            }

            return currentGCharge >= gChargeThresholdStep1 ? 0f : 0f;
        }

        public float GChargeMax => gChargeThresholdStep3;

        /// <summary>
        /// Returns the bonus for the highest chain threshold reached. With defaults, 250 reaches
        /// 200 but not 300 and yields 1.1.
        /// </summary>
        public float EvaluateChainGrazeBonus(int chainCount)
        {
            if (chainCount >= chainGrazeBonusThreshold2)
            {
                return chainGrazeBonusStep2;
            }

            if (chainCount >= chainGrazeBonusThreshold1)
            {
                return chainGrazeBonusStep1;
            }

            return chainGrazeBonusStep0;
        }
    }
}
