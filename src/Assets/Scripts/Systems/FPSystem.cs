/*
 * Adds up the FP earned in a run across five sources and turns the total into a confirmed amount.
 * FPSystem adds non-negative amounts to each bucket, and ResetRun sets them all back to zero.
 * BuildResult copies the buckets into an FPResult and applies a carry rate taken from
 * BalanceConfig.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    public readonly struct FPResult
    {
        public FPResult(
            float grazeFp,
            float hitChainFp,
            float bossDamageFp,
            float iaiClearFp,
            float spellBreakFp,
            float carryRate,
            int confirmedFp)
        {
            GrazeFp = grazeFp;
            HitChainFp = hitChainFp;
            BossDamageFp = bossDamageFp;
            IaiClearFp = iaiClearFp;
            SpellBreakFp = spellBreakFp;
            CarryRate = carryRate;
            ConfirmedFp = confirmedFp;
        }

        public float GrazeFp { get; }
        public float HitChainFp { get; }
        public float BossDamageFp { get; }
        public float IaiClearFp { get; }
        public float SpellBreakFp { get; }
        public float CarryRate { get; }
        public int ConfirmedFp { get; }
        /// <summary>
        /// Raw sum of the five buckets before the carry rate; ConfirmedFp is the value scaled by
        /// the rate.
        /// </summary>
        public float RunTotalFp => GrazeFp + HitChainFp + BossDamageFp + IaiClearFp + SpellBreakFp;
    }

    public sealed class FPSystem
    {
        private float grazeFp;
        private float hitChainFp;
        private float bossDamageFp;
        private float iaiClearFp;
        private float spellBreakFp;

        public float GrazeFp => grazeFp;
        public float HitChainFp => hitChainFp;
        public float BossDamageFp => bossDamageFp;
        public float IaiClearFp => iaiClearFp;
        public float SpellBreakFp => spellBreakFp;
        public float RunTotalFp => grazeFp + hitChainFp + bossDamageFp + iaiClearFp + spellBreakFp;

        public void ResetRun()
        {
            grazeFp = 0f;
            hitChainFp = 0f;
            bossDamageFp = 0f;
            iaiClearFp = 0f;
            spellBreakFp = 0f;
        }

        public void AddGraze(float amount)
        {
            // Negative amounts are clamped to zero, so buckets only grow until ResetRun is called.
            // The same rule holds for every Add method below.
            grazeFp += Mathf.Max(0f, amount);
        }

        public void AddHitChain(float amount)
        {
            hitChainFp += Mathf.Max(0f, amount);
        }

        public void AddBossDamage(float amount)
        {
            bossDamageFp += Mathf.Max(0f, amount);
        }

        public void AddIaiClear(float amount)
        {
            iaiClearFp += Mathf.Max(0f, amount);
        }

        public void AddSpellBreak(float amount)
        {
            spellBreakFp += Mathf.Max(0f, amount);
        }

        /// <summary>
        /// Reads the buckets without clearing them; call ResetRun to start the next run.
        /// </summary>
        public FPResult BuildResult(BalanceConfig balanceConfig, bool isStageClear, int reachedStage)
        {
            var carryRate = balanceConfig.GetCarryRate(isStageClear, reachedStage);
            // Example: a total of 123.4 at rate 0.5 gives 61.7, which rounds to 62.
            // Mathf.RoundToInt sends an exact .5 to the nearest even integer, so 60.5 becomes 60.
            var confirmedFp = Mathf.RoundToInt(RunTotalFp * carryRate);
            return new FPResult(
                grazeFp,
                hitChainFp,
                bossDamageFp,
                iaiClearFp,
                spellBreakFp,
                carryRate,
                confirmedFp);
        }
    }
}
