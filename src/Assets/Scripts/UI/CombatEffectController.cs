/*
 * Plays short effects from a fixed pool of SpriteRenderer objects that share one soft white circle
 * sprite built at runtime. Each public Play method works out positions, velocities, scales,
 * rotations and colours, then calls Spawn. Spawn takes a slot from AcquireIndex and stores that
 * effect's data at the same index across parallel arrays. Update advances each active slot: it
 * waits out an optional start delay, interpolates scale, rotation and colour by age over duration,
 * moves the slot by its velocity (relative to a followed Transform when one is set), and frees the
 * slot when the duration ends. Awake builds the sprite before the pool because every pooled
 * renderer is given that sprite.
 */
using UnityEngine;

namespace Game.UI
{
    /// <summary>
    /// 被弾・敵撃破・ボス撃破・ボス弾消滅の短いエフェクトを、最初に確保した Sprite Renderer から再生する簡易プール。
    /// ランタイムで生成した白い円形スプライトとスケール・移動・フェードだけを使う。
    /// </summary>
    public sealed class CombatEffectController : MonoBehaviour
    {
        /// <summary>
        /// PlayIaiSlash uses these values: 15 blade frames sweep from -45 to 225 degrees. Each
        /// frame starts 0.009 s after the previous one and lasts 0.08 s. Blade length and thickness
        /// are fractions of the clear radius.
        /// </summary>
        public const int IaiSlashFrameCount = 15;
        public const float IaiSlashStartAngleDegrees = -45f;
        public const float IaiSlashEndAngleDegrees = 225f;
        public const float IaiSlashFrameDelaySeconds = 0.009f;
        public const float IaiSlashFrameDurationSeconds = 0.08f;
        public const float IaiSlashBladeLengthRadiusFactor = 1.12f;
        public const float IaiSlashBladeThicknessRadiusFactor = 0.14f;
        public const float IaiSlashCollisionRadiusFactor = 0.09f;

        [Header("Pool")]
        [SerializeField] private int poolSize = 96;
        [SerializeField] private int sortingOrder = 180;

        /// <summary>
        /// All per-slot arrays have the pool's length, and one index refers to the same effect in
        /// every array.
        /// </summary>
        private Transform[] effectTransforms;
        private SpriteRenderer[] effectRenderers;
        private bool[] activeFlags;
        private float[] startDelays;
        private float[] ages;
        private float[] durations;
        private Vector3[] startScales;
        private Vector3[] endScales;
        private Vector3[] velocities;
        private float[] startRotations;
        private float[] endRotations;
        private Transform[] followTargets;
        private Vector3[] followOffsets;
        private Color[] startColors;
        private Color[] endColors;
        /// <summary>
        /// Cursor where AcquireIndex starts its search for a free slot.
        /// </summary>
        private int nextIndex;
        private Sprite whiteSprite;

        private void Awake()
        {
            BuildSprite();
            BuildPool();
        }

        private void OnDestroy()
        {
            // The texture and sprite are created at runtime rather than loaded from assets, so
            // they are destroyed here along with the controller.
            if (whiteSprite != null)
            {
                Destroy(whiteSprite.texture);
                Destroy(whiteSprite);
            }
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;

            for (int i = 0; i < effectTransforms.Length; i++)
            {
                if (!activeFlags[i])
                {
                    continue;
                }

                // The position follows the target before the delay check, so a delayed, still
                // hidden slot keeps tracking its target.
                Transform target = followTargets[i];
                if (target != null)
                {
                    effectTransforms[i].position = target.position + followOffsets[i];
                }

                // When the delay runs out, age resets to 0 and the renderer turns on. The same
                // frame then goes on to advance the age by the full deltaTime.
                float remainingDelay = startDelays[i];
                if (remainingDelay > 0f)
                {
                    remainingDelay -= deltaTime;
                    startDelays[i] = remainingDelay;
                    if (remainingDelay > 0f)
                    {
                        continue;
                    }

                    ages[i] = 0f;
                    effectRenderers[i].enabled = true;
                }

                float nextAge = ages[i] + deltaTime;
                float duration = durations[i];
                // A slot ends as soon as its age would reach the duration, so a frame at progress
                // 1 is never drawn.
                if (nextAge >= duration)
                {
                    Deactivate(i);
                    continue;
                }

                ages[i] = nextAge;
                // Spawn keeps durations at 0.01 or more, so the fallback to 1 only guards against
                // a zero duration.
                float progress = duration > 0f ? nextAge / duration : 1f;
                if (target != null)
                {
                    // With a target, velocity builds up in the offset, so the drift is measured
                    // from the moving target rather than from world space.
                    followOffsets[i] += velocities[i] * deltaTime;
                    effectTransforms[i].position = target.position + followOffsets[i];
                }
                else
                {
                    effectTransforms[i].position += velocities[i] * deltaTime;
                }
                effectTransforms[i].localScale = Vector3.Lerp(startScales[i], endScales[i], progress);
                float angle = Mathf.Lerp(startRotations[i], endRotations[i], progress);
                effectTransforms[i].rotation = Quaternion.Euler(0f, 0f, angle);

                effectRenderers[i].color = Color.Lerp(startColors[i], endColors[i], progress);
            }
        }

        /// <summary>かすり時の短い火花を再生する</summary>
        public void PlayGraze(Vector3 playerPosition, Vector3 bulletPosition)
        {
            // If the two points coincide, the direction falls back to straight up so the division
            // below is safe.
            Vector3 dir = bulletPosition - playerPosition;
            float len = dir.magnitude;
            if (len <= 0.0001f)
            {
                dir = Vector3.up;
                len = 1f;
            }
            dir /= len;
            // The tangent is the direction turned 90° in the XY plane, and sparks fly mainly along
            // it. For i = 0 to 4, side alternates +, −, +, −, + and along is 0.8, 0.92, 1.04,
            // 1.16, 1.28.
            Vector3 tangent = new Vector3(-dir.y, dir.x, 0f);
            Vector3 contact = (playerPosition + bulletPosition) * 0.5f;
            Color paleYellow = new Color(1f, 0.95f, 0.45f, 1f);
            Color orange = new Color(1f, 0.45f, 0.15f, 0.85f);
            Color fade = new Color(1f, 0.2f, 0.05f, 0f);

            for (int i = 0; i < 5; i++)
            {
                float side = (i % 2 == 0 ? 1f : -1f);
                float along = 0.8f + i * 0.12f;
                float jitter = Random.Range(-0.24f, 0.24f);
                Vector3 velocity = (tangent * side * along + dir * jitter) * Random.Range(1.35f, 2.2f);
                float sparkDuration = Random.Range(0.12f, 0.2f);
                float sparkScale = Random.Range(0.04f, 0.07f);
                // Sparks shrink to 0.015. Only the first spark is pale yellow and the rest are
                // orange.
                Spawn(contact, velocity, sparkScale, 0.015f, sparkDuration, i == 0 ? paleYellow : orange, fade);
            }
        }

        /// <summary>居合浄化の瞬間に枠の外接円へ向かう高品質な斬撃演出を再生する</summary>
        public void PlayIaiSlash(Vector3 clearCenter, float clearRadius)
        {
            PlayIaiSlash(clearCenter, clearRadius, clearCenter);
        }

        /// <summary>居合浄化の斬撃を指定位置から浄化枠の外接円へ向けて再生する</summary>
        public void PlayIaiSlash(Vector3 clearCenter, float clearRadius, Vector3 bladeRoot)
        {
            PlayIaiSlash(clearCenter, clearRadius, bladeRoot, null);
        }

        /// <summary>追従中のプレイヤー位置から居合浄化の斬撃を再生する</summary>
        public void PlayIaiSlash(Vector3 clearCenter, float clearRadius, Transform followTarget, Vector3 clearOffset)
        {
            // With a target, the blade starts at the target's current position and the clear
            // centre is that position plus clearOffset. With a null target, the blade starts at
            // clearCenter and the clear centre becomes clearCenter plus clearOffset.
            Vector3 bladeRoot = followTarget != null ? followTarget.position : clearCenter;
            PlayIaiSlash(bladeRoot + clearOffset, clearRadius, bladeRoot, followTarget);
        }

        private void PlayIaiSlash(Vector3 clearCenter, float clearRadius, Vector3 bladeRoot, Transform followTarget)
        {
            // Radius is at least 0.1, so a zero or negative radius still produces a visible
            // effect.
            float radius = Mathf.Max(0.1f, clearRadius);
            Color baseCyan = new Color(0.25f, 0.95f, 1f, 0.34f);
            Color fade = new Color(0.25f, 0.95f, 1f, 0f);
            Color hotCyan = new Color(0.65f, 1f, 1f, 0.82f);
            Color whiteHot = new Color(1f, 1f, 1f, 0.95f);
            Color afterimage = new Color(0.2f, 0.85f, 1f, 0.36f);
            Color afterimageFade = new Color(0.3f, 0.9f, 1f, 0f);

            // 13 trail pieces lie 22.5° apart from -45 to 225 degrees, at 0.64 × radius from the
            // centre. Each is turned to the tangent (+90°) and swings 16° over its 0.14 s life.
            for (int i = 0; i < 13; i++)
            {
                float t = i / 12f;
                float startDeg = Mathf.Lerp(IaiSlashStartAngleDegrees, IaiSlashEndAngleDegrees, t);
                float trailRad = startDeg * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(trailRad), Mathf.Sin(trailRad), 0f);
                Vector3 trailCenter = clearCenter + outward * radius * 0.64f;
                float tangentAngle = startDeg + 90f;
                SpawnSlash(trailCenter, outward * 0.35f, radius * 0.46f, radius * 0.18f, 0.14f, tangentAngle - 8f, tangentAngle + 8f, baseCyan, fade, followTarget);
            }

            for (int frameIndex = 0; frameIndex < IaiSlashFrameCount; frameIndex++)
            {
                // t steps by 1/14, so blade angles are about 19.3° apart. The last frame starts
                // after 14 × 0.009 = 0.126 s.
                float t = frameIndex / (float)(IaiSlashFrameCount - 1);
                float displayedEndAngle = Mathf.Lerp(IaiSlashStartAngleDegrees, IaiSlashEndAngleDegrees, t);
                float delay = frameIndex * IaiSlashFrameDelaySeconds;
                // Frames 12, 13 and 14 are white-hot. Of the earlier frames, those divisible by 3
                // are hot cyan and the rest are afterimage colour.
                Color bladeColor = frameIndex >= IaiSlashFrameCount - 3 ? whiteHot : (frameIndex % 3 == 0 ? hotCyan : afterimage);
                SpawnRadialSlash(bladeRoot, displayedEndAngle, radius * IaiSlashBladeLengthRadiusFactor, radius * IaiSlashBladeThicknessRadiusFactor, IaiSlashFrameDurationSeconds, delay, bladeColor, afterimageFade, followTarget);
            }

            for (int i = 0; i < 22; i++)
            {
                float t = i / 21f;
                float angle = Mathf.Lerp(-38f, 218f, t) * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                // Because 7 and 22 share no factor, i × 7 mod 22 gives each value from 0 to 21
                // exactly once, which scatters the distances. For example, i = 1, 2, 3, 4 give 7,
                // 14, 21, 6 (out of 21).
                float edgeT = (i * 7 % 22) / 21f;
                float distance = Mathf.Lerp(radius * 0.28f, radius * 0.76f, edgeT);
                Vector3 pos = clearCenter + outward * distance;
                // Every fifth particle, starting at i = 0, is drawn larger.
                float scale = i % 5 == 0 ? radius * 0.08f : radius * 0.048f;
                Spawn(pos, outward * 1.25f, scale, radius * 0.012f, 0.18f, hotCyan, afterimageFade, followTarget);
            }
        }

        /// <summary>雑魚撃破の小爆発を再生する</summary>
        public void PlayEnemyDown(Vector3 position)
        {
            // Two blobs: one drifts up and shrinks slightly, the other drifts down while growing.
            Spawn(position, new Vector3(0f, 0.4f, 0f), 0.26f, 0.18f, 0.6f, new Color(1f, 0.8f, 0.25f, 0.95f), new Color(1f, 0.35f, 0.1f, 0f));
            Spawn(position, new Vector3(0f, -0.25f, 0f), 0.22f, 0.36f, 0.45f, new Color(1f, 0.45f, 0.2f, 0.7f), new Color(1f, 0.2f, 0.1f, 0f));
        }

        /// <summary>プレイヤー被弾時に拡散する赤紫の火花を再生する</summary>
        public void PlayPlayerDown(Vector3 position)
        {
            for (int i = 0; i < 8; i++)
            {
                // Eight sparks 45° apart move outward at speed 1.2 and shrink from 0.32 to 0.08. A
                // central glow then grows from 0.24 to 0.7.
                float angle = i * Mathf.PI * 0.25f;
                Vector3 velocity = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 1.2f;
                Spawn(position, velocity, 0.32f, 0.08f, 0.5f, new Color(1f, 0.35f, 0.35f, 1f), new Color(1f, 0.1f, 0.1f, 0f));
            }
            Spawn(position, Vector3.zero, 0.24f, 0.7f, 0.42f, new Color(1f, 0.7f, 0.35f, 0.85f), new Color(1f, 0.2f, 0.2f, 0f));
        }

        /// <summary>ダメージ開始時の斬撃と赤い衝撃波を再生する</summary>
        public void PlayPlayerHitStart(Vector3 position)
        {
            Color hotWhite = new Color(1f, 0.96f, 0.88f, 1f);
            Color redImpact = new Color(1f, 0.28f, 0.22f, 0.86f);
            Color fade = new Color(1f, 0.12f, 0.08f, 0f);

            // Two overlapping flashes, white and then red, shrink quickly at the hit point.
            Spawn(position, Vector3.zero, 0.72f, 0.18f, 0.20f, new Color(1f, 1f, 1f, 0.86f), fade);
            Spawn(position, Vector3.zero, 0.48f, 0.10f, 0.18f, redImpact, fade);

            for (int i = 0; i < 7; i++)
            {
                // Seven slashes point at -18 + 47i degrees, giving -18, 29, 76 up to 264. Their
                // length cycles through 0.42, 0.51 and 0.60. Each sits 0.45 of its length out from
                // the hit point, and its rotation swings +8° or −8° in turn.
                float angle = (-18f + i * 47f) * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                float radius = 0.42f + (i % 3) * 0.09f;
                float thickness = i == 0 ? 0.065f : 0.045f;
                Vector3 root = position + outward * radius * 0.45f;
                SpawnSlash(root, outward * 0.08f, radius, thickness, 0.22f, (-18f + i * 47f), (-18f + i * 47f) + ((i & 1) == 0 ? 8f : -8f), i == 0 ? hotWhite : redImpact, fade);
            }

            // Two fixed crossed slashes are added on top, each slightly off the centre.
            SpawnSlash(position + new Vector3(0.05f, 0.02f, 0f), Vector3.zero, 0.52f, 0.04f, 0.18f, 28f, 22f, hotWhite, fade);
            SpawnSlash(position + new Vector3(-0.04f, -0.03f, 0f), Vector3.zero, 0.44f, 0.036f, 0.18f, -52f, -44f, redImpact, fade);
        }

        /// <summary>ボス撃破時の大きな黄金爆発とシアンの残光を再生する</summary>
        public void PlayBossDefeat(Vector3 position)
        {
            Color gold = new Color(1f, 0.92f, 0.55f, 1f);
            Color cyan = new Color(0.55f, 0.95f, 1f, 0.8f);
            Color fade = new Color(1f, 0.2f, 0.05f, 0f);
            Color cyanFade = new Color(0.2f, 0.8f, 1f, 0f);

            // Two wide glows grow from the centre: a gold one, then a larger, slower cyan one.
            Spawn(position, Vector3.zero, 0.5f, 1.9f, 0.72f, new Color(1f, 0.82f, 0.35f, 0.85f), fade);
            Spawn(position, Vector3.zero, 0.28f, 2.6f, 0.9f, new Color(0.55f, 0.95f, 1f, 0.45f), cyanFade);

            for (int i = 0; i < 18; i++)
            {
                // 18 sparks lie 20° apart, and speed cycles through 1.1, 1.45 and 1.8. The i % 4
                // check comes first, so i = 0 and 12 are cyan, i = 3 and 6 are gold, and i = 1 is
                // orange.
                float angle = i * (Mathf.PI * 2f / 18f);
                Vector3 velocity = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                float speed = 1.1f + (i % 3) * 0.35f;
                float size = (i & 1) == 0 ? 0.22f : 0.16f;
                float endSize = (i & 1) == 0 ? 0.08f : 0.04f;
                Color color = i % 4 == 0 ? cyan : (i % 3 == 0 ? gold : new Color(1f, 0.42f, 0.18f, 0.9f));
                Color fadeColor = i % 4 == 0 ? cyanFade : fade;
                Spawn(position, velocity * speed, size, endSize, 0.55f, color, fadeColor);
            }
        }

        /// <summary>ボス弾がボスに当たった際の弾消滅エフェクトを再生する</summary>
        public void PlayBossBarrierHit(Vector3 bossPosition, Vector3 hitPosition)
        {
            // The effect is placed halfway between the boss and the hit point.
            Vector3 center = (bossPosition + hitPosition) * 0.5f;
            Color cyan = new Color(0.2f, 1f, 1f, 0.95f);
            Color fade = new Color(0.2f, 1f, 1f, 0f);
            Spawn(center, Vector3.zero, 0.18f, 0.32f, 0.18f, cyan, fade);
            Spawn(center, Vector3.zero, 0.1f, 0.48f, 0.24f, new Color(0.35f, 0.8f, 1f, 0.75f), fade);
        }

        private void BuildSprite()
        {
            const int textureSize = 32;
            Texture2D texture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false);
            // The centre is 15.5, and dx and dy are normalised to about −1 to 1. Alpha is (1 − r)
            // × 1.8 clamped to 0–1, so the disc is opaque for r up to about 0.44 and 0.9 at r =
            // 0.5. Beyond r = 1, including the corners, it is transparent.
            float center = (textureSize - 1) * 0.5f;
            for (int y = 0; y < textureSize; y++)
            {
                for (int x = 0; x < textureSize; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float radial = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01((1f - radial) * 1.8f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Uploads the pixels without mipmaps and drops the CPU-side copy, so the texture can't
            // be read or edited afterwards.
            texture.Apply(false, true);
            // Pixels per unit equals the texture size, so the sprite is one world unit across at
            // scale 1 and localScale equals its world size.
            whiteSprite = Sprite.Create(texture, new Rect(0f, 0f, textureSize, textureSize), new Vector2(0.5f, 0.5f), textureSize);
        }

        private void BuildPool()
        {
            int count = Mathf.Max(8, poolSize);
            effectTransforms = new Transform[count];
            effectRenderers = new SpriteRenderer[count];
            activeFlags = new bool[count];
            startDelays = new float[count];
            ages = new float[count];
            durations = new float[count];
            startScales = new Vector3[count];
            endScales = new Vector3[count];
            velocities = new Vector3[count];
            startRotations = new float[count];
            endRotations = new float[count];
            followTargets = new Transform[count];
            followOffsets = new Vector3[count];
            startColors = new Color[count];
            endColors = new Color[count];

            for (int i = 0; i < count; i++)
            {
                GameObject effectObject = new GameObject($"Fx_{i}");
                effectObject.transform.SetParent(transform, false);
                SpriteRenderer renderer = effectObject.AddComponent<SpriteRenderer>();
                renderer.sprite = whiteSprite;
                // Every slot starts hidden. Spawn shows a slot, or Update does once its delay
                // ends.
                renderer.enabled = false;
                renderer.sortingOrder = sortingOrder;
                effectTransforms[i] = effectObject.transform;
                effectRenderers[i] = renderer;
            }
        }

        private void Spawn(Vector3 position, Vector3 velocity, float startScale, float endScale, float duration, Color startColor, Color endColor, Transform followTarget = null)
        {
            // Round blobs use the same scale on X and Y, with no rotation and no delay.
            Spawn(position, velocity, new Vector3(startScale, startScale, 1f), new Vector3(endScale, endScale, 1f), duration, 0f, 0f, 0f, startColor, endColor, followTarget);
        }

        private void SpawnSlash(Vector3 position, Vector3 velocity, float length, float thickness, float duration, float startRotation, float endRotation, Color startColor, Color endColor, Transform followTarget = null)
        {
            // Slashes are stretched sprites. They end at 55% of their length and 35% of their
            // thickness, so they shrink and thin as they fade.
            float safeLength = Mathf.Max(0.02f, length);
            float safeThickness = Mathf.Max(0.01f, thickness);
            Spawn(position, velocity, new Vector3(safeLength, safeThickness, 1f), new Vector3(safeLength * 0.55f, safeThickness * 0.35f, 1f), duration, startRotation, endRotation, 0f, startColor, endColor, followTarget);
        }

        private void SpawnRadialSlash(Vector3 root, float angleDegrees, float length, float thickness, float duration, float delay, Color startColor, Color endColor, Transform followTarget = null)
        {
            float safeLength = Mathf.Max(0.02f, length);
            Vector3 outward = new Vector3(Mathf.Cos(angleDegrees * Mathf.Deg2Rad), Mathf.Sin(angleDegrees * Mathf.Deg2Rad), 0f);
            // The sprite centre is moved half a length outward, so one end of the blade sits at
            // the root. Start and end rotation are both the blade angle.
            Vector3 position = root + outward * safeLength * 0.5f;
            Spawn(position, outward * 0.45f, new Vector3(safeLength, Mathf.Max(0.01f, thickness), 1f), new Vector3(safeLength * 0.55f, Mathf.Max(0.01f, thickness) * 0.35f, 1f), duration, angleDegrees, angleDegrees, delay, startColor, endColor, followTarget);
        }

        private void Spawn(Vector3 position, Vector3 velocity, Vector3 startScale, Vector3 endScale, float duration, float startRotation, float endRotation, float delay, Color startColor, Color endColor, Transform followTarget = null)
        {
            int index = AcquireIndex();
            activeFlags[index] = true;
            // A negative delay counts as 0, so the renderer shows at once.
            startDelays[index] = Mathf.Max(0f, delay);
            ages[index] = 0f;
            durations[index] = Mathf.Max(0.01f, duration);
            startScales[index] = startScale;
            endScales[index] = endScale;
            velocities[index] = velocity;
            startRotations[index] = startRotation;
            endRotations[index] = endRotation;
            followTargets[index] = followTarget;
            // The offset is taken from the target's position at spawn time. Update then moves the
            // slot with the target.
            followOffsets[index] = followTarget != null ? position - followTarget.position : Vector3.zero;
            startColors[index] = startColor;
            endColors[index] = endColor;
            Transform effectTransform = effectTransforms[index];
            effectTransform.position = position;
            effectTransform.localScale = startScale;
            effectTransform.rotation = Quaternion.Euler(0f, 0f, startRotation);
            SpriteRenderer renderer = effectRenderers[index];
            renderer.color = startColor;
            renderer.enabled = startDelays[index] <= 0f;
        }

        /// <summary>
        /// Searches from the cursor, wrapping round, for the first free slot. For example, with 8
        /// slots, a cursor at 6 and slots 6 and 7 busy, it returns 0 and sets the cursor to 1.
        /// </summary>
        private int AcquireIndex()
        {
            int count = activeFlags.Length;
            for (int offset = 0; offset < count; offset++)
            {
                int index = (nextIndex + offset) % count;
                if (!activeFlags[index])
                {
                    nextIndex = (index + 1) % count;
                    return index;
                }
            }

            // If every slot is busy, the slot at the cursor is handed out anyway, and Spawn
            // overwrites whatever effect was running there.
            int recycledIndex = nextIndex;
            nextIndex = (nextIndex + 1) % count;
            return recycledIndex;
        }

        private void Deactivate(int index)
        {
            activeFlags[index] = false;
            // Clearing the target stops a finished slot from holding on to the Transform or
            // following it.
            followTargets[index] = null;
            followOffsets[index] = Vector3.zero;
            effectRenderers[index].enabled = false;
        }
    }
}
