/*
 * Drives one sprite layer of a parallax backdrop. The caller passes a pointer offset to Apply,
 * which eases a stored offset toward it, scales it by parallaxRange and adds it to a base position
 * and rect offset, then refits scale and rotation. Scale either fits the sprite to an orthographic
 * camera or stretches it to a fixed rect size. Defaults can be captured and restored from the
 * context menu, and reveal fades multiply the captured default alpha. The component also runs in
 * edit mode, so OnValidate and OnEnable refresh the preview while editing.
 */
using UnityEngine;

namespace Game.Systems
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class TitleParallaxLayer : MonoBehaviour
    {
        public enum FitMode
        {
            None,
            CoverCamera,
            MatchCameraHeight,
            MatchCameraWidth
        }

        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Vector2 baseLocalPosition;
        [SerializeField] private float baseLocalRotationDegrees;
        [SerializeField] private Vector3 baseLocalScale = Vector3.one;
        /// <summary>
        /// Multiplies the eased pointer offset per axis. With (0.08, 0.04), a full offset of (1, 1)
        /// shifts the layer by 0.08 on x and 0.04 on y.
        /// </summary>
        [SerializeField] private Vector2 parallaxRange = new Vector2(0.08f, 0.04f);
        [SerializeField] private FitMode fitMode = FitMode.CoverCamera;
        [SerializeField, Min(0.01f)] private float fitScaleMultiplier = 1.08f;
        [Header("Rect")]
        [SerializeField] private bool useRectOverride;
        [SerializeField, Min(0.01f)] private Vector2 rectSize = new Vector2(16f, 9f);
        [SerializeField] private Vector2 rectLocalOffset;
        [SerializeField] private float rectRotationDegrees;
        [Header("Defaults")]
        [SerializeField] private Vector2 defaultBaseLocalPosition;
        [SerializeField] private float defaultBaseLocalRotationDegrees;
        [SerializeField] private Vector3 defaultBaseLocalScale = Vector3.one;
        [SerializeField] private Vector2 defaultParallaxRange = new Vector2(0.08f, 0.04f);
        [SerializeField] private bool defaultUseRectOverride;
        [SerializeField, Min(0.01f)] private Vector2 defaultRectSize = new Vector2(16f, 9f);
        [SerializeField] private Vector2 defaultRectLocalOffset;
        [SerializeField] private float defaultRectRotationDegrees;
        [SerializeField, Range(0f, 1f)] private float defaultAlpha = 1f;
        [SerializeField] private int sortingOrder;
        [SerializeField] private bool previewInEditMode = true;

        /// <summary>
        /// Smoothed pointer offset. When hasCurrentOffset is false, the next Apply snaps to its
        /// target instead of easing from a stale value.
        /// </summary>
        private Vector2 currentOffset;
        private bool hasCurrentOffset;

        public SpriteRenderer Renderer => ResolveRenderer();
        public Vector2 BaseLocalPosition
        {
            get => baseLocalPosition;
            set => baseLocalPosition = value;
        }

        public Vector3 BaseLocalScale
        {
            get => baseLocalScale;
            set => baseLocalScale = value;
        }

        public Vector2 ParallaxRange
        {
            get => parallaxRange;
            set => parallaxRange = value;
        }

        public float FitScaleMultiplier => fitScaleMultiplier;

        public int SortingOrder
        {
            get => sortingOrder;
            set => sortingOrder = value;
        }

        /// <summary>
        /// Unity calls this when the component is added or reset. The current transform becomes the
        /// base before defaults are captured, so the first default snapshot matches the object as
        /// placed.
        /// </summary>
        private void Reset()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            baseLocalPosition = transform.localPosition;
            baseLocalScale = transform.localScale;
            baseLocalRotationDegrees = transform.localEulerAngles.z;
            CaptureCurrentValuesAsDefault();
            if (spriteRenderer != null)
            {
                sortingOrder = spriteRenderer.sortingOrder;
            }
        }

        private void OnEnable()
        {
            ResolveRenderer();
            ApplySortingOrder();
            // Outside play mode, the alpha goes back to defaultAlpha, undoing any reveal fade left
            // on the renderer.
            if (!Application.isPlaying)
            {
                RestoreRevealAlpha();
            }
        }

        private void OnValidate()
        {
            ResolveRenderer();
            ApplySortingOrder();
            if (!Application.isPlaying && previewInEditMode)
            {
                // Re-applies the stored offset at once so inspector edits show immediately. If
                // Camera.main is null, ApplyScale falls back to baseLocalScale unless the rect
                // override is on.
                Apply(currentOffset, Camera.main, immediate: true, lerpFactor: 1f);
            }
        }

        [ContextMenu("Capture Current Transform As Base")]
        public void CaptureCurrentTransformAsBase()
        {
            // The rect offset and rotation are subtracted because Apply and ResetVisual add them
            // back, so at zero offset the layer stays put. A local x of 1 with rectLocalOffset.x
            // of 0.5 stores 0.5, and 0.5 + 0.5 restores 1.
            baseLocalPosition = (Vector2)transform.localPosition - rectLocalOffset;
            baseLocalScale = transform.localScale;
            baseLocalRotationDegrees = transform.localEulerAngles.z - rectRotationDegrees;
            currentOffset = Vector2.zero;
            hasCurrentOffset = false;
        }

        [ContextMenu("Capture Current Values As Default")]
        public void CaptureCurrentValuesAsDefault()
        {
            defaultBaseLocalPosition = baseLocalPosition;
            defaultBaseLocalScale = baseLocalScale;
            defaultBaseLocalRotationDegrees = baseLocalRotationDegrees;
            defaultParallaxRange = parallaxRange;
            defaultUseRectOverride = useRectOverride;
            defaultRectSize = rectSize;
            defaultRectLocalOffset = rectLocalOffset;
            defaultRectRotationDegrees = rectRotationDegrees;
            // Reads the renderer's present alpha, so capturing while a reveal fade is applied
            // stores the faded value as the default.
            CaptureDefaultAlphaFromRenderer();
        }

        [ContextMenu("Reset To Default Values")]
        public void ResetToDefaultValues()
        {
            baseLocalPosition = defaultBaseLocalPosition;
            baseLocalScale = defaultBaseLocalScale;
            baseLocalRotationDegrees = defaultBaseLocalRotationDegrees;
            parallaxRange = defaultParallaxRange;
            useRectOverride = defaultUseRectOverride;
            rectSize = defaultRectSize;
            rectLocalOffset = defaultRectLocalOffset;
            rectRotationDegrees = defaultRectRotationDegrees;
            // Pushes the restored values onto the transform and clears the smoothed offset.
            ResetVisual(Camera.main);
            RestoreRevealAlpha();
        }

        public void Configure(Sprite sprite, int order, Vector2 range, FitMode mode, float scaleMultiplier)
        {
            var renderer = ResolveRenderer();
            if (renderer != null)
            {
                renderer.sprite = sprite;
            }

            sortingOrder = order;
            parallaxRange = range;
            fitMode = mode;
            // The Min attribute limits only inspector edits, so values passed from code are
            // clamped here.
            fitScaleMultiplier = Mathf.Max(0.01f, scaleMultiplier);
            // The current transform becomes the base without subtracting the rect offset or
            // rotation, unlike CaptureCurrentTransformAsBase.
            baseLocalPosition = transform.localPosition;
            baseLocalScale = transform.localScale;
            baseLocalRotationDegrees = transform.localEulerAngles.z;
            CaptureCurrentValuesAsDefault();
            ApplySortingOrder();
        }

        public void Apply(Vector2 targetPointer, Camera targetCamera, bool immediate, float lerpFactor)
        {
            if (!Application.isPlaying && !previewInEditMode)
            {
                return;
            }

            if (immediate || !hasCurrentOffset)
            {
                currentOffset = targetPointer;
                hasCurrentOffset = true;
            }
            else
            {
                // lerpFactor is applied once per call with no time scaling. Easing from (0, 0)
                // toward (1, 0) at 0.2 gives (0.2, 0), which with the default range moves x by
                // 0.016 from its base.
                currentOffset = Vector2.Lerp(currentOffset, targetPointer, Mathf.Clamp01(lerpFactor));
            }

            ApplyScale(targetCamera);

            var pos = transform.localPosition;
            pos.x = baseLocalPosition.x + rectLocalOffset.x + currentOffset.x * parallaxRange.x;
            pos.y = baseLocalPosition.y + rectLocalOffset.y + currentOffset.y * parallaxRange.y;
            transform.localPosition = pos;
            ApplyRotation();
        }

        public void ResetVisual(Camera targetCamera)
        {
            currentOffset = Vector2.zero;
            hasCurrentOffset = false;
            ApplyScale(targetCamera);
            var pos = transform.localPosition;
            pos.x = baseLocalPosition.x + rectLocalOffset.x;
            pos.y = baseLocalPosition.y + rectLocalOffset.y;
            transform.localPosition = pos;
            ApplyRotation();
        }

        public void SetRevealAlpha(float alpha)
        {
            var renderer = ResolveRenderer();
            if (renderer == null)
            {
                return;
            }

            var color = renderer.color;
            // RGB is kept, and alpha becomes the captured default times the clamped reveal value:
            // a default of 0.8 with a reveal of 0.5 gives 0.4.
            color.a = defaultAlpha * Mathf.Clamp01(alpha);
            renderer.color = color;
        }

        public void CaptureDefaultAlphaFromRenderer()
        {
            var renderer = ResolveRenderer();
            if (renderer != null)
            {
                defaultAlpha = Mathf.Clamp01(renderer.color.a);
            }
        }

        public void RestoreRevealAlpha()
        {
            SetRevealAlpha(1f);
        }

        private void ApplyRotation()
        {
            transform.localRotation = Quaternion.Euler(0f, 0f, baseLocalRotationDegrees + rectRotationDegrees);
        }

        private SpriteRenderer ResolveRenderer()
        {
            // Falls back to the SpriteRenderer on this object when the field is unassigned, and
            // caches it in the field.
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            return spriteRenderer;
        }

        private void ApplySortingOrder()
        {
            var renderer = ResolveRenderer();
            if (renderer != null)
            {
                renderer.sortingOrder = sortingOrder;
            }
        }

        private void ApplyScale(Camera targetCamera)
        {
            var renderer = ResolveRenderer();
            if (useRectOverride)
            {
                ApplyRectOverrideScale(renderer);
                return;
            }

            // Without a fit mode, a sprite, or an orthographic camera, the layer keeps its base
            // scale with no fitting.
            if (fitMode == FitMode.None || renderer == null || renderer.sprite == null || targetCamera == null || !targetCamera.orthographic)
            {
                transform.localScale = baseLocalScale;
                return;
            }

            // Sprite and camera sizes are in world units: pixels divided by pixels-per-unit, and
            // twice the orthographic size times the aspect. The 0.01 floors keep the divisions
            // finite.
            var spriteWorldWidth = Mathf.Max(0.01f, renderer.sprite.rect.width / renderer.sprite.pixelsPerUnit);
            var spriteWorldHeight = Mathf.Max(0.01f, renderer.sprite.rect.height / renderer.sprite.pixelsPerUnit);
            var cameraHeight = targetCamera.orthographicSize * 2f;
            var cameraWidth = cameraHeight * Mathf.Max(0.01f, targetCamera.aspect);

            float fitScale;
            switch (fitMode)
            {
                case FitMode.MatchCameraHeight:
                    fitScale = cameraHeight / spriteWorldHeight;
                    break;
                case FitMode.MatchCameraWidth:
                    fitScale = cameraWidth / spriteWorldWidth;
                    break;
                default:
                    // CoverCamera takes the larger ratio so both axes are filled. An orthographic
                    // size of 5 at 16:9 gives a 17.78 x 10 view, and a 1920 x 1080 sprite at 100
                    // pixels per unit is 19.2 x 10.8. Both ratios come to about 0.926, and the
                    // default 1.08 multiplier lifts the result to about 1.0.
                    fitScale = Mathf.Max(cameraWidth / spriteWorldWidth, cameraHeight / spriteWorldHeight);
                    break;
            }

            // One uniform factor multiplies the base x and y, so the base aspect is kept; z is
            // left unscaled.
            var finalScale = fitScale * fitScaleMultiplier;
            transform.localScale = new Vector3(
                baseLocalScale.x * finalScale,
                baseLocalScale.y * finalScale,
                baseLocalScale.z);
        }

        private void ApplyRectOverrideScale(SpriteRenderer renderer)
        {
            if (renderer == null || renderer.sprite == null)
            {
                transform.localScale = baseLocalScale;
                return;
            }

            var spriteWorldWidth = Mathf.Max(0.01f, renderer.sprite.rect.width / renderer.sprite.pixelsPerUnit);
            var spriteWorldHeight = Mathf.Max(0.01f, renderer.sprite.rect.height / renderer.sprite.pixelsPerUnit);
            // Each axis is scaled on its own to the target size, so the sprite can be stretched. A
            // 19.2 x 10.8 sprite with the default 16 x 9 rect gets about 0.833 on both axes.
            var targetWorldWidth = Mathf.Max(0.01f, rectSize.x);
            var targetWorldHeight = Mathf.Max(0.01f, rectSize.y);
            transform.localScale = new Vector3(
                baseLocalScale.x * targetWorldWidth / spriteWorldWidth,
                baseLocalScale.y * targetWorldHeight / spriteWorldHeight,
                baseLocalScale.z);
        }
    }
}
