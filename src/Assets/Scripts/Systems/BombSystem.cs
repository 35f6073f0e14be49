/*
 * Tracks bomb-granted invulnerability and a bullet-clearing afterglow for the player. TryUseBomb
 * spends a bomb, extends both timers to at least their configured lengths and applies the graze
 * penalty. Tick counts the timers down and, while afterglow remains, clears enemy bullets and
 * enemy hazards near the player every frame. Bind must supply the player and the enemy bullet pool
 * before any clearing can happen.
 */
using Game.Controllers;
using UnityEngine;
using Game.Data;

namespace Game.Systems
{
    public sealed class BombSystem
    {
        private readonly BalanceConfig balanceConfig;
        private readonly GrazeSystem grazeSystem;

        private Transform playerTransform;
        private ProjectilePool enemyProjectilePool;
        private EnemyPool enemyPool;
        /// <summary>
        /// Seconds of invulnerability left; IsInvulnerable is true while this is above zero, and
        /// Tick floors it at zero.
        /// </summary>
        private float invulnRemaining;
        /// <summary>
        /// Seconds left during which Tick keeps clearing bullets around the player.
        /// </summary>
        private float afterglowRemaining;

        public BombSystem(BalanceConfig balanceConfig, GrazeSystem grazeSystem)
        {
            this.balanceConfig = balanceConfig;
            this.grazeSystem = grazeSystem;
        }

        public bool IsInvulnerable => invulnRemaining > 0f;

        /// <summary>
        /// The enemy pool is optional: without it, only bullets are cleared and not hazards owned
        /// by enemies.
        /// </summary>
        public void Bind(Transform player, ProjectilePool enemyBullets, EnemyPool enemies = null)
        {
            playerTransform = player;
            enemyProjectilePool = enemyBullets;
            enemyPool = enemies;
        }

        public void ResetRun()
        {
            invulnRemaining = 0f;
            afterglowRemaining = 0f;
        }

        /// <summary>
        /// Returns false and changes nothing when the count is zero or negative. The timers use
        /// Max, so a bomb never shortens time left from an earlier bomb or grant: with 1.5 s left
        /// and a 3 s setting the timer becomes 3 s, and with 4 s left it stays 4 s.
        /// </summary>
        public bool TryUseBomb(ref int bombsRemaining)
        {
            if (bombsRemaining <= 0)
            {
                return false;
            }

            bombsRemaining--;
            invulnRemaining = Mathf.Max(invulnRemaining, balanceConfig.BombInvulnSeconds);
            afterglowRemaining = Mathf.Max(afterglowRemaining, balanceConfig.BombAfterglowSeconds);
            grazeSystem.ApplyBombPenalty();
            return true;
        }

        /// <summary>
        /// Gives invincibility for a duration without consuming bombs or changing graze.
        /// Used by the practice start configuration.
        /// </summary>
        public void GrantInvulnerability(float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }

            invulnRemaining = Mathf.Max(invulnRemaining, seconds);
        }

        /// <summary>
        /// A one-off clear with a radius chosen by the caller; it starts neither afterglow nor
        /// invulnerability.
        /// </summary>
        public void ClearAtPlayer(float clearRadius)
        {
            if (clearRadius <= 0f)
            {
                return;
            }

            ClearNearbyEnemyBullets(clearRadius);
        }

        public void Tick(float deltaTime)
        {
            if (invulnRemaining > 0f)
            {
                invulnRemaining = Mathf.Max(0f, invulnRemaining - deltaTime);
            }

            // Invulnerability counts down even after afterglow ends. Clearing runs on every tick
            // where afterglow was above zero at the start, including the tick that brings it to
            // zero.
            if (afterglowRemaining <= 0f)
            {
                return;
            }

            afterglowRemaining = Mathf.Max(0f, afterglowRemaining - deltaTime);
            ClearNearbyEnemyBullets(balanceConfig.BombClearRadius);
        }

        private void ClearNearbyEnemyBullets(float clearRadius)
        {
            if (playerTransform == null || enemyProjectilePool == null)
            {
                return;
            }

            Vector3 playerPosition = playerTransform.position;
            // Comparing squared distances avoids a square root per bullet: a radius of 2 gives 4,
            // so a bullet at offset (1.5, 1.2), with a squared length of 3.69, is cleared.
            float radiusSqr = clearRadius * clearRadius;

            var projectiles = enemyProjectilePool.ActiveItems;
            // Iterates backwards so that, if Deactivate removes the current item from ActiveItems,
            // the indices still to visit are not shifted.
            for (int i = projectiles.Count - 1; i >= 0; i--)
            {
                var projectile = projectiles[i];
                if (projectile.Owner != ProjectileOwner.Enemy)
                {
                    continue;
                }

                float distanceSqr = (projectile.transform.position - playerPosition).sqrMagnitude;
                if (distanceSqr <= radiusSqr)
                {
                    projectile.Deactivate();
                }
            }

            if (enemyPool == null) return;
            var enemies = enemyPool.ActiveEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                // Null entries in the enemy list are skipped by the null-conditional call.
                enemies[i]?.ClearAllActiveHazardsWithinRadius(playerPosition, clearRadius);
            }
        }
    }
}
