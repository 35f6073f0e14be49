/*
 * Manages a ring of support bits that orbit the player, absorb hits and fire at enemies.
 * Initialize creates an inactive root once. Bind supplies the player, pools, config and sprites,
 * and ResetRun grows the object arrays to the purchased count and reactivates every purchased
 * slot. Tick then advances the orbit, repositions the active bits and fires from each of them on a
 * cooldown. TryConsumeBit removes one bit per hit until RestoreAll or the next ResetRun. The three
 * parallel arrays share indices and are only replaced together, in EnsureCapacity.
 */
using System.Collections.Generic;
using Game.Controllers;
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// プレイヤー周囲を回る支援ビットの表示、補充、管理、発射を受け持つ。
    /// </summary>
    public sealed class PlayerBitSystem
    {
        /// <summary>
        /// Squared-distance threshold below which a bit counts as sitting on its target; it then
        /// fires straight up instead of normalizing a near-zero vector.
        /// </summary>
        private const float MinDirectionSqrMagnitude = 0.0001f;

        /// <summary>
        /// Parent of every bit object; it is created inactive and shown only while at least one bit
        /// is purchased.
        /// </summary>
        private GameObject root;
        private GameObject[] bitObjects;
        private SpriteRenderer[] renderers;
        /// <summary>
        /// Per-slot flag for whether that bit is currently alive; slots at or above
        /// purchasedBitCount stay false after RestoreAll.
        /// </summary>
        private bool[] activeBits;
        /// <summary>
        /// purchasedBitCount sets how many slots are laid out and fired from; activeBitCount counts
        /// the ones still alive and drops by one per consumed hit.
        /// </summary>
        private int purchasedBitCount;
        private int activeBitCount;
        /// <summary>
        /// Shared orbit phase in degrees; each bit adds its own fixed offset on top of it.
        /// </summary>
        private float orbitAngleDegrees;
        private float shotCooldownSeconds;
        private Transform playerTransform;
        private ProjectilePool playerProjectilePool;
        private EnemyPool enemyPool;
        private BalanceConfig balanceConfig;
        /// <summary>
        /// configuredBitSprite comes from Bind and takes priority over the lazily generated
        /// fallback held in bitSprite.
        /// </summary>
        private Sprite configuredBitSprite;
        private Sprite bitShotSprite;
        private Sprite bitSprite;

        /// <summary>現在購入済みのビット個数。</summary>
        public int PurchasedBitCount => purchasedBitCount;

        /// <summary>現在存在しているビット個数。</summary>
        public int ActiveBitCount => activeBitCount;

        /// <summary>プレイヤー下のランタイム親を生成する。</summary>
        /// <param name="parent">支援ビットの親。</param>
        public void Initialize(Transform parent)
        {
            // Repeated calls keep the existing root and arrays.
            if (root != null)
            {
                return;
            }

            root = new GameObject("PlayerBits");
            root.SetActive(false);

            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }

            // Empty arrays let RestoreAll and EnsureCapacity run before any bit is bought.
            bitObjects = new GameObject[0];
            renderers = new SpriteRenderer[0];
            activeBits = new bool[0];
        }

        /// <summary>周回開始時に設定とプレイヤー参照を再取得する。</summary>
        /// <param name="player">軌道中心。</param>
        /// <param name="playerProjectiles">支援ビット発射先。</param>
        /// <param name="enemies">攻撃対象取得元。</param>
        /// <param name="config">バランス設定。</param>
        public void Bind(Transform player, ProjectilePool playerProjectiles, EnemyPool enemies, BalanceConfig config, Sprite visualSprite = null, Sprite supportShotSprite = null)
        {
            playerTransform = player;
            playerProjectilePool = playerProjectiles;
            enemyPool = enemies;
            balanceConfig = config;
            configuredBitSprite = visualSprite;
            bitShotSprite = supportShotSprite;
            // Re-skins bits that already exist, so a changed sprite or size setting applies
            // without recreating them.
            ApplyVisualSettingsToExistingBits();
        }

        /// <summary>周回開始時に購入済みビットを回復する。</summary>
        /// <param name="bitCount">購入済み個数。</param>
        public void ResetRun(int bitCount)
        {
            // Negative counts are treated as zero; when EnsureCapacity must create new bits, it
            // needs the root from Initialize.
            purchasedBitCount = Mathf.Max(0, bitCount);
            EnsureCapacity(purchasedBitCount);
            RestoreAll();
            // Orbit and cooldown restart at zero, so the first Tick with bits fires immediately.
            orbitAngleDegrees = 0f;
            shotCooldownSeconds = 0f;
            // Places the bits around the player right away instead of waiting for the first Tick.
            UpdateVisuals();
        }

        /// <summary>全ビットを非表示にし、購入数と存在数を0にする。</summary>
        public void HideAll()
        {
            // Objects and arrays are kept, so a later ResetRun can reuse them.
            purchasedBitCount = 0;
            activeBitCount = 0;

            if (root != null)
            {
                root.SetActive(false);
            }

            if (bitObjects == null)
            {
                return;
            }

            for (int i = 0; i < bitObjects.Length; i++)
            {
                if (bitObjects[i] != null)
                {
                    bitObjects[i].SetActive(false);
                }

                if (activeBits != null && i < activeBits.Length)
                {
                    activeBits[i] = false;
                }
            }
        }

        /// <summary>軌道移動と支援射撃を進行する。</summary>
        /// <param name="deltaTime">前フレームからの経過秒数。</param>
        public void Tick(float deltaTime)
        {
            // Nothing orbits or fires once every bit has been consumed.
            if (activeBitCount <= 0 || playerTransform == null || balanceConfig == null)
            {
                return;
            }

            orbitAngleDegrees += balanceConfig.PlayerBitOrbitSpeedDegreesPerSecond * deltaTime;

            // A single subtraction per call keeps the angle bounded at normal frame times.
            if (orbitAngleDegrees >= 360f)
            {
                orbitAngleDegrees -= 360f;
            }

            UpdateVisuals();

            // The cooldown carries over instead of resetting: with a 0.5 s interval and a cooldown
            // of -0.1, the next value is 0.4. Only one volley fires per Tick, even after a long
            // frame.
            shotCooldownSeconds -= deltaTime;

            if (shotCooldownSeconds > 0f)
            {
                return;
            }

            shotCooldownSeconds += balanceConfig.PlayerBitShotIntervalSeconds;
            FireSupportShots();
        }

        /// <summary>被弾時に表示中のビットを1個消費する。</summary>
        /// <returns>消費した場合はtrue。</returns>
        public bool TryConsumeBit()
        {
            if (activeBitCount <= 0 || activeBits == null)
            {
                return false;
            }

            // Scans from the highest slot, so hits remove the most recently added bits first.
            for (int i = activeBits.Length - 1; i >= 0; i--)
            {
                if (!activeBits[i])
                {
                    continue;
                }

                activeBits[i] = false;
                activeBitCount--;

                if (bitObjects != null && i < bitObjects.Length && bitObjects[i] != null)
                {
                    bitObjects[i].SetActive(false);
                }

                return true;
            }

            return false;
        }

        /// <summary>消費済みのビットを購入済み個数まで表示状態へ戻す。</summary>
        public void RestoreAll()
        {
            // Every purchased bit comes back, however many were consumed.
            activeBitCount = purchasedBitCount;

            if (root != null)
            {
                root.SetActive(purchasedBitCount > 0);
            }

            // Slots beyond the purchased count are switched off, so a lower count hides the extra
            // objects.
            for (int i = 0; i < activeBits.Length; i++)
            {
                bool active = i < purchasedBitCount;
                activeBits[i] = active;

                if (bitObjects[i] != null)
                {
                    bitObjects[i].SetActive(active);
                }
            }
        }

        private void EnsureCapacity(int capacity)
        {
            // Arrays only grow; a smaller capacity keeps the existing objects for reuse.
            if (capacity <= 0)
            {
                return;
            }

            if (bitObjects != null && bitObjects.Length >= capacity)
            {
                return;
            }

            int oldCapacity = bitObjects == null ? 0 : bitObjects.Length;
            GameObject[] newBitObjects = new GameObject[capacity];
            SpriteRenderer[] newRenderers = new SpriteRenderer[capacity];
            bool[] newActiveBits = new bool[capacity];

            // Existing objects and flags are copied by index, so live bits keep their slot.
            for (int i = 0; i < oldCapacity; i++)
            {
                newBitObjects[i] = bitObjects[i];
                newRenderers[i] = renderers[i];
                newActiveBits[i] = activeBits[i];
            }

            for (int i = oldCapacity; i < capacity; i++)
            {
                CreateBitObject(i, newBitObjects, newRenderers);
            }

            bitObjects = newBitObjects;
            renderers = newRenderers;
            activeBits = newActiveBits;
        }

        private void CreateBitObject(int index, GameObject[] objects, SpriteRenderer[] spriteRenderers)
        {
            var bitObject = new GameObject($"PlayerBit_{index + 1}");
            // Needs the root from Initialize; bits are local children and so inherit its active
            // state.
            bitObject.transform.SetParent(root.transform, false);

            var renderer = bitObject.AddComponent<SpriteRenderer>();
            renderer.sprite = GetOrCreateBitSprite();
            renderer.color = Color.white;
            renderer.sortingOrder = 24;
            ApplyBitScale(bitObject.transform, renderer.sprite);
            // New bits start hidden until RestoreAll marks their slot active.
            bitObject.SetActive(false);

            objects[index] = bitObject;
            spriteRenderers[index] = renderer;
        }

        private Sprite GetOrCreateBitSprite()
        {
            if (configuredBitSprite != null)
            {
                return configuredBitSprite;
            }

            if (bitSprite != null)
            {
                return bitSprite;
            }

            // Fallback art: a 16x16 texture where pixel centers within 4 px of the middle are
            // white, those within 6.5 px form a translucent cyan ring, and the rest are
            // transparent.
            const int size = 16;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            var clear = new Color(0f, 0f, 0f, 0f);
            var core = Color.white;
            var ring = new Color(0.45f, 0.95f, 1f, 0.85f);
            var center = new Vector2(7.5f, 7.5f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float radius = Vector2.Distance(new Vector2(x, y), center);
                    texture.SetPixel(x, y, radius <= 4f ? core : radius <= 6.5f ? ring : clear);
                }
            }

            // Uploads without mipmaps and drops the CPU-side copy, since the pixels are never read
            // again.
            texture.Apply(false, true);
            // At 16 pixels per unit the sprite is one world unit wide, so ApplyBitScale can use
            // the configured size directly.
            bitSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                16f);
            return bitSprite;
        }

        private void ApplyVisualSettingsToExistingBits()
        {
            if (renderers == null)
            {
                return;
            }

            // Resolved once, so all bits share the same sprite.
            var sprite = GetOrCreateBitSprite();

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].sprite = sprite;
                    ApplyBitScale(renderers[i].transform, sprite);
                }
            }
        }

        private void ApplyBitScale(Transform bitTransform, Sprite sprite)
        {
            if (bitTransform == null)
            {
                return;
            }

            // Example: with no config, the one-unit fallback sprite gets scale 0.18 / 1 = 0.18,
            // while a two-unit sprite would get 0.09.
            float targetWorldSize = balanceConfig == null ? 0.18f : Mathf.Max(0.02f, balanceConfig.PlayerBitVisualWorldSize);
            float spriteMaxSize = 1f;

            if (sprite != null)
            {
                Vector3 size = sprite.bounds.size;
                spriteMaxSize = Mathf.Max(size.x, size.y);
            }

            // A zero-size sprite falls back to using the target size itself as the scale.
            float scale = spriteMaxSize <= 0.0001f ? targetWorldSize : targetWorldSize / spriteMaxSize;
            bitTransform.localScale = new Vector3(scale, scale, 1f);
        }

        private void UpdateVisuals()
        {
            if (playerTransform == null || bitObjects == null || purchasedBitCount <= 0)
            {
                return;
            }

            float radius = Mathf.Max(0.1f, balanceConfig.PlayerBitOrbitRadius);
            // Spacing uses the purchased count, so consumed bits leave gaps instead of the others
            // spreading out; three bits sit 120 degrees apart.
            float step = 360f / Mathf.Max(1, purchasedBitCount);
            Vector3 origin = playerTransform.position;

            for (int i = 0; i < purchasedBitCount; i++)
            {
                GameObject bitObject = bitObjects[i];

                if (bitObject == null)
                {
                    continue;
                }

                bool shouldBeActive = activeBits[i];

                // Only toggles when the state differs, so SetActive is not called on every frame.
                if (bitObject.activeSelf != shouldBeActive)
                {
                    bitObject.SetActive(shouldBeActive);
                }

                if (!shouldBeActive)
                {
                    continue;
                }

                // Example: with the orbit at 30 degrees and three bits, slot 2 sits at 30 + 240 =
                // 270 degrees, directly below the player.
                float angle = (orbitAngleDegrees + step * i) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius;
                bitObject.transform.position = origin + offset;
            }
        }

        private void FireSupportShots()
        {
            if (playerProjectilePool == null || balanceConfig == null)
            {
                return;
            }

            // One target is chosen per volley, and every active bit aims at it from its own
            // position.
            EnemyController target = FindTarget();

            if (target == null)
            {
                return;
            }

            Vector3 targetPosition = target.transform.position;

            for (int i = 0; i < purchasedBitCount; i++)
            {
                if (!activeBits[i] || bitObjects[i] == null)
                {
                    continue;
                }

                Vector3 origin = bitObjects[i].transform.position;
                Vector3 direction = targetPosition - origin;

                if (direction.sqrMagnitude <= MinDirectionSqrMagnitude)
                {
                    direction = Vector3.up;
                }
                else
                {
                    direction.Normalize();
                }

                // Speed, damage, lifetime and shot size come from the config; the optional shot
                // sprite set in Bind is passed through.
                playerProjectilePool.Spawn(
                    origin,
                    direction * balanceConfig.PlayerBitShotSpeed,
                    ProjectileOwner.Player,
                    balanceConfig.PlayerBitShotDamage,
                    balanceConfig.PlayerBitProjectileLifetimeSeconds,
                    spriteOverride: bitShotSprite,
                    spriteWorldSize: balanceConfig.PlayerBitShotVisualWorldSize);
            }
        }

        private EnemyController FindTarget()
        {
            if (enemyPool == null || playerTransform == null)
            {
                return null;
            }

            IReadOnlyList<EnemyController> enemies = enemyPool.ActiveEnemies;
            EnemyController nearest = null;
            float nearestScore = float.MaxValue;
            // Distance is measured from the player, not from each bit.
            Vector3 origin = playerTransform.position;

            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyController enemy = enemies[i];

                if (enemy == null || !enemy.IsActive)
                {
                    continue;
                }

                float score = (enemy.transform.position - origin).sqrMagnitude;

                // Quartering the squared distance is like halving the distance: a boss 4 units
                // away scores 4 and beats a normal enemy 3 units away, which scores 9.
                if (enemy.IsBossMode)
                {
                    score *= 0.25f;
                }

                // The strict comparison keeps the earliest enemy in the list when scores tie.
                if (score < nearestScore)
                {
                    nearest = enemy;
                    nearestScore = score;
                }
            }

            return nearest;
        }
    }
}
