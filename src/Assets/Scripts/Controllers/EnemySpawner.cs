/*
 * Spawns enemies from the pool at a fixed interval until the stage's total count is reached.
 * Initialize must supply the stage data, pool, projectile pool and player before Tick runs, and
 * ResetRun restarts the timer and count.
 */
using UnityEngine;
using Game.Data;

namespace Game.Controllers
{
    
    public sealed class EnemySpawner : MonoBehaviour
    {
        private StageTimelineData stageTimelineData;
        private EnemyPool enemyPool;
        private ProjectilePool enemyProjectilePool;
        private Transform playerTransform;

        private float spawnTimer;
        private int spawnedCount;
        public int SpawnedCount => spawnedCount;

        public void Initialize(StageTimelineData stageData, EnemyPool pool, ProjectilePool enemyBullets, Transform player){
            stageTimelineData = stageData;
            enemyPool = pool;
            enemyProjectilePool = enemyBullets;
            playerTransform = player;
        }

        public void ResetRun(){
            spawnTimer = 0f;
            spawnedCount = 0;
        }

        public void Tick(float deltaTime){
            if (spawnedCount >= stageTimelineData.TotalSpawnCount) return;

            spawnTimer -= deltaTime;
            if (spawnTimer > 0f) return;
            // Adding the interval keeps any overshoot. With interval 1 and dt 0.016 from a timer
            // of 0, the timer goes to -0.016, one enemy spawns, and the timer becomes 0.984. At
            // most one enemy spawns per tick.
            spawnTimer += stageTimelineData.SpawnInterval;

            Vector3 spawnPos = new Vector3(
                Random.Range(stageTimelineData.SpawnXMin, stageTimelineData.SpawnXMax), 
                stageTimelineData.SpawnY,
                0f
            );

            var spawned = enemyPool.Spawn(spawnPos, playerTransform, enemyProjectilePool, stageTimelineData);
            // A failed spawn does not count, so the next interval tries again.
            if (spawned != null) spawnedCount++;
        }
    }
}
