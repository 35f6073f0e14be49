/*
 * Stores the tuning for one stage as an editable asset: stage length and spawn pacing, player
 * movement and shots, enemy stats, the play area, projectile despawn bounds, pool sizes and
 * projectile lifetimes. Several getters re-apply a 0.1 floor. The setters replace the play-area
 * and despawn rectangles at run time and sort swapped minimum and maximum values into order.
 * Despawn bounds are kept both as symmetric half-extents and as explicit edges, and both setters
 * update both forms so the two stay consistent.
 */
using UnityEngine;

namespace Game.Data
{
    [CreateAssetMenu(fileName = "StageTimelineData", menuName = "Game/Stage Timeline Data")]
    public sealed class StageTimelineData : ScriptableObject
    {
        /// <summary>
        /// The Min and Range attributes limit only inspector editing; the getters clamp just the
        /// despawn extents, lifetimes and nothing else.
        /// </summary>
        [Header("Stage")]
        [Min(5f)]
        [SerializeField] private float stageDurationSeconds = 75f;
        [Min(1)]
        [SerializeField] private int totalSpawnCount = 80;
        [Min(0.1f)]
        [SerializeField] private float spawnInterval = 0.6f;
        [SerializeField] private float spawnXMin = -3.2f;
        [SerializeField] private float spawnXMax = 3.2f;
        [SerializeField] private float spawnY = 6f;

        [Header("Player")]
        [Min(0.1f)]
        [SerializeField] private float playerMoveSpeed = 6f;
        [Min(0.1f)]
        [SerializeField] private float playerFocusMoveSpeed = 3.2f;
        [Min(0.01f)]
        [SerializeField] private float playerShotInterval = 0.09f;
        [Min(0.1f)]
        [SerializeField] private float playerShotSpeed = 16f;
        [Min(0.1f)]
        [SerializeField] private float playerShotDamage = 1f;
        [Min(1)]
        [SerializeField] private int initialBombCount = 3;

        [Header("Enemy")]
        [Min(0.1f)]
        [SerializeField] private float enemyMaxHp = 3f;
        [Min(0.1f)]
        [SerializeField] private float enemyMoveSpeed = 1.8f;
        [Min(0.1f)]
        [SerializeField] private float enemyHitRadius = 0.26f;
        [Min(0.1f)]
        [SerializeField] private float enemyFireInterval = 1.25f;
        [Min(0.1f)]
        [SerializeField] private float enemyBulletSpeed = 4f;
        /// <summary>
        /// Held to 1–3 in the inspector.
        /// </summary>
        [Range(1f, 3f)]
        [SerializeField] private float enemyBaseKillFp = 2f;
        [Min(1)]
        [SerializeField] private int phaseClearEachKillCount = 20;

        [Header("Play Area")]
        [SerializeField] private float playAreaXMin = -3.7f;
        [SerializeField] private float playAreaXMax = 3.7f;
        [SerializeField] private float playAreaYMin = -4.7f;
        [SerializeField] private float playAreaYMax = 4.7f;

        [Header("Pool")]
        [Min(8)]
        [SerializeField] private int playerProjectilePoolSize = 256;
        [Min(8)]
        [SerializeField] private int enemyProjectilePoolSize = 640;
        [Min(8)]
        [SerializeField] private int enemyPoolSize = 96;
        [Min(0.1f)]
        [SerializeField] private float projectileDespawnX = 6.2f;
        [Min(0.1f)]
        [SerializeField] private float projectileDespawnY = 6.2f;
        [SerializeField] private float projectileDespawnXMin = -6.2f;
        [SerializeField] private float projectileDespawnXMax = 6.2f;
        [SerializeField] private float projectileDespawnYMin = -6.2f;
        [SerializeField] private float projectileDespawnYMax = 6.2f;
        [Min(0.1f)]
        [SerializeField] private float playerProjectileLifetimeSeconds = 3f;
        [Min(0.1f)]
        [SerializeField] private float enemyProjectileLifetimeSeconds = 7f;

        public float StageDurationSeconds => stageDurationSeconds;
        public int TotalSpawnCount => totalSpawnCount;
        public float SpawnInterval => spawnInterval;
        public float SpawnXMin => spawnXMin;
        public float SpawnXMax => spawnXMax;
        public float SpawnY => spawnY;
        public float PlayerMoveSpeed => playerMoveSpeed;
        public float PlayerFocusMoveSpeed => playerFocusMoveSpeed;
        public float PlayerShotInterval => playerShotInterval;
        public float PlayerShotSpeed => playerShotSpeed;
        public float PlayerShotDamage => playerShotDamage;
        public int InitialBombCount => initialBombCount;
        public float EnemyMaxHp => enemyMaxHp;
        public float EnemyMoveSpeed => enemyMoveSpeed;
        public float EnemyHitRadius => enemyHitRadius;
        public float EnemyFireInterval => enemyFireInterval;
        public float EnemyBulletSpeed => enemyBulletSpeed;
        public float EnemyBaseKillFp => enemyBaseKillFp;
        public int PhaseClearEachKillCount => phaseClearEachKillCount;
        public float PlayAreaXMin => playAreaXMin;
        public float PlayAreaXMax => playAreaXMax;
        public float PlayAreaYMin => playAreaYMin;
        public float PlayAreaYMax => playAreaYMax;

        public void SetPlayAreaBounds(float xMin, float xMax, float yMin, float yMax)
        {
            // Sorting each axis means swapped arguments give the same rectangle; for example, xMin
            // 3.7 and xMax -3.7 store -3.7 and 3.7.
            playAreaXMin = Mathf.Min(xMin, xMax);
            playAreaXMax = Mathf.Max(xMin, xMax);
            playAreaYMin = Mathf.Min(yMin, yMax);
            playAreaYMax = Mathf.Max(yMin, yMax);
        }

        public void SetProjectileDespawnBounds(float despawnX, float despawnY)
        {
            // Takes the absolute value and applies a 0.1 floor, then mirrors it to both edges; for
            // example, -5 gives -5..5, and 0 gives -0.1..0.1.
            projectileDespawnX = Mathf.Max(0.1f, Mathf.Abs(despawnX));
            projectileDespawnY = Mathf.Max(0.1f, Mathf.Abs(despawnY));
            projectileDespawnXMin = -projectileDespawnX;
            projectileDespawnXMax = projectileDespawnX;
            projectileDespawnYMin = -projectileDespawnY;
            projectileDespawnYMax = projectileDespawnY;
        }

        public void SetProjectileDespawnBounds(float xMin, float xMax, float yMin, float yMax)
        {
            projectileDespawnXMin = Mathf.Min(xMin, xMax);
            projectileDespawnXMax = Mathf.Max(xMin, xMax);
            projectileDespawnYMin = Mathf.Min(yMin, yMax);
            projectileDespawnYMax = Mathf.Max(yMin, yMax);

            // The half-extent is the larger absolute edge, with a 0.1 floor; for example, edges -2
            // and 8 give 8, which covers the wider side.
            projectileDespawnX = Mathf.Max(
                Mathf.Abs(projectileDespawnXMin),
                Mathf.Abs(projectileDespawnXMax),
                0.1f);
            projectileDespawnY = Mathf.Max(
                Mathf.Abs(projectileDespawnYMin),
                Mathf.Abs(projectileDespawnYMax),
                0.1f);
        }

        public int PlayerProjectilePoolSize => playerProjectilePoolSize;
        public int EnemyProjectilePoolSize => enemyProjectilePoolSize;
        public int EnemyPoolSize => enemyPoolSize;
        /// <summary>
        /// The 0.1 floor also applies on read, whatever the serialized value is.
        /// </summary>
        public float ProjectileDespawnX => Mathf.Max(0.1f, projectileDespawnX);
        public float ProjectileDespawnY => Mathf.Max(0.1f, projectileDespawnY);
        /// <summary>
        /// If the explicit edges are collapsed or inverted (max not greater than min, for example
        /// both 0), the getter falls back to ±ProjectileDespawnX.
        /// </summary>
        public float ProjectileDespawnXMin => HasValidProjectileDespawnX ? projectileDespawnXMin : -ProjectileDespawnX;
        public float ProjectileDespawnXMax => HasValidProjectileDespawnX ? projectileDespawnXMax : ProjectileDespawnX;
        public float ProjectileDespawnYMin => HasValidProjectileDespawnY ? projectileDespawnYMin : -ProjectileDespawnY;
        public float ProjectileDespawnYMax => HasValidProjectileDespawnY ? projectileDespawnYMax : ProjectileDespawnY;
        /// <summary>
        /// Lifetimes are floored at 0.1 seconds when read.
        /// </summary>
        public float PlayerProjectileLifetimeSeconds => Mathf.Max(0.1f, playerProjectileLifetimeSeconds);
        public float EnemyProjectileLifetimeSeconds => Mathf.Max(0.1f, enemyProjectileLifetimeSeconds);

        /// <summary>
        /// Because the test is strict, a zero-width span counts as invalid and triggers the
        /// symmetric fallback.
        /// </summary>
        private bool HasValidProjectileDespawnX => projectileDespawnXMax > projectileDespawnXMin;
        private bool HasValidProjectileDespawnY => projectileDespawnYMax > projectileDespawnYMin;
    }
}
