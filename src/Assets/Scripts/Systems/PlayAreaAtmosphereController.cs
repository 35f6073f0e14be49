/*
 * Overlays two drifting translucent fog sprites and an optional fitted image on the world
 * rectangle covered by a reference background sprite, and clips them to that rectangle with a
 * sprite mask. The lifecycle callbacks find or create the fog layers, assign either the inspector
 * fog sprite or a procedurally generated one, copy sorting settings and then sync the cached
 * rectangle. LateUpdate re-syncs only when the reference's position, lossy scale or sprite
 * changes. Each frame the caller's UpdatePhaseState sets a target blend of 0 or 1 from the boss
 * phase, and Tick eases toward it and advances the flow. ApplyVisualState then sets tint, alpha,
 * flow direction and layer placement, and all of it waits until a non-degenerate rectangle has
 * been synced.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// 플레이 영역 전용 안개 연출.
    /// 배경을 움직이는 대신, 배경과 같은 정렬 구간 위에 반투명 안개 두 장을 겹친다.
    /// </summary>
    [ExecuteAlways]
    public sealed class PlayAreaAtmosphereController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private SpriteRenderer referenceBackgroundRenderer;
        [SerializeField] private SpriteMask playAreaMask;
        [SerializeField] private Sprite fogSprite;
        [SerializeField] private SpriteRenderer imageRenderer;
        /// <summary>
        /// ResolveSceneReferences forces this array to LayerCount entries. In play mode it fills
        /// any empty slot with a child object named from FogLayerNames.
        /// </summary>
        [SerializeField] private SpriteRenderer[] fogRenderers = new SpriteRenderer[2];

        [Header("Sorting")]
        [SerializeField] private int sortingOrder = -80;

        [Header("Normal Phase")]
        [SerializeField, Range(0f, 1f)] private float normalAlpha = 0.08f;
        [SerializeField] private Vector2 normalFlowDirection = new Vector2(0.35f, 1f);
        [SerializeField, Min(0f)] private float normalFlowSpeed = 0.08f;
        [SerializeField] private Color normalTint = new Color(0.72f, 0.86f, 1f, 1f);

        [Header("Spell Phase")]
        [SerializeField, Range(0f, 1f)] private float spellAlpha = 0.22f;
        [SerializeField] private Vector2 spellFlowDirection = new Vector2(-0.55f, 1f);
        [SerializeField, Min(0f)] private float spellFlowSpeed = 0.18f;
        [SerializeField] private Color spellTint = new Color(0.9f, 0.82f, 1f, 1f);

        [Header("Blend")]
        [SerializeField, Min(0.01f)] private float blendSeconds = 0.45f;
        /// <summary>
        /// This multiplies the larger side of the rectangle to size the square fog layers so that
        /// they overhang the play area. For example, a 10 x 12 rectangle gives a span of 12 * 1.45
        /// = 17.4.
        /// </summary>
        [SerializeField, Min(1f)] private float coverageScale = 1.45f;

        private const int LayerCount = 2;
        private const float MinSize = 0.0001f;
        private const string GeneratedTextureName = "Generated_PlayAreaFog_v2";
        /// <summary>
        /// CreateGeneratedFogSprite compares the live sprite's name against this to decide whether
        /// to reuse it.
        /// </summary>
        private const string GeneratedSpriteName = "Generated_PlayAreaFogSprite_v2";
        private static readonly string[] FogLayerNames = { "FogLayer1", "FogLayer2" };

        private Texture2D generatedTexture;
        private Sprite generatedSprite;
        /// <summary>
        /// 0 means the fully normal look and 1 means the fully spell-card look. Tick moves it
        /// toward targetBlend.
        /// </summary>
        private float phaseBlend;
        private float targetBlend;
        /// <summary>
        /// This is the accumulated flow distance in world units. It grows without bound, and
        /// ApplyVisualState wraps it into one cycle.
        /// </summary>
        private float flowOffset;
        /// <summary>
        /// This snapshot of the reference is taken after each successful sync, and non-forced syncs
        /// compare against it.
        /// </summary>
        private Vector3 lastReferencePosition;
        private Vector3 lastReferenceScale;
        private Sprite lastReferenceSprite;
        private float cachedWidth;
        private float cachedHeight;
        private Vector3 cachedCenter;
        /// <summary>
        /// When false, Tick and ApplyVisualState do nothing, so blend, flow and layer placement
        /// stay frozen.
        /// </summary>
        private bool hasSyncedRect;

        private void Reset()
        {
            // This takes the parent renderer even when one is already assigned, unlike
            // ResolveSceneReferences, which only fills a null reference.
            referenceBackgroundRenderer = GetComponentInParent<SpriteRenderer>();
            ResolveSceneReferences();
            ApplyRendererDefaults();
            SyncToReferenceRect(force: true);
        }

        private void Awake()
        {
            // Awake, OnEnable and OnValidate repeat the same setup. Repeating it is harmless
            // because the generated sprite is reused through its name check and the sync is
            // forced.
            ResolveSceneReferences();
            EnsureFogSprite();
            ApplyRendererDefaults();
            SyncToReferenceRect(force: true);
        }

        private void OnEnable()
        {
            ResolveSceneReferences();
            EnsureFogSprite();
            ApplyRendererDefaults();
            SyncToReferenceRect(force: true);
        }

        private void OnValidate()
        {
            ResolveSceneReferences();
            EnsureFogSprite();
            ApplyRendererDefaults();
            SyncToReferenceRect(force: true);
        }

        private void OnDestroy()
        {
            DestroyGeneratedAssets();
        }

        /// <summary>
        /// The sprite is destroyed before the texture it wraps, and both fields are cleared so that
        /// the next EnsureFogSprite rebuilds them.
        /// </summary>
        private void DestroyGeneratedAssets()
        {
            if (generatedSprite != null)
            {
                DestroyGeneratedObject(generatedSprite);
                generatedSprite = null;
            }

            if (generatedTexture != null)
            {
                DestroyGeneratedObject(generatedTexture);
                generatedTexture = null;
            }
        }

        private void LateUpdate()
        {
            // A non-forced sync returns early unless the reference moved, rescaled or swapped its
            // sprite.
            SyncToReferenceRect(force: false);
        }

        /// <summary>
        /// This snaps straight to the normal look with no blend, and it restarts the flow from
        /// zero.
        /// </summary>
        public void ResetAtmosphereState()
        {
            targetBlend = 0f;
            phaseBlend = 0f;
            flowOffset = 0f;
            ApplyVisualState();
        }

        /// <summary>
        /// With no active boss, a null config or zero phases, the target is the normal look.
        /// Otherwise the phase's spellCardStyle flag picks 0 or 1. Tick runs on every path.
        /// </summary>
        public void UpdatePhaseState(BossData bossConfig, int phaseIndex, bool hasActiveBoss, float deltaTime)
        {
            if (!hasActiveBoss || bossConfig == null || bossConfig.PhaseCount <= 0)
            {
                targetBlend = 0f;
                Tick(deltaTime);
                return;
            }

            // An out-of-range index falls back to the nearest phase. For example, index 5 with 3
            // phases uses phase 2.
            int safeIndex = Mathf.Clamp(phaseIndex, 0, bossConfig.PhaseCount - 1);
            targetBlend = bossConfig.GetPhase(safeIndex).spellCardStyle ? 1f : 0f;
            Tick(deltaTime);
        }

        private void Tick(float deltaTime)
        {
            if (!hasSyncedRect)
                return;

            float safeBlendTime = Mathf.Max(0.01f, blendSeconds);
            // The step per frame is deltaTime / blendSeconds. At 0.45 s and 1/60 s per frame, that
            // is about 0.037, so a full swing takes 0.45 s. A reversal mid-way continues from the
            // current value.
            phaseBlend = Mathf.MoveTowards(phaseBlend, targetBlend, deltaTime / safeBlendTime);

            // The flow speed follows the blend, so the drift speeds up or slows down together with
            // the color change.
            float currentSpeed = Mathf.Lerp(normalFlowSpeed, spellFlowSpeed, phaseBlend);
            flowOffset += currentSpeed * deltaTime;
            ApplyVisualState();
        }

        private void ResolveSceneReferences()
        {
            if (referenceBackgroundRenderer == null)
                referenceBackgroundRenderer = GetComponentInParent<SpriteRenderer>();

            // A wrong-sized array is replaced outright, which discards any renderers assigned to
            // it.
            if (fogRenderers == null || fogRenderers.Length != LayerCount)
                fogRenderers = new SpriteRenderer[LayerCount];

            for (int i = 0; i < fogRenderers.Length; i++)
            {
                if (fogRenderers[i] == null)
                {
                    // An existing child with the expected name is reused before anything is
                    // created.
                    Transform child = transform.Find(FogLayerNames[i]);
                    if (child != null)
                        fogRenderers[i] = child.GetComponent<SpriteRenderer>();
                }

                // Layers are created only in play mode. In edit mode a missing layer stays null
                // and every loop skips it.
                if (fogRenderers[i] == null && Application.isPlaying)
                {
                    var go = new GameObject(FogLayerNames[i]);
                    go.transform.SetParent(transform, false);
                    fogRenderers[i] = go.AddComponent<SpriteRenderer>();
                }
            }

            if (playAreaMask == null)
            {
                // The mask is only looked up by child name and never created. Without it, SyncMask
                // does nothing.
                Transform maskTransform = transform.Find("PlayAreaAtmosphereMask");
                if (maskTransform != null)
                    playAreaMask = maskTransform.GetComponent<SpriteMask>();
            }
        }

        private void EnsureFogSprite()
        {
            // An inspector-assigned fogSprite takes precedence, and the generated sprite is used
            // only when none is set.
            Sprite spriteToUse = fogSprite;
            if (spriteToUse == null)
                spriteToUse = CreateGeneratedFogSprite();

            for (int i = 0; i < fogRenderers.Length; i++)
            {
                if (fogRenderers[i] != null && fogRenderers[i].sprite != spriteToUse)
                    fogRenderers[i].sprite = spriteToUse;
            }
        }

        private Sprite CreateGeneratedFogSprite()
        {
            if (generatedSprite != null && generatedSprite.name == GeneratedSpriteName)
                return generatedSprite;

            // Any earlier generated pair is released before a new texture and sprite are built.
            DestroyGeneratedAssets();

            const int size = 128;
            generatedTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = GeneratedTextureName
            };

            // Every pixel is white, and only alpha carries the pattern: two crossing sine bands,
            // faded out toward all four edges.
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                float ny = y / (float)(size - 1);
                for (int x = 0; x < size; x++)
                {
                    float nx = x / (float)(size - 1);

                    float waveA = Mathf.Sin((nx * 10.2f) + (ny * 5.7f));
                    float waveB = Mathf.Sin((nx * -4.3f) + (ny * 13.1f) + 1.7f);
                    // The two sines sum to a value between -2 and 2, and this maps it to 0..1.
                    float band = Mathf.Clamp01((waveA + waveB + 2f) * 0.25f);

                    // Each factor fades over the outer 18% of that side, and multiplying them
                    // fades the corners on both axes. For example, nx = 0.09 gives EdgeFade(0.09,
                    // 0.18) = SmoothStep of 0.5 = 0.5.
                    float edgeX = EdgeFade(nx, 0.18f) * EdgeFade(1f - nx, 0.18f);
                    float edgeY = EdgeFade(ny, 0.18f) * EdgeFade(1f - ny, 0.18f);
                    // Inside the edge fade the alpha never drops below 0.12, so the fog has no
                    // fully clear gaps. At the border it reaches 0.
                    float alpha = Mathf.Lerp(0.12f, 1f, band) * edgeX * edgeY;

                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            generatedTexture.SetPixels(pixels);
            // makeNoLongerReadable drops the CPU-side pixel copy, so the texture cannot be read or
            // rewritten afterwards.
            generatedTexture.Apply(false, makeNoLongerReadable: true);

            // 128 pixels at 128 pixels per unit makes a 1 x 1 world-unit sprite with a centered
            // pivot. FitRenderer later scales it to any size.
            generatedSprite = Sprite.Create(
                generatedTexture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 128f);
            generatedSprite.name = GeneratedSpriteName;
            return generatedSprite;
        }

        private void ApplyRendererDefaults()
        {
            for (int i = 0; i < fogRenderers.Length; i++)
            {
                SpriteRenderer renderer = fogRenderers[i];
                if (renderer == null)
                    continue;

                // The fog layers use the background's sorting layer and are visible only inside
                // the mask.
                renderer.sortingOrder = sortingOrder;
                renderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                if (referenceBackgroundRenderer != null)
                    renderer.sortingLayerID = referenceBackgroundRenderer.sortingLayerID;
            }

            if (imageRenderer != null)
            {
                imageRenderer.sortingOrder = sortingOrder + 1;
                imageRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                if (referenceBackgroundRenderer != null)
                    imageRenderer.sortingLayerID = referenceBackgroundRenderer.sortingLayerID;
            }
        }

        /// <summary>
        /// The world rectangle is the sprite's pixel size divided by pixels per unit, times the
        /// absolute lossy scale. For example, 1024 x 1280 pixels at 100 pixels per unit and scale 1
        /// gives 10.24 x 12.8 units, centered on the reference position.
        /// </summary>
        private void SyncToReferenceRect(bool force)
        {
            // With no reference renderer or sprite, the rectangle counts as unsynced and all
            // visuals freeze.
            if (referenceBackgroundRenderer == null || referenceBackgroundRenderer.sprite == null)
            {
                hasSyncedRect = false;
                return;
            }

            Transform referenceTransform = referenceBackgroundRenderer.transform;
            Vector3 referencePosition = referenceTransform.position;
            Vector3 referenceScale = referenceTransform.lossyScale;
            Sprite referenceSprite = referenceBackgroundRenderer.sprite;

            if (!force &&
                hasSyncedRect &&
                lastReferencePosition == referencePosition &&
                lastReferenceScale == referenceScale &&
                lastReferenceSprite == referenceSprite)
            {
                return;
            }

            cachedCenter = referencePosition;
            cachedWidth = referenceSprite.rect.width / referenceSprite.pixelsPerUnit * Mathf.Abs(referenceScale.x);
            cachedHeight = referenceSprite.rect.height / referenceSprite.pixelsPerUnit * Mathf.Abs(referenceScale.y);

            // A zero or near-zero scale on either axis makes the rectangle degenerate, so it
            // counts as unsynced.
            hasSyncedRect = cachedWidth > MinSize && cachedHeight > MinSize;

            if (!hasSyncedRect)
                return;

            SyncMask(referenceSprite);
            ApplyVisualState();

            // The snapshot is stored only after a successful sync, so a failed or degenerate sync
            // is retried on the next LateUpdate.
            lastReferencePosition = referencePosition;
            lastReferenceScale = referenceScale;
            lastReferenceSprite = referenceSprite;
        }

        private void SyncMask(Sprite referenceSprite)
        {
            if (playAreaMask == null || referenceSprite == null)
                return;

            // The mask reuses the background sprite, so the clip region has exactly the
            // background's shape.
            playAreaMask.sprite = referenceSprite;
            playAreaMask.isCustomRangeActive = true;
            // The custom range limits the mask to renderers within 10 sorting orders of the fog on
            // the background's layer.
            playAreaMask.frontSortingOrder = sortingOrder + 10;
            playAreaMask.backSortingOrder = sortingOrder - 10;
            if (referenceBackgroundRenderer != null)
            {
                int referenceSortingLayerId = referenceBackgroundRenderer.sortingLayerID;
                playAreaMask.frontSortingLayerID = referenceSortingLayerId;
                playAreaMask.backSortingLayerID = referenceSortingLayerId;
            }

            Transform maskTransform = playAreaMask.transform;
            maskTransform.position = new Vector3(cachedCenter.x, cachedCenter.y, transform.position.z);
            // Dividing the rectangle by the sprite's native size gives the absolute reference
            // scale. SetWorldScale converts that scale into local terms under the mask's parent.
            SetWorldScale(maskTransform, new Vector3(
                Mathf.Max(MinSize, cachedWidth) / (referenceSprite.rect.width / referenceSprite.pixelsPerUnit),
                Mathf.Max(MinSize, cachedHeight) / (referenceSprite.rect.height / referenceSprite.pixelsPerUnit),
                1f));
        }

        private void ApplyVisualState()
        {
            if (!hasSyncedRect)
                return;

            // The two normalized directions are blended and then renormalized. If they nearly
            // cancel, NormalizedOrUp falls back to up.
            Vector2 baseDirection = Vector2.Lerp(NormalizedOrUp(normalFlowDirection), NormalizedOrUp(spellFlowDirection), phaseBlend);
            baseDirection = NormalizedOrUp(baseDirection);
            Vector2 perpendicular = new Vector2(-baseDirection.y, baseDirection.x);

            float alpha = Mathf.Lerp(normalAlpha, spellAlpha, phaseBlend);
            Color tint = Color.Lerp(normalTint, spellTint, phaseBlend);
            tint.a = Mathf.Clamp01(alpha);

            // The cycle is 0.65 times the span, and wrapOffset lies in [-cycle/2, cycle/2). For
            // example, with a span of 17.4 the cycle is 11.31, and a flowOffset of 20 gives Repeat
            // = 8.69 and wrapOffset = 3.035.
            float baseSpan = Mathf.Max(cachedWidth, cachedHeight) * Mathf.Max(1f, coverageScale);
            float cycleLength = Mathf.Max(0.01f, baseSpan * 0.65f);
            float wrapOffset = Mathf.Repeat(flowOffset, cycleLength) - cycleLength * 0.5f;

            for (int i = 0; i < fogRenderers.Length; i++)
            {
                SpriteRenderer layer = fogRenderers[i];
                if (layer == null || layer.sprite == null)
                    continue;

                // The second layer runs half a cycle ahead and is wrapped back into range, so the
                // two layers alternate. With wrapOffset 3.035 and cycle 11.31, layer 1 gets 8.69,
                // which exceeds 5.655, so it becomes -2.62.
                float layerPhaseOffset = wrapOffset + i * cycleLength * 0.5f;
                if (layerPhaseOffset > cycleLength * 0.5f) layerPhaseOffset -= cycleLength;

                // Fixed sideways offsets with opposite signs keep the two layers from lining up
                // across the flow.
                float lateralOffset = (i == 0 ? -0.08f : 0.1f) * baseSpan;
                Vector2 layerOffset = baseDirection * layerPhaseOffset + perpendicular * lateralOffset;

                Vector3 worldPosition = cachedCenter + new Vector3(layerOffset.x, layerOffset.y, 0f);
                layer.transform.position = new Vector3(worldPosition.x, worldPosition.y, transform.position.z);
                FitRenderer(layer, baseSpan, baseSpan);

                Color layerTint = tint;
                // The second layer is drawn at 72% of the shared alpha.
                layerTint.a *= i == 0 ? 1f : 0.72f;
                layer.color = layerTint;
            }

            if (imageRenderer != null && imageRenderer.sprite != null)
            {
                // The image fills exactly the reference rectangle and does not flow.
                imageRenderer.transform.position = new Vector3(cachedCenter.x, cachedCenter.y, transform.position.z);
                FitRenderer(imageRenderer, cachedWidth, cachedHeight);
            }
        }

        private static Vector2 NormalizedOrUp(Vector2 value)
        {
            // Any vector with a squared length of 0.0001 or less is treated as up.
            return value.sqrMagnitude <= MinSize ? Vector2.up : value.normalized;
        }

        private static float EdgeFade(float distanceFromEdge, float fadeWidth)
        {
            // The result is 0 at the edge and rises smoothly to 1 at fadeWidth. Beyond that it
            // stays at 1.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distanceFromEdge / Mathf.Max(MinSize, fadeWidth)));
        }

        private static void FitRenderer(SpriteRenderer renderer, float width, float height)
        {
            Sprite sprite = renderer.sprite;
            if (sprite == null)
                return;

            float spriteWidth = sprite.rect.width / sprite.pixelsPerUnit;
            float spriteHeight = sprite.rect.height / sprite.pixelsPerUnit;
            if (spriteWidth <= MinSize || spriteHeight <= MinSize)
                return;

            // The scale makes the sprite cover width x height world units, with each target
            // floored at MinSize.
            SetWorldScale(renderer.transform, new Vector3(
                Mathf.Max(MinSize, width) / spriteWidth,
                Mathf.Max(MinSize, height) / spriteHeight,
                1f));
        }

        private static void SetWorldScale(Transform tr, Vector3 targetWorldScale)
        {
            Transform parent = tr.parent;
            if (parent == null)
            {
                tr.localScale = targetWorldScale;
                return;
            }

            Vector3 parentScale = parent.lossyScale;
            // The parent's absolute lossy scale is divided out per axis. Where a parent axis is
            // near zero, the target passes through unchanged.
            float sx = Mathf.Abs(parentScale.x) > MinSize ? targetWorldScale.x / Mathf.Abs(parentScale.x) : targetWorldScale.x;
            float sy = Mathf.Abs(parentScale.y) > MinSize ? targetWorldScale.y / Mathf.Abs(parentScale.y) : targetWorldScale.y;
            float sz = Mathf.Abs(parentScale.z) > MinSize ? targetWorldScale.z / Mathf.Abs(parentScale.z) : targetWorldScale.z;
            tr.localScale = new Vector3(sx, sy, sz);
        }

        private static void DestroyGeneratedObject(Object target)
        {
            if (target == null)
                return;

            // Destroy cannot run outside play mode in Unity, so edit mode uses DestroyImmediate.
            if (Application.isPlaying)
                Object.Destroy(target);
            else
                Object.DestroyImmediate(target);
        }
    }
}
