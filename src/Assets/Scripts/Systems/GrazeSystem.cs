/*
 * Each frame, once bound to a player and an enemy projectile pool, decays the graze charge
 * G_charge and recomputes the multiplier G. It then tests the player hitbox against enemy
 * projectiles and, if an enemy pool was given, against enemy bodies, lasers and effect strikes,
 * stopping at the first hit after calling the hit handler. Only when nothing hits does it award FP
 * for projectiles inside the graze ring. That award uses a density factor gathered in the first
 * pass, the chain count shared with HitChainSystem, and a per-pool-slot frame cooldown, and each
 * graze raises G_charge and extends the chain's grace time.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    // ApplyBombPenalty は F 獲得式の G_charge / G だけ補正する。
    // 敵弾・敵本体は同じ PlayerHitbox で判定し、どちらも同じ被弾処理へ渡す。
    public sealed class GrazeSystem
    {
        private readonly FPSystem fpSystem;
        private readonly HitChainSystem chainSystem;
        private readonly BalanceConfig balanceConfig;

        private Transform playerTransform;
        private ProjectilePool enemyProjectilePool;
        private EnemyPool enemyPool;
        private Action<PooledProjectile> onPlayerHit;
        private Action<Vector3, Vector3> onGraze;
        private float gCharge;
        private float gMul;
        /// <summary>
        /// Frame of the last graze for each projectile pool slot, indexed by PoolIndex; -1 means
        /// the slot has not grazed this run.
        /// </summary>
        private int[] lastGrazeFrameByPoolIndex = Array.Empty<int>();

        public GrazeSystem(FPSystem fpSystem, HitChainSystem chainSystem, BalanceConfig balanceConfig)
        {
            this.fpSystem = fpSystem;
            this.chainSystem = chainSystem;
            this.balanceConfig = balanceConfig;
            // The multiplier starts from zero charge so GMul is valid before Bind or ResetRun.
            this.gMul = balanceConfig.EvaluateGMul(0f);
        }

        public float GMul => gMul;
        public float GCharge => gCharge;

        public float GChargeMax => balanceConfig.GChargeMax;

        public void ApplyBombPenalty()
        {
            // The multiplier is recomputed at once so grazes after a bomb use the reduced charge.
            gCharge = balanceConfig.GetBombPenaltyGCharge(gCharge);
            gMul = balanceConfig.EvaluateGMul(gCharge);
        }

        public void Bind(Transform player, ProjectilePool enemyProjectiles, Action<PooledProjectile> playerHitHandler, Action<Vector3, Vector3> grazeHandler, EnemyPool enemies = null)
        {
            playerTransform = player;
            enemyProjectilePool = enemyProjectiles;
            enemyPool = enemies;
            onPlayerHit = playerHitHandler;
            onGraze = grazeHandler;
            // The buffer only grows, so a later Bind with a smaller pool keeps the larger array.
            EnsureGrazeFrameBuffer(enemyProjectiles.PoolSize);
        }

        public void ResetRun()
        {
            gCharge = 0f;
            gMul = balanceConfig.EvaluateGMul(0f);
            // Clearing to -1 lets the first graze of a new run pass the cooldown even though
            // Time.frameCount keeps rising.
            Array.Fill(lastGrazeFrameByPoolIndex, -1);
        }

        public void Tick(float deltaTime)
        {
            // Before Bind nothing happens, including charge decay.
            if (playerTransform == null || enemyProjectilePool == null)
            {
                return;
            }

            // Decay is clamped at zero: charge 10, decay 4 per second and deltaTime 0.5 give 8.
            gCharge = Mathf.Max(0f, gCharge - balanceConfig.GChargeDecayPerSecond * deltaTime);
            gMul = balanceConfig.EvaluateGMul(gCharge);

            Vector2 playerPosition = playerTransform.position;
            float hitboxRadius = balanceConfig.PlayerHitboxRadius;
            float grazeRadius = balanceConfig.PlayerGrazeRadius;
            // Compared against SqrDistanceToPosition so no square root is needed.
            float densityRadiusSquared = balanceConfig.DensityRadius * balanceConfig.DensityRadius;
            int nearbyCount = 0;
            List<PooledProjectile> activeProjectiles = enemyProjectilePool.ActiveItems;

            // 先に Hit だけを判定し、被弾確定後は残りの近接弾走査を省く。
            for (int index = 0; index < activeProjectiles.Count; index++)
            {
                PooledProjectile projectile = activeProjectiles[index];
                float sqrDistance = projectile.SqrDistanceToPosition(playerPosition);
                if (projectile.IntersectsCircle(playerPosition, hitboxRadius))
                {
                    // Returning here skips the enemy checks and every graze for this frame, so a
                    // hit frame never earns FP.
                    onPlayerHit?.Invoke(projectile);
                    return;
                }

                if (sqrDistance <= densityRadiusSquared)
                {
                    nearbyCount++;
                }
            }

            if (enemyPool != null)
            {
                List<EnemyController> activeEnemies = enemyPool.ActiveEnemies;
                for (int index = 0; index < activeEnemies.Count; index++)
                {
                    EnemyController enemy = activeEnemies[index];
                    if (enemy == null || !enemy.IsActive)
                    {
                        continue;
                    }

                    if (enemy.IntersectsBody(playerPosition, hitboxRadius))
                    {
                        // Enemy-caused hits pass null, so the handler must accept a null
                        // projectile.
                        onPlayerHit?.Invoke(null);
                        return;
                    }

                    if (enemy.IntersectsActiveLaser(playerPosition, hitboxRadius))
                    {
                        onPlayerHit?.Invoke(null);
                        return;
                    }

                    if (enemy.IntersectsActiveEffectStrike(playerPosition, hitboxRadius))
                    {
                        onPlayerHit?.Invoke(null);
                        return;
                    }
                }
            }

            bool highChain = chainSystem.ChainCount >= balanceConfig.DensityMulHighChainThreshold;
            // Computed once per frame, so all grazes in this frame share one density factor while
            // G can rise between them.
            float densityMultiplier = balanceConfig.EvaluateDensityMul(nearbyCount, highChain);
            int currentFrame = Time.frameCount;
            for (int index = 0; index < activeProjectiles.Count; index++)
            {
                PooledProjectile projectile = activeProjectiles[index];
                if (!projectile.IntersectsCircle(playerPosition, grazeRadius) || projectile.IntersectsCircle(playerPosition, hitboxRadius))
                {
                    continue;
                }

                int poolIndex = projectile.PoolIndex;
                // The unsigned cast rejects negative indexes and indexes past the buffer in one
                // compare; -1 becomes a huge value.
                if ((uint)poolIndex >= (uint)lastGrazeFrameByPoolIndex.Length)
                {
                    continue;
                }

                int lastGrazeFrame = lastGrazeFrameByPoolIndex[poolIndex];
                // With a cooldown of 10 frames and a last graze at frame 100, frame 105 is skipped
                // and frame 110 awards again.
                if (lastGrazeFrame >= 0 && currentFrame - lastGrazeFrame < balanceConfig.SameBulletGrazeCooldownFrames)
                {
                    continue;
                }

                lastGrazeFrameByPoolIndex[poolIndex] = currentFrame;
                float chainGrazeBonus = balanceConfig.EvaluateChainGrazeBonus(chainSystem.ChainCount);
                // gMul here already includes charge added by earlier grazes in the same loop.
                float grazeFp = balanceConfig.BaseGrazeFp * densityMultiplier * gMul * chainGrazeBonus;
                fpSystem.AddGraze(grazeFp);
                onGraze?.Invoke(playerTransform.position, projectile.transform.position);
                gCharge = Mathf.Min(balanceConfig.GChargeMax, gCharge + balanceConfig.GChargePerGraze);
                gMul = balanceConfig.EvaluateGMul(gCharge);
                // Grazeはヒットチェインを伸ばさず、維持時間だけを延長する。
                chainSystem.AddGraceFromGraze(balanceConfig.GrazeToChainGraceAddSeconds);
            }
        }

        private void EnsureGrazeFrameBuffer(int requiredSize)
        {
            if (requiredSize <= lastGrazeFrameByPoolIndex.Length)
            {
                return;
            }

            // New slots start at -1 and existing frames are copied over, so growing keeps
            // cooldowns already running.
            int[] expanded = new int[requiredSize];
            Array.Fill(expanded, -1);
            Array.Copy(lastGrazeFrameByPoolIndex, expanded, lastGrazeFrameByPoolIndex.Length);
            lastGrazeFrameByPoolIndex = expanded;
        }
    }
}
