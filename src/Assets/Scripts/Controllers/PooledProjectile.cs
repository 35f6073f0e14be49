/*
 * A pooled bullet whose motion, lifetime, visuals and hit tests are driven by an outside caller
 * rather than by Unity's own update loop. Initialize runs once per instance. It captures the
 * renderer's default sprite, color, mask mode and scale, then disables the object. Activate resets
 * every per-shot field and applies visuals; the optional Configure calls must come after it,
 * because Activate wipes their settings. Each ManualTick advances either the orbit hold or free
 * motion, then updates rotation, and deactivates the bullet once it leaves the given bounds or
 * reaches its lifetime. Deactivate restores the defaults and returns the bullet to its pool.
 */
using Game.Data;
using Game.Systems;
using UnityEngine;

namespace Game.Controllers
{
    public sealed class PooledProjectile : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance, but read only in ApplyMaskInteraction during Activate, so a
        /// change affects bullets activated afterwards, not those already in flight.
        /// </summary>
        private static bool s_playAreaVisualMaskActive;

        private ProjectilePool ownerPool;
        private Vector3 velocity;
        private float moveSpeed;
        private float maxLifetime;
        private float age;
        private bool active;
        /// <summary>
        /// Scales the time step for movement and the orbit countdown, but not for age or rotation.
        /// The setter clamps it to 0.05–1, and it is reset to 1 on both activate and deactivate.
        /// </summary>
        private float hitCancelMoveSpeedMultiplier = 1f;
        private bool curvingHomingEnabled;
        private float curvingTurnRateDegPerSec;
        private Transform curvingHomingTarget;
        private bool delayedOrbitEnabled;
        private Transform delayedOrbitCenter;
        private Vector3 delayedOrbitOffset;
        private float delayedLaunchRemaining;
        private Transform delayedLaunchTarget;
        private float delayedLaunchSpeed;
        private SfxPlaybackSpec delayedLaunchSfx;
        private SfxCueId delayedLaunchSfxCue;
        private bool accelerationEnabled;
        private Vector3 acceleration;
        private bool sineWaveEnabled;
        private float sineWaveAmplitude;
        private float sineWaveFrequency;
        private float sineWavePhaseRadians;
        /// <summary>
        /// The perpendicular offset applied on the previous tick. TickMotion subtracts it to
        /// recover the straight-line path before advancing.
        /// </summary>
        private Vector3 sineWaveOffset;
        /// <summary>
        /// The visual directions record the actual per-tick motion and acceleration, including the
        /// sine wobble, so rotation follows the drawn path rather than only the base velocity.
        /// </summary>
        private Vector3 visualMotionDirection;
        private bool hasVisualMotionDirection;
        private Vector3 visualAccelerationDirection;
        private bool hasVisualAccelerationDirection;

        private SpriteRenderer spriteRenderer;
        private Sprite defaultSprite;
        private Color defaultColor;
        private Vector3 defaultScale;
        private SpriteMaskInteraction defaultMaskInteraction;

        private BulletVisualProfile activeVisualProfile;
        private Sprite activeSpriteOverride;
        private float activeSpriteWorldSize;
        private float activeScaleMultiplier = 1f;
        private BulletVisualProfile.OrientationMode activeOrientationMode;
        private float orientationOffsetDegrees;
        private float spinDegreesPerSecond;
        private float currentSpinAngleDegrees;

        public int PoolIndex { get; private set; }
        public int ActiveIndex { get; set; }
        public ProjectileOwner Owner { get; private set; }
        public float Damage { get; private set; }
        /// <summary>
        /// A bullet without a profile can always be cleared.
        /// </summary>
        public bool CanBeClearedByIai => activeVisualProfile == null || activeVisualProfile.CanBeClearedByIai;
        public bool IsActive => active;

        public static bool PlayAreaVisualMaskActive => s_playAreaVisualMaskActive;

        public static void SetPlayAreaVisualMaskActive(bool active)
        {
            s_playAreaVisualMaskActive = active;
        }

        /// <summary>
        /// Must run before Activate. The sprite, color, mask mode and scale captured here become
        /// the baseline that ApplyVisual and RestoreDefaultVisual fall back to.
        /// </summary>
        public void Initialize(ProjectilePool pool, int poolIndex)
        {
            ownerPool = pool;
            PoolIndex = poolIndex;
            ActiveIndex = -1;
            active = false;

            // A missing SpriteRenderer is tolerated, because every visual step checks for null.
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer != null)
            {
                defaultSprite = spriteRenderer.sprite;
                defaultColor = spriteRenderer.color;
                defaultMaskInteraction = spriteRenderer.maskInteraction;
            }

            defaultScale = transform.localScale;
            gameObject.SetActive(false);
        }

        public void Activate(
            Vector3 position,
            Vector3 nextVelocity,
            ProjectileOwner owner,
            float damage,
            float lifetime,
            BulletVisualProfile visualProfile = null,
            float scaleMultiplier = 1f,
            Sprite spriteOverride = null,
            float spriteWorldSize = 0f)
        {
            transform.position = position;
            velocity = nextVelocity;
            // moveSpeed is the speed that homing keeps while it only changes direction.
            moveSpeed = velocity.magnitude;
            hitCancelMoveSpeedMultiplier = 1f;
            Owner = owner;
            Damage = damage;
            maxLifetime = lifetime;
            age = 0f;
            active = true;
            curvingHomingEnabled = false;
            curvingTurnRateDegPerSec = 0f;
            curvingHomingTarget = null;
            delayedOrbitEnabled = false;
            delayedOrbitCenter = null;
            delayedOrbitOffset = Vector3.zero;
            delayedLaunchRemaining = 0f;
            delayedLaunchTarget = null;
            delayedLaunchSpeed = 0f;
            delayedLaunchSfx = default;
            delayedLaunchSfxCue = SfxCueId.None;
            accelerationEnabled = false;
            acceleration = Vector3.zero;
            sineWaveEnabled = false;
            sineWaveAmplitude = 0f;
            sineWaveFrequency = 0f;
            sineWavePhaseRadians = 0f;
            sineWaveOffset = Vector3.zero;
            visualMotionDirection = Vector3.zero;
            hasVisualMotionDirection = false;
            visualAccelerationDirection = Vector3.zero;
            hasVisualAccelerationDirection = false;
            activeVisualProfile = visualProfile;
            activeSpriteOverride = spriteOverride;
            activeSpriteWorldSize = Mathf.Max(0f, spriteWorldSize);
            // Floored at 0.01 so a zero or negative multiplier cannot collapse or mirror the
            // sprite.
            activeScaleMultiplier = Mathf.Max(0.01f, scaleMultiplier);
            activeOrientationMode = visualProfile == null ? BulletVisualProfile.OrientationMode.FollowVelocity : visualProfile.Orientation;
            orientationOffsetDegrees = visualProfile == null ? 0f : visualProfile.OrientationOffsetDegrees;
            spinDegreesPerSecond = visualProfile == null ? 0f : visualProfile.SpinDegreesPerSecond;
            currentSpinAngleDegrees = orientationOffsetDegrees;

            // Sprite, mask and rotation are all set before the object is enabled, so it appears
            // with its final look in one step.
            ApplyVisual(visualProfile, activeScaleMultiplier, activeSpriteOverride, activeSpriteWorldSize);
            ApplyMaskInteraction();
            InitializeOrientation();
            gameObject.SetActive(true);
        }

        public void ManualTick(float deltaTime, float despawnXMin, float despawnXMax, float despawnYMin, float despawnYMax)
        {
            if (!active)
            {
                return;
            }

            age += deltaTime;

            // While orbiting, free motion (homing, acceleration and sine wave) is skipped
            // entirely; TickDelayedOrbit switches back by clearing delayedOrbitEnabled.
            if (delayedOrbitEnabled)
            {
                TickDelayedOrbit(deltaTime);
            }
            else
            {
                TickMotion(deltaTime);
            }

            UpdateOrientation(deltaTime);

            var x = transform.position.x;
            var y = transform.position.y;

            // Bounds are inclusive, so a bullet exactly on a bound stays alive. Age uses raw
            // deltaTime, so the hit-cancel slowdown does not extend the lifetime. Example: with
            // lifetime 2 and deltaTime 0.5, the bullet deactivates on the fourth tick.
            if (x < despawnXMin || x > despawnXMax || y < despawnYMin || y > despawnYMax || age >= maxLifetime)
            {
                Deactivate();
            }
        }

        public void Deactivate()
        {
            // The guard makes repeated calls release the bullet to the pool only once.
            if (!active)
            {
                return;
            }

            active = false;
            hitCancelMoveSpeedMultiplier = 1f;
            gameObject.SetActive(false);
            RestoreDefaultVisual();
            ownerPool.Release(this);
        }

        public void SetHitCancelMoveSpeedMultiplier(float multiplier)
        {
            // A bullet can be slowed to 5 percent, but never stopped or sped up beyond normal.
            hitCancelMoveSpeedMultiplier = Mathf.Clamp(multiplier, 0.05f, 1f);
        }

        public float SqrDistanceToPosition(Vector2 point)
        {
            return ((Vector2)transform.position - point).sqrMagnitude;
        }

        public bool IntersectsCircle(Vector2 circleCenter, float circleRadius)
        {
            // Without a profile, the bullet counts as a single point at its position.
            var profile = activeVisualProfile;
            if (profile == null)
            {
                return SqrDistanceToPosition(circleCenter) <= circleRadius * circleRadius;
            }

            // When ScaleHitShapeWithVisual is set, hit sizes follow the absolute world scale.
            // Circles and capsules need a single scale, so they use the larger axis. The hit
            // offset is scaled and rotated with the bullet before being added to its position.
            var scaleX = profile.ScaleHitShapeWithVisual ? Mathf.Abs(transform.lossyScale.x) : 1f;
            var scaleY = profile.ScaleHitShapeWithVisual ? Mathf.Abs(transform.lossyScale.y) : 1f;
            var uniformScale = Mathf.Max(scaleX, scaleY);
            var worldRotation = transform.eulerAngles.z;
            var hitOrigin = (Vector2)transform.position + Rotate(profile.HitOffset * new Vector2(scaleX, scaleY), worldRotation);

            switch (profile.HitShape)
            {
                case BulletVisualProfile.HitShapeType.Box:
                    return IntersectsBoxCircle(hitOrigin, profile, scaleX, scaleY, worldRotation, circleCenter, circleRadius);
                case BulletVisualProfile.HitShapeType.Capsule:
                    return IntersectsCapsuleCircle(hitOrigin, profile, uniformScale, worldRotation, circleCenter, circleRadius);
                default:
                    // Circles overlap when their center distance is within the sum of their radii.
                    // Example: a profile radius of 0.1 at scale 2 against a 0.3 circle hits within
                    // 0.5.
                    var radius = profile.CircleRadius * uniformScale + circleRadius;
                    var delta = hitOrigin - circleCenter;
                    return delta.sqrMagnitude <= radius * radius;
            }
        }

        public bool IntersectsCapsule(Vector2 capsuleStart, Vector2 capsuleEnd, float capsuleRadius)
        {
            // Treats the capsule as 13 evenly spaced circles from start to end (t = 0, 1/12, …, 1)
            // and reports a hit on the first one that overlaps.
            const int sampleCount = 13;
            for (var i = 0; i < sampleCount; i++)
            {
                var t = i / (float)(sampleCount - 1);
                var point = Vector2.Lerp(capsuleStart, capsuleEnd, t);
                if (IntersectsCircle(point, capsuleRadius))
                {
                    return true;
                }
            }

            return false;
        }

        public void DebugDrawHitbox(Color color, float duration = 0f)
        {
            if (!active)
            {
                return;
            }

            // Repeats the geometry used by IntersectsCircle and its helpers so the drawn outline
            // matches what collisions test. A bullet without a profile has no size, so it draws a
            // small cross instead.
            var profile = activeVisualProfile;
            if (profile == null)
            {
                DebugHitboxDrawer.DrawCross(transform.position, 0.04f, color, duration);
                return;
            }

            var scaleX = profile.ScaleHitShapeWithVisual ? Mathf.Abs(transform.lossyScale.x) : 1f;
            var scaleY = profile.ScaleHitShapeWithVisual ? Mathf.Abs(transform.lossyScale.y) : 1f;
            var uniformScale = Mathf.Max(scaleX, scaleY);
            var worldRotation = transform.eulerAngles.z;
            var hitOrigin = (Vector2)transform.position + Rotate(profile.HitOffset * new Vector2(scaleX, scaleY), worldRotation);

            switch (profile.HitShape)
            {
                case BulletVisualProfile.HitShapeType.Box:
                    var boxSize = profile.BoxSize;
                    boxSize.x = Mathf.Max(0.01f, boxSize.x) * scaleX;
                    boxSize.y = Mathf.Max(0.01f, boxSize.y) * scaleY;
                    DebugHitboxDrawer.DrawBox(hitOrigin, boxSize, worldRotation + profile.BoxRotationDegrees, color, duration);
                    break;
                case BulletVisualProfile.HitShapeType.Capsule:
                    // Same capsule derivation as IntersectsCapsuleCircle.
                    var radius = Mathf.Max(0.01f, profile.CapsuleRadius) * uniformScale;
                    var length = Mathf.Max(radius * 2f, profile.CapsuleLength * uniformScale);
                    var halfSegment = Mathf.Max(0f, length * 0.5f - radius);
                    var normalizedAxis = Rotate(
                        profile.HitCapsuleAxis == BulletVisualProfile.CapsuleAxis.Horizontal ? Vector2.right : Vector2.up,
                        worldRotation + profile.CapsuleRotationDegrees).normalized;
                    DebugHitboxDrawer.DrawCapsule(hitOrigin, normalizedAxis, halfSegment, radius, color, duration);
                    break;
                default:
                    // Floored at 0.01 so a zero radius still draws a visible circle.
                    var circleRadius = Mathf.Max(0.01f, profile.CircleRadius * uniformScale);
                    DebugHitboxDrawer.DrawCircle(hitOrigin, circleRadius, color, duration);
                    break;
            }
        }

        public void ConfigureCurvingHoming(Transform target, float turnRateDegPerSec)
        {
            curvingHomingTarget = target;
            curvingTurnRateDegPerSec = Mathf.Max(0f, turnRateDegPerSec);
            // Homing is active only with a target and a positive turn rate; a null target or a
            // zero rate turns it off.
            curvingHomingEnabled = curvingHomingTarget != null && curvingTurnRateDegPerSec > 0f;
        }

        public void ConfigureDelayedOrbitLaunch(Transform center, Vector3 localOffset, float delaySeconds, Transform target, float launchSpeed)
        {
            // The call is ignored if center or target is missing or the speed is not positive,
            // leaving normal motion. Otherwise the bullet snaps to its orbit spot, stops, loses
            // any homing and clears its launch sound, so the sound overloads must be called after
            // this.
            if (center == null || target == null || launchSpeed <= 0f)
            {
                return;
            }

            delayedOrbitEnabled = true;
            delayedOrbitCenter = center;
            delayedOrbitOffset = localOffset;
            delayedLaunchRemaining = Mathf.Max(0f, delaySeconds);
            delayedLaunchTarget = target;
            delayedLaunchSpeed = launchSpeed;
            delayedLaunchSfx = default;
            delayedLaunchSfxCue = SfxCueId.None;
            transform.position = delayedOrbitCenter.position + delayedOrbitOffset;
            velocity = Vector3.zero;
            moveSpeed = delayedLaunchSpeed;
            curvingHomingEnabled = false;
        }

        public void ConfigureDelayedOrbitLaunchSfx(SfxCueId cue)
        {
            delayedLaunchSfxCue = cue;
        }

        /// <summary>
        /// At launch, a configured spec takes precedence and the cue is used only as a fallback.
        /// Either one is played only by TickDelayedOrbit.
        /// </summary>
        public void ConfigureDelayedOrbitLaunchSfx(SfxPlaybackSpec spec, SfxCueId fallbackCue)
        {
            delayedLaunchSfx = spec;
            delayedLaunchSfxCue = fallbackCue;
        }

        public void ConfigureAcceleration(Vector3 accelerationPerSec)
        {
            acceleration = accelerationPerSec;
            // An acceleration shorter than 0.01 (0.0001 squared) counts as none.
            accelerationEnabled = accelerationPerSec.sqrMagnitude > 0.0001f;
        }

        public void ConfigureSineWave(float amplitude, float frequency, float phaseDegrees)
        {
            sineWaveAmplitude = Mathf.Max(0f, amplitude);
            // Frequency is in cycles per second and floored at 0.1. A zero amplitude disables the
            // wave. Clearing the offset makes the current position the start of the straight-line
            // path.
            sineWaveFrequency = Mathf.Max(0.1f, frequency);
            sineWavePhaseRadians = phaseDegrees * Mathf.Deg2Rad;
            sineWaveOffset = Vector3.zero;
            sineWaveEnabled = sineWaveAmplitude > 0f;
        }

        private void TickMotion(float deltaTime)
        {
            // Each tick runs in order: homing turns the velocity, acceleration changes it, then
            // the position advances, optionally with a sine offset. All of these use the
            // hit-cancel-scaled step.
            var scaledDeltaTime = deltaTime * hitCancelMoveSpeedMultiplier;

            if (curvingHomingEnabled && curvingHomingTarget != null)
            {
                var toTarget = (curvingHomingTarget.position - transform.position).normalized;
                if (toTarget.sqrMagnitude > 0.0001f)
                {
                    // RotateTowards with a magnitude delta of 0 only turns the direction, by at
                    // most turnRate × dt; for example, 90°/s over 0.1 s turns at most 9°. The
                    // speed is then restored from moveSpeed.
                    var maxTurnRadians = curvingTurnRateDegPerSec * Mathf.Deg2Rad * scaledDeltaTime;
                    var nextDirection = Vector3.RotateTowards(velocity.normalized, toTarget, maxTurnRadians, 0f);
                    velocity = nextDirection * moveSpeed;
                }
            }

            if (accelerationEnabled)
            {
                velocity += acceleration * scaledDeltaTime;
                // Speed is recomputed so that later homing keeps the accelerated speed.
                moveSpeed = velocity.magnitude;
                visualAccelerationDirection = acceleration;
                hasVisualAccelerationDirection = acceleration.sqrMagnitude > 0.0001f;
            }
            else
            {
                visualAccelerationDirection = Vector3.zero;
                hasVisualAccelerationDirection = false;
            }

            if (!sineWaveEnabled)
            {
                var displacement = velocity * scaledDeltaTime;
                transform.position += displacement;
                visualMotionDirection = displacement;
                hasVisualMotionDirection = displacement.sqrMagnitude > 0.0001f;
                return;
            }

            // Recovers the straight-line center by removing last tick's offset, advances it by
            // velocity, then adds a fresh perpendicular offset of amplitude·sin(phase). The phase
            // comes from total age, so the wave follows time alive rather than distance travelled.
            var baseCenter = transform.position - sineWaveOffset;
            baseCenter += velocity * scaledDeltaTime;

            // If velocity is zero, forward falls back to down so the normal stays defined. The
            // normal is forward turned 90 degrees counterclockwise.
            var forward = velocity.sqrMagnitude > 0.0001f ? velocity.normalized : Vector3.down;
            var normal = new Vector3(-forward.y, forward.x, 0f);
            var omega = sineWaveFrequency * Mathf.PI * 2f;
            var phase = age * omega + sineWavePhaseRadians;
            var sine = Mathf.Sin(phase);
            var cos = Mathf.Cos(phase);
            var offsetMagnitude = sine * sineWaveAmplitude;
            sineWaveOffset = normal * offsetMagnitude;
            transform.position = baseCenter + sineWaveOffset;
            // The motion direction is the time derivative of position: velocity plus
            // normal·A·ω·cos. The next lines replace the acceleration direction with the second
            // derivative, −A·ω²·sin. Example: A = 0.5 at 1 Hz and phase 0 adds a sideways speed of
            // 0.5·2π ≈ 3.14.
            visualMotionDirection = velocity + (normal * (cos * sineWaveAmplitude * omega));
            hasVisualMotionDirection = visualMotionDirection.sqrMagnitude > 0.0001f;
            visualAccelerationDirection = normal * (-sine * sineWaveAmplitude * omega * omega);
            hasVisualAccelerationDirection = visualAccelerationDirection.sqrMagnitude > 0.0001f;
        }

        private void TickDelayedOrbit(float deltaTime)
        {
            // Re-pins the bullet to center plus offset every tick so it follows a moving center.
            // The countdown uses hit-cancel-scaled time. When the delay ends, it plays the launch
            // sound once and aims at the target, and free motion takes over from the next tick.
            if (delayedOrbitCenter != null)
            {
                transform.position = delayedOrbitCenter.position + delayedOrbitOffset;
            }

            delayedLaunchRemaining -= deltaTime * hitCancelMoveSpeedMultiplier;
            if (delayedLaunchRemaining > 0f)
            {
                return;
            }

            delayedOrbitEnabled = false;

            if (delayedLaunchSfx.IsConfigured)
            {
                SfxDirector.Play(delayedLaunchSfx);
            }
            else if (delayedLaunchSfxCue != SfxCueId.None)
            {
                SfxDirector.Play(delayedLaunchSfxCue);
            }

            // A missing target, or one sitting on the bullet, falls back to launching straight
            // down.
            var launchDirection = delayedLaunchTarget == null
                ? Vector3.down
                : (delayedLaunchTarget.position - transform.position).normalized;

            if (launchDirection.sqrMagnitude <= 0.0001f)
            {
                launchDirection = Vector3.down;
            }

            velocity = launchDirection * delayedLaunchSpeed;
            moveSpeed = delayedLaunchSpeed;
        }

        private void InitializeOrientation()
        {
            // Sets the starting rotation. FollowAcceleration snaps straight to its target angle
            // here, and Fixed is never updated after this.
            switch (activeOrientationMode)
            {
                case BulletVisualProfile.OrientationMode.SpinOnly:
                    currentSpinAngleDegrees = orientationOffsetDegrees;
                    ApplyRotation(currentSpinAngleDegrees);
                    break;
                case BulletVisualProfile.OrientationMode.Fixed:
                    ApplyRotation(orientationOffsetDegrees);
                    break;
                case BulletVisualProfile.OrientationMode.FollowAcceleration:
                    ApplyFollowAccelerationOrientation(0f, snap: true);
                    break;
                default:
                    ApplyFollowVelocityOrientation();
                    break;
            }
        }

        private void UpdateOrientation(float deltaTime)
        {
            // Uses unscaled deltaTime, so spin keeps its full rate while movement is slowed.
            switch (activeOrientationMode)
            {
                case BulletVisualProfile.OrientationMode.SpinOnly:
                    currentSpinAngleDegrees += spinDegreesPerSecond * deltaTime;
                    ApplyRotation(currentSpinAngleDegrees);
                    break;
                case BulletVisualProfile.OrientationMode.FollowAcceleration:
                    ApplyFollowAccelerationOrientation(deltaTime, snap: false);
                    break;
                case BulletVisualProfile.OrientationMode.Fixed:
                    break;
                default:
                    ApplyFollowVelocityOrientation();
                    break;
            }
        }

        private void ApplyFollowVelocityOrientation()
        {
            var direction = (Vector2)(hasVisualMotionDirection ? visualMotionDirection : velocity);
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            // Angles are measured from straight down, so 0 means moving down; moving right gives
            // +90°.
            var angle = Vector2.SignedAngle(Vector2.down, direction.normalized) + orientationOffsetDegrees;
            ApplyRotation(angle);
        }

        private void ApplyFollowAccelerationOrientation(float deltaTime, bool snap)
        {
            // Prefers the tracked visual acceleration, then the configured acceleration, then
            // falls back to the motion direction when both are negligible.
            var direction = (Vector2)(hasVisualAccelerationDirection ? visualAccelerationDirection : acceleration);
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = hasVisualMotionDirection ? visualMotionDirection : velocity;
            }

            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            var targetAngle = Vector2.SignedAngle(Vector2.down, direction.normalized) + orientationOffsetDegrees;
            if (snap)
            {
                ApplyRotation(targetAngle);
                return;
            }

            // In this mode, spinDegreesPerSecond is the turn rate toward the target angle, and a
            // zero or negative rate freezes the angle after the first snap. Example: 180°/s over
            // 0.1 s turns 18° per tick, the shorter way round.
            var maxDeltaDegrees = Mathf.Max(0f, spinDegreesPerSecond) * Mathf.Max(0f, deltaTime);
            var currentAngle = transform.eulerAngles.z;
            var nextAngle = maxDeltaDegrees <= 0f
                ? currentAngle
                : Mathf.MoveTowardsAngle(currentAngle, targetAngle, maxDeltaDegrees);
            ApplyRotation(nextAngle);
        }

        private void ApplyRotation(float zDegrees)
        {
            transform.rotation = Quaternion.Euler(0f, 0f, zDegrees);
        }

        private static bool IntersectsBoxCircle(
            Vector2 boxCenter,
            BulletVisualProfile profile,
            float scaleX,
            float scaleY,
            float worldRotation,
            Vector2 circleCenter,
            float circleRadius)
        {
            // Moves the circle center into the box's unrotated frame and clamps it to the box to
            // find the nearest point, then compares that distance with the radius. A center inside
            // the box is at distance zero, so it counts as a hit.
            var boxSize = profile.BoxSize;
            boxSize.x = Mathf.Max(0.01f, boxSize.x) * scaleX;
            boxSize.y = Mathf.Max(0.01f, boxSize.y) * scaleY;

            var halfSize = boxSize * 0.5f;
            var totalRotation = worldRotation + profile.BoxRotationDegrees;
            var localCircleCenter = Rotate(circleCenter - boxCenter, -totalRotation);
            var closestPoint = new Vector2(
                Mathf.Clamp(localCircleCenter.x, -halfSize.x, halfSize.x),
                Mathf.Clamp(localCircleCenter.y, -halfSize.y, halfSize.y));

            return (localCircleCenter - closestPoint).sqrMagnitude <= circleRadius * circleRadius;
        }

        private static bool IntersectsCapsuleCircle(
            Vector2 capsuleCenter,
            BulletVisualProfile profile,
            float uniformScale,
            float worldRotation,
            Vector2 circleCenter,
            float circleRadius)
        {
            var radius = Mathf.Max(0.01f, profile.CapsuleRadius) * uniformScale;
            // Length is floored at twice the radius so halfSegment, the distance from the center
            // to each cap center, is never negative. Example: radius 0.1 and length 0.5 give
            // halfSegment 0.15.
            var length = Mathf.Max(radius * 2f, profile.CapsuleLength * uniformScale);
            var halfSegment = Mathf.Max(0f, length * 0.5f - radius);
            var axis = Rotate(
                profile.HitCapsuleAxis == BulletVisualProfile.CapsuleAxis.Horizontal ? Vector2.right : Vector2.up,
                worldRotation + profile.CapsuleRotationDegrees).normalized;

            var segmentOffset = axis * halfSegment;
            var segmentStart = capsuleCenter - segmentOffset;
            var segmentEnd = capsuleCenter + segmentOffset;
            var sqrDistance = DistancePointToSegmentSqr(circleCenter, segmentStart, segmentEnd);
            var combinedRadius = radius + circleRadius;
            return sqrDistance <= combinedRadius * combinedRadius;
        }

        private static float DistancePointToSegmentSqr(Vector2 point, Vector2 a, Vector2 b)
        {
            // Projects the point onto the segment, clamping t to 0..1 so it snaps to the nearer
            // endpoint. A near-zero segment is treated as the single point a.
            var segment = b - a;
            var segmentLengthSqr = segment.sqrMagnitude;
            if (segmentLengthSqr <= Mathf.Epsilon)
            {
                return (point - a).sqrMagnitude;
            }

            var t = Vector2.Dot(point - a, segment) / segmentLengthSqr;
            t = Mathf.Clamp01(t);
            var projection = a + segment * t;
            return (point - projection).sqrMagnitude;
        }

        private static Vector2 Rotate(Vector2 value, float degrees)
        {
            // Same counterclockwise rotation as DebugHitboxDrawer.Rotate.
            var radians = degrees * Mathf.Deg2Rad;
            var sin = Mathf.Sin(radians);
            var cos = Mathf.Cos(radians);
            return new Vector2(value.x * cos - value.y * sin, value.x * sin + value.y * cos);
        }

        private void ApplyVisual(
            BulletVisualProfile visualProfile,
            float scaleMultiplier,
            Sprite spriteOverride,
            float spriteWorldSize)
        {
            // A profile takes precedence over a sprite override. An override without a profile is
            // drawn in white and sized by CalculateSpriteOverrideScale. With neither, the captured
            // defaults are used, scaled by the multiplier.
            if (spriteRenderer == null)
            {
                return;
            }

            if (visualProfile == null)
            {
                if (spriteOverride != null)
                {
                    spriteRenderer.sprite = spriteOverride;
                    spriteRenderer.color = Color.white;
                    transform.localScale = CalculateSpriteOverrideScale(spriteOverride, spriteWorldSize, scaleMultiplier);
                    return;
                }

                spriteRenderer.sprite = defaultSprite;
                spriteRenderer.color = defaultColor;
                transform.localScale = defaultScale * scaleMultiplier;
                return;
            }

            spriteRenderer.sprite = visualProfile.Sprite != null ? visualProfile.Sprite : defaultSprite;
            spriteRenderer.color = visualProfile.Color;
            transform.localScale = defaultScale * (visualProfile.Scale * scaleMultiplier);
        }

        private void ApplyMaskInteraction()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            // Clips bullets to the play-area mask when the static flag is set; otherwise keeps the
            // prefab's own setting.
            spriteRenderer.maskInteraction = s_playAreaVisualMaskActive
                ? SpriteMaskInteraction.VisibleInsideMask
                : defaultMaskInteraction;
        }

        private void RestoreDefaultVisual()
        {
            // Clears all visual and rotation state so the next Activate starts fresh, and so a
            // pooled bullet reports no profile.
            if (spriteRenderer != null)
            {
                spriteRenderer.sprite = defaultSprite;
                spriteRenderer.color = defaultColor;
                spriteRenderer.maskInteraction = defaultMaskInteraction;
            }

            transform.localScale = defaultScale;
            activeVisualProfile = null;
            activeSpriteOverride = null;
            activeSpriteWorldSize = 0f;
            activeScaleMultiplier = 1f;
            activeOrientationMode = BulletVisualProfile.OrientationMode.FollowVelocity;
            orientationOffsetDegrees = 0f;
            spinDegreesPerSecond = 0f;
            currentSpinAngleDegrees = 0f;
            visualMotionDirection = Vector3.zero;
            hasVisualMotionDirection = false;
            visualAccelerationDirection = Vector3.zero;
            hasVisualAccelerationDirection = false;
        }

        private Vector3 CalculateSpriteOverrideScale(Sprite sprite, float spriteWorldSize, float scaleMultiplier)
        {
            // Scales uniformly so the sprite's larger side spans spriteWorldSize world units; for
            // example, a 0.5×0.25 sprite with size 1 gets scale 2 before the multiplier. A missing
            // sprite, a missing size or a degenerate size falls back to the default scale.
            if (sprite == null || spriteWorldSize <= 0f)
            {
                return defaultScale * scaleMultiplier;
            }

            var bounds = sprite.bounds.size;
            var maxSpriteDimension = Mathf.Max(bounds.x, bounds.y);
            if (maxSpriteDimension <= 0.0001f)
            {
                return defaultScale * scaleMultiplier;
            }

            var scale = spriteWorldSize / maxSpriteDimension;
            return new Vector3(scale, scale, 1f) * scaleMultiplier;
        }

    }
}
