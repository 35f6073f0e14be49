/*
 * Tracks a hit chain: RegisterHit raises the count at most once per cooldown and refills grace,
 * Tick counts grace down and drops the count to zero when it runs out, and AddGraceFromGraze
 * extends grace without raising the count. Initialize must run first, since every other method can
 * read the config.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    public sealed class HitChainSystem
    {
        private BalanceConfig balanceConfig;
        private int chainCount;
        private float chainGraceRemaining;
        private float cMul;
        private float nextCountAllowedTime;

        public int ChainCount => chainCount;
        public float ChainGraceRemaining => chainGraceRemaining;
        public float ChainGraceMax => balanceConfig.ChainGraceTime * balanceConfig.ChainGraceOvercapFactor;
        public float CurrentCMul => cMul;

        public void Initialize(BalanceConfig config)
        {
            balanceConfig = config;
            ResetRun();
        }

        public void ResetRun()
        {
            chainCount = 0;
            chainGraceRemaining = 0f;
            cMul = 1f;
            nextCountAllowedTime = 0f;
        }

        public void Tick(float deltaTime)
        {
            // With no grace left there is no running chain to expire.
            if (chainGraceRemaining <= 0f)
            {
                return;
            }

            chainGraceRemaining -= deltaTime;
            if (chainGraceRemaining <= 0f)
            {
                chainGraceRemaining = 0f;
                chainCount = 0;
                cMul = balanceConfig.EvaluateChainMultiplier(chainCount);
            }
        }

        public bool RegisterHit(bool isBombDamage = false)
        {
            if (isBombDamage && !balanceConfig.BombContributesToHitChain)
            {
                return false;
            }

            float now = Time.time;
            // 爆発側で毎回 Jitter しても、被弾カウントはクールダウンで固定しておく。
            if (now < nextCountAllowedTime)
            {
                return false;
            }

            // Uses Time.time: with a 0.1 s cooldown, hits at 2.00 and 2.05 count once, and the
            // next one counts from 2.10.
            nextCountAllowedTime = now + balanceConfig.HitChainTickCooldownSeconds;
            chainCount += 1;
            // Grace is set, not added, so a hit drops any graze overcap back to the base time.
            chainGraceRemaining = balanceConfig.ChainGraceTime;
            cMul = balanceConfig.EvaluateChainMultiplier(chainCount);
            return true;
        }

        public void AddGraceFromGraze(float amount)
        {
            if (amount <= 0f)
            {
                return;
            }

            float overCap = balanceConfig.ChainGraceTime * balanceConfig.ChainGraceOvercapFactor;
            // With grace time 2 and factor 1.5 the cap is 3, so 2.8 plus 0.5 gives 3.
            chainGraceRemaining = Mathf.Min(overCap, chainGraceRemaining + amount);
        }
    }
}
