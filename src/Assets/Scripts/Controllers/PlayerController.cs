/*
 * Moves the player inside the stage play area from settings-mapped input and fires pooled shots on
 * a cooldown. Initialize must run before Tick, because Tick and Fire read the stage data and
 * projectile pool without null checks. The setters let the caller apply bonus damage, a shot
 * sprite and a slow-down multiplier. ResetRun restores position, cooldown, focus and speed for
 * each run, but keeps the damage bonus and shot visual.
 */
using Game.Data;
using Game.Systems;
using UnityEngine;

namespace Game.Controllers
{
    public sealed class PlayerController : MonoBehaviour
    {
        [SerializeField] private Transform shotOrigin;
        [Header("SFX")]
        [SerializeField] private SfxCueId shotSfxCue = SfxCueId.PlayerShot;

        private StageTimelineData stageTimelineData;
        private ProjectilePool playerProjectilePool;
        private float shotCooldown;
        private float shotDamageAdd;
        private Sprite shotSprite;
        private float shotVisualWorldSize;
        private float moveSpeedMultiplier = 1f;
        private SpriteRenderer spriteRenderer;
        /// <summary>
        /// Captured in Initialize so it can be restored whenever the play-area mask is inactive.
        /// </summary>
        private SpriteMaskInteraction defaultMaskInteraction;

        public Vector3 Position => transform.position;
        public bool IsFocusing { get; private set; }

        public void Initialize(StageTimelineData stageData, ProjectilePool playerBullets)
        {
            stageTimelineData = stageData;
            playerProjectilePool = playerBullets;
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer != null)
            {
                defaultMaskInteraction = spriteRenderer.maskInteraction;
                ApplyMaskInteraction();
            }
        }

        public void SetShotDamageAdd(float addValue)
        {
            shotDamageAdd = Mathf.Max(0f, addValue);
        }

        public void SetShotVisual(Sprite sprite, float visualWorldSize)
        {
            shotSprite = sprite;
            shotVisualWorldSize = Mathf.Max(0f, visualWorldSize);
        }

        public void SetMoveSpeedMultiplier(float multiplier)
        {
            // Clamped to 0.05 to 1, so it can only slow the player and never freeze them; for
            // example, 0 becomes 0.05.
            moveSpeedMultiplier = Mathf.Clamp(multiplier, 0.05f, 1f);
        }

        public void ResetRun(Vector3 startPosition)
        {
            transform.position = startPosition;
            shotCooldown = 0f;
            IsFocusing = false;
            moveSpeedMultiplier = 1f;
            // The static mask flag is read only here and in Initialize, so a change mid-run takes
            // effect at the next reset.
            ApplyMaskInteraction();
        }

        public void Tick(float deltaTime)
        {
            shotCooldown = Mathf.Max(0f, shotCooldown - deltaTime);

            float horizontal = GameSettingsState.GetHorizontalInput();
            float vertical = GameSettingsState.GetVerticalInput();
            IsFocusing = GameSettingsState.IsFocusHeld();

            Vector2 move = new(horizontal, vertical);
            // Normalised only above length 1. Diagonals are not faster, for example (1,1) becomes
            // about (0.707, 0.707), and partial analog input keeps its smaller magnitude.
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }

            float speed = (IsFocusing ? stageTimelineData.PlayerFocusMoveSpeed : stageTimelineData.PlayerMoveSpeed) * moveSpeedMultiplier;

            Vector3 next = transform.position;
            next += new Vector3(move.x, move.y, 0f) * (speed * deltaTime);

            // Clamping happens after the move, so the player slides along an edge instead of
            // stopping.
            next.x = Mathf.Clamp(next.x, stageTimelineData.PlayAreaXMin, stageTimelineData.PlayAreaXMax);
            next.y = Mathf.Clamp(next.y, stageTimelineData.PlayAreaYMin, stageTimelineData.PlayAreaYMax);

            transform.position = next;

            if (GameSettingsState.IsAttackHeld() && shotCooldown <= 0f)
            {
                // At most one shot fires per Tick. The cooldown is floored at 0, so this sets it
                // to exactly one interval.
                shotCooldown += stageTimelineData.PlayerShotInterval;
                Fire();
            }
        }

        private void Fire()
        {
            SfxDirector.Play(shotSfxCue);
            // Falls back to the player's own position when no muzzle transform is assigned.
            Vector3 origin = shotOrigin == null ? transform.position : shotOrigin.position;
            Vector3 velocity = Vector3.up * stageTimelineData.PlayerShotSpeed;
            playerProjectilePool.Spawn(
                origin,
                velocity,
                ProjectileOwner.Player,
                stageTimelineData.PlayerShotDamage + shotDamageAdd,
                stageTimelineData.PlayerProjectileLifetimeSeconds,
                visualProfile: null,
                scaleMultiplier: 1f,
                spriteOverride: shotSprite,
                spriteWorldSize: shotVisualWorldSize);
        }

        private void ApplyMaskInteraction()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            spriteRenderer.maskInteraction = PooledProjectile.PlayAreaVisualMaskActive
                ? SpriteMaskInteraction.VisibleInsideMask
                : defaultMaskInteraction;
        }
    }
}
