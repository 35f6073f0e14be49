/*
 * Keeps a fixed set of PooledProjectile instances under this object and hands them out without
 * allocating. Slots live in allProjectiles by pool index, and free slots sit on the freeIndices
 * stack. Live projectiles sit in activeItems, and each one stores its list position in ActiveIndex
 * so Release can remove it by swapping with the last entry. Initialize or EnsureInitialized must
 * run before Spawn, and both first try to adopt projectile children already under the object. Tick
 * drives the active projectiles each frame, and Release returns one to the free stack.
 */
using UnityEngine;

namespace Game.Controllers
{
    public sealed class ProjectilePool : MonoBehaviour
    {
        [SerializeField] private PooledProjectile projectilePrefab;
        /// <summary>
        /// Live projectiles in spawn order, until a removal swaps the last one into the gap; for
        /// each entry, ActiveIndex equals its position here.
        /// </summary>
        private readonly System.Collections.Generic.List<PooledProjectile> activeItems = new System.Collections.Generic.List<PooledProjectile>(256);

        /// <summary>
        /// Indexed by pool index: slot i holds the projectile initialised with index i, and slot
        /// order does not change after the pool is built.
        /// </summary>
        private PooledProjectile[] allProjectiles;
        /// <summary>
        /// Pool indices not in use; right after a build, popping yields the lowest index first
        /// because indices are pushed in descending order.
        /// </summary>
        private System.Collections.Generic.Stack<int> freeIndices;

        public int PoolSize => allProjectiles != null ? allProjectiles.Length : 0;

        public System.Collections.Generic.List<PooledProjectile> ActiveItems => activeItems;

        /// <summary>
        /// Builds poolSize new instances only when there is no non-empty pool and no
        /// PooledProjectile child to adopt; otherwise the existing set is kept and poolSize is
        /// ignored, so a later call with a different size does not resize.
        /// </summary>
        public void Initialize(int poolSize)
        {
            if (TryRebindExistingChildren())
            {
                return;
            }

            Clear();

            allProjectiles = new PooledProjectile[poolSize];
            freeIndices = new System.Collections.Generic.Stack<int>(poolSize);
            activeItems.Capacity = Mathf.Max(activeItems.Capacity, poolSize);

            // Counting down while pushing leaves index 0 on top of the stack, so with poolSize 3
            // the first three Spawn calls return slots 0, 1 and 2.
            for (int i = poolSize - 1; i >= 0; i--)
            {
                PooledProjectile instance = Instantiate(projectilePrefab, transform);
                ConfigureEditorInstance(instance.gameObject);
                instance.Initialize(this, i);
                allProjectiles[i] = instance;
                freeIndices.Push(i);
            }
        }

        /// <summary>
        /// Returns at once when both structures already exist; otherwise it tries adoption of
        /// children and only then a fresh build.
        /// </summary>
        public void EnsureInitialized(int poolSize)
        {
            if (allProjectiles != null && freeIndices != null)
            {
                return;
            }

            if (TryRebindExistingChildren())
            {
                return;
            }

            Initialize(poolSize);
        }

        /// <summary>
        /// Only drops references; the instances stay as children, so the next Initialize adopts
        /// them again through TryRebindExistingChildren instead of creating more.
        /// </summary>
        public void Clear()
        {
            activeItems.Clear();
            allProjectiles = null;
            freeIndices = null;
        }

        /// <summary>
        /// Deactivates each non-null slot, then rebuilds the bookkeeping from scratch, so whatever
        /// Deactivate did to activeItems or freeIndices is replaced by an all-free state.
        /// </summary>
        public void DespawnAll()
        {
            if (allProjectiles == null)
            {
                return;
            }

            EnsureFreeIndices();

            for (int i = 0; i < allProjectiles.Length; i++)
            {
                if (allProjectiles[i] != null)
                {
                    allProjectiles[i].Deactivate();
                }
            }

            activeItems.Clear();
            freeIndices.Clear();
            // Pushed in descending order so slot 0 is handed out first again, as after Initialize.
            for (int i = allProjectiles.Length - 1; i >= 0; i--)
            {
                freeIndices.Push(i);
            }
        }

        /// <summary>
        /// Returns null when no free slot is left, so callers must check the result;
        /// EnsureFreeIndices first recovers the stack if only the array exists.
        /// </summary>
        public PooledProjectile Spawn(Vector3 position, Vector3 velocity, ProjectileOwner owner, float damage, float lifetime, Game.Data.BulletVisualProfile visualProfile = null, float scaleMultiplier = 1f, Sprite spriteOverride = null, float spriteWorldSize = 0f)
        {
            EnsureFreeIndices();

            if (freeIndices == null || freeIndices.Count == 0)
            {
                return null;
            }

            int index = freeIndices.Pop();
            PooledProjectile projectile = allProjectiles[index];
            // Set before Add so it equals the new entry's position: with 4 active items the
            // projectile gets ActiveIndex 4 and lands at activeItems[4].
            projectile.ActiveIndex = activeItems.Count;
            activeItems.Add(projectile);
            projectile.Activate(position, velocity, owner, damage, lifetime, visualProfile, scaleMultiplier, spriteOverride, spriteWorldSize);
            return projectile;
        }

        /// <summary>
        /// Removes in constant time by swapping with the last entry. Example: with active [A, B,
        /// C], releasing A moves C into slot 0, sets C.ActiveIndex to 0 and drops the last slot,
        /// leaving [C, B]; releasing the last item simply removes it.
        /// </summary>
        public void Release(PooledProjectile projectile)
        {
            int activeIndex = projectile.ActiveIndex;
            if (activeIndex >= 0)
            {
                int removeIndex;
                // The stored index is trusted only when it still points at this exact projectile;
                // otherwise a linear IndexOf search finds it.
                if (activeIndex < activeItems.Count && ReferenceEquals(activeItems[activeIndex], projectile))
                {
                    removeIndex = activeIndex;
                }
                else
                {
                    removeIndex = activeItems.IndexOf(projectile);
                }

                if (removeIndex >= 0)
                {
                    int lastIndex = activeItems.Count - 1;
                    PooledProjectile last = activeItems[lastIndex];
                    activeItems[removeIndex] = last;
                    last.ActiveIndex = removeIndex;
                    activeItems.RemoveAt(lastIndex);
                }

                // -1 marks the projectile as absent from the active list.
                projectile.ActiveIndex = -1;
            }

            // The null-conditional skips the push after Clear, when no stack exists.
            freeIndices?.Push(projectile.PoolIndex);
        }

        /// <summary>
        /// Walks backwards so that, if a projectile's tick releases it, the item swapped into slot
        /// i comes from a later index already ticked this frame and no unvisited item is skipped.
        /// </summary>
        public void Tick(float deltaTime, float despawnXMin, float despawnXMax, float despawnYMin, float despawnYMax)
        {
            for (int i = activeItems.Count - 1; i >= 0; i--)
            {
                activeItems[i].ManualTick(deltaTime, despawnXMin, despawnXMax, despawnYMin, despawnYMax);
            }
        }

        /// <summary>
        /// Rebuilds a missing stack from the array, leaving out null slots so Spawn does not pop an
        /// empty slot.
        /// </summary>
        private void EnsureFreeIndices()
        {
            if (allProjectiles == null || freeIndices != null)
            {
                return;
            }

            freeIndices = new System.Collections.Generic.Stack<int>(allProjectiles.Length);
            for (int i = allProjectiles.Length - 1; i >= 0; i--)
            {
                if (allProjectiles[i] != null)
                {
                    freeIndices.Push(i);
                }
            }
        }

        /// <summary>
        /// Returns true when a non-empty pool already exists or when PooledProjectile components
        /// are found on this object or its children, inactive ones included; found components are
        /// renumbered by their position in the returned array.
        /// </summary>
        private bool TryRebindExistingChildren()
        {
            if (allProjectiles != null && allProjectiles.Length > 0)
            {
                return true;
            }

            PooledProjectile[] childProjectiles = GetComponentsInChildren<PooledProjectile>(true);
            if (childProjectiles == null || childProjectiles.Length == 0)
            {
                return false;
            }

            allProjectiles = new PooledProjectile[childProjectiles.Length];
            freeIndices = new System.Collections.Generic.Stack<int>(childProjectiles.Length);
            activeItems.Clear();
            activeItems.Capacity = Mathf.Max(activeItems.Capacity, childProjectiles.Length);

            for (int i = childProjectiles.Length - 1; i >= 0; i--)
            {
                PooledProjectile projectile = childProjectiles[i];
                ConfigureEditorInstance(projectile.gameObject);
                projectile.Initialize(this, i);
                allProjectiles[i] = projectile;
                freeIndices.Push(i);
            }

            return true;
        }

        /// <summary>
        /// Outside play mode, adds DontSaveInEditor so instances created in the editor are not
        /// written into the saved scene; in play mode it does nothing.
        /// </summary>
        private static void ConfigureEditorInstance(GameObject obj)
        {
            if (Application.isPlaying || obj == null)
            {
                return;
            }

            obj.hideFlags |= HideFlags.DontSaveInEditor;
        }
    }
}
