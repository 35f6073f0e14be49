/*
 * Keeps a fixed set of enemy instances under this object and hands them out and takes them back,
 * so no objects are created or destroyed during play. The instances come from children already
 * under this transform or, failing that, from prefab clones, and each is told its slot number. A
 * stack of free slot numbers feeds Spawn. The active list holds live enemies, and each enemy
 * records its own position in that list so Release can drop it in constant time by moving the last
 * entry into the gap.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.Data; // 스테이지 데이터 참조

namespace Game.Controllers
{
    
    public sealed class EnemyPool : MonoBehaviour
    {
        [SerializeField]
        private EnemyController enemyPrefab;
        /// <summary>
        /// Every pooled enemy, indexed by the slot number passed to its Initialize.
        /// </summary>
        private EnemyController[] allEnemies;
        /// <summary>
        /// Free slot numbers, pushed highest first so Pop hands out the lowest free slot.
        /// </summary>
        private Stack<int> freeIndices;
        /// <summary>
        /// Live enemies in no fixed order; each enemy's ActiveIndex should equal its position here
        /// for Release's fast path.
        /// </summary>
        private readonly List<EnemyController> activeEnemies = new List<EnemyController>(64);

        public List<EnemyController> ActiveEnemies => activeEnemies;

        /// <summary>
        /// If the pool already holds enemies, or any EnemyController exists under this transform,
        /// those are used and poolSize is ignored.
        /// </summary>
        public void Initialize(int poolSize){
            if (TryRebindExistingChildren()) {
                return;
            }

            allEnemies = new EnemyController[poolSize];
            freeIndices = new Stack<int>(poolSize);
            activeEnemies.Capacity = Mathf.Max(activeEnemies.Capacity, poolSize);

            // The loop runs backward so slot 0 ends on top: with poolSize 3 it pushes 2, 1, 0, and
            // the first Spawn pops 0.
            for (int i = poolSize - 1; i >= 0; i--){
                EnemyController enemy = Instantiate(enemyPrefab, transform);
                ConfigureEditorInstance(enemy.gameObject);
                enemy.Initialize(this, i);
                allEnemies[i] = enemy;
                freeIndices.Push(i);
            }
        }

        /// <summary>
        /// Does nothing once the pool is built; otherwise it prefers adopting existing children
        /// over cloning new ones.
        /// </summary>
        public void EnsureInitialized(int poolSize) {
            if (allEnemies != null && freeIndices != null) {
                return;
            }

            if (TryRebindExistingChildren()) {
                return;
            }

            Initialize(poolSize);
        }

        
        public void DespawnAll(){
            if (allEnemies == null) return;

            // Creates the stack if it is missing, so the Clear below never runs on null.
            EnsureFreeIndices();
            for (int i = 0; i < allEnemies.Length; ++i){
                if (allEnemies[i] != null) allEnemies[i].Deactivate();
            }
            
            // The list and stack are reset directly, so afterwards every slot is free, whatever
            // Deactivate did to them.
            activeEnemies.Clear();
            freeIndices.Clear();
            for (int i = allEnemies.Length - 1; i >= 0; --i){
                freeIndices.Push(i);
            }
        }

        public EnemyController Spawn(
            Vector3 position,
            Transform player,
            ProjectilePool enemyProjectilePool,
            StageTimelineData stageData,
            bool bossMode = false,
            float hpOverride = -1f,
            float fireIntervalOverride = -1f,
            bool useCustomPattern = false,
            BossData.PatternShotConfig customPattern = default,
            BossData.MobSpawnSetting.MobAttackElement[] customAttackElements = null,
            bool loopCustomAttackElements = false,
            Sprite nonBossSpriteOverride = null,
            BossData.MobMoveConfig nonBossMoveConfig = default,
            float nonBossScaleMultiplier = 1f,
            float hitRadiusOverride = -1f,
            bool useNonBossSpriteTint = false,
            Color nonBossSpriteTint = default)
        {
            // Returns null when the pool was never built or every slot is in use.
            EnsureFreeIndices();
            if (freeIndices == null) return null;
            if (freeIndices.Count == 0) return null;

            int index = freeIndices.Pop();
            EnemyController enemy = allEnemies[index];
            // The enemy takes the position it is about to fill at the end of the list.
            enemy.ActiveIndex = activeEnemies.Count;
            activeEnemies.Add(enemy);
            enemy.Activate(position, player, enemyProjectilePool, stageData, bossMode, hpOverride, fireIntervalOverride,
                useCustomPattern, customPattern, customAttackElements, loopCustomAttackElements,
                nonBossSpriteOverride, nonBossMoveConfig, nonBossScaleMultiplier, hitRadiusOverride,
                useNonBossSpriteTint, nonBossSpriteTint);
            return enemy;
        }

        public void Release(EnemyController enemy)
        {
            // A negative ActiveIndex skips the list removal, but the slot is still pushed back
            // below.
            int index = enemy.ActiveIndex;

            if (index >= 0)
            {
                int foundIndex;
                if (index < activeEnemies.Count && ReferenceEquals(activeEnemies[index], enemy)) {
                    foundIndex = index;
                } else {
                    // If the stored position is stale, a linear search finds the enemy instead.
                    foundIndex = activeEnemies.IndexOf(enemy);
                }

                if (foundIndex >= 0) {
                    // Swap-remove: for [A,B,C], releasing A moves C to 0 and sets its ActiveIndex
                    // to 0, giving [C,B]. Releasing the last entry just removes it.
                    int last = activeEnemies.Count - 1;
                    EnemyController lastEnemy = activeEnemies[last];
                    activeEnemies[foundIndex] = lastEnemy;
                    lastEnemy.ActiveIndex = foundIndex;
                    activeEnemies.RemoveAt(last);
                }

                enemy.ActiveIndex = -1;
            }

            if (freeIndices != null) {
                freeIndices.Push(enemy.PoolIndex);
            }
        }

        public void Tick(float deltaTime){
            // Runs backward, so if an enemy is released during its own tick, the entry swapped
            // into slot i has already been ticked and nothing is skipped.
            for (int i = activeEnemies.Count - 1; i >= 0; i--){
                activeEnemies[i].ManualTick(deltaTime);
            }
        }

        /// <summary>
        /// Rebuilds the stack only when enemies exist but the stack does not. It skips null slots
        /// and treats every other slot as free.
        /// </summary>
        private void EnsureFreeIndices() {
            if (allEnemies == null || freeIndices != null) {
                return;
            }

            freeIndices = new Stack<int>(allEnemies.Length);
            for (int i = allEnemies.Length - 1; i >= 0; i--) {
                if (allEnemies[i] != null) {
                    freeIndices.Push(i);
                }
            }
        }

        private bool TryRebindExistingChildren() {
            if (allEnemies != null && allEnemies.Length > 0) {
                return true;
            }

            // Includes inactive children. Slots follow the order the search returns.
            EnemyController[] existing = GetComponentsInChildren<EnemyController>(true);
            if (existing == null || existing.Length == 0) {
                return false;
            }

            allEnemies = new EnemyController[existing.Length];
            freeIndices = new Stack<int>(existing.Length);
            activeEnemies.Clear();
            activeEnemies.Capacity = Mathf.Max(activeEnemies.Capacity, existing.Length);
            for (int i = existing.Length - 1; i >= 0; i--){
                EnemyController enemy = existing[i];
                ConfigureEditorInstance(enemy.gameObject);
                enemy.Initialize(this, i);
                allEnemies[i] = enemy;
                freeIndices.Push(i);
            }
            return true;
        }

        /// <summary>
        /// In edit mode, marks pooled objects DontSaveInEditor so they are not written into the
        /// scene. In play mode it does nothing.
        /// </summary>
        private static void ConfigureEditorInstance(GameObject obj){
            if (Application.isPlaying || obj == null) {
                return;
            }

            obj.hideFlags |= HideFlags.DontSaveInEditor;
        }
    }
}
