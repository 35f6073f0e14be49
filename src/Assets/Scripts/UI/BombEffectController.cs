/*
 * Plays one expanding ring effect on a LineRenderer. Play records the centre, radius and lifetime
 * and shows the renderer, creating it first if it is missing. Update then grows the ring from 0.2
 * to 1.4 times the radius while thinning and fading it, and hides it once progress reaches 1. The
 * unit-circle points are computed once in Awake and scaled each frame into a reused buffer.
 */
using UnityEngine;

namespace Game.UI
{
    /// <summary>
    /// ボム発動用の一瞬の開始演出。
    /// 円周へ向かって広がるリング1枚だけを使う。
    /// </summary>
    public sealed class BombEffectController : MonoBehaviour
    {
        /// <summary>
        /// Both point arrays hold SegmentCount + 1 entries, so the last point repeats the first one
        /// at angle 2π.
        /// </summary>
        private const int SegmentCount = 48;

        [Header("Visual")]
        [SerializeField] private float ringLifetime = 0.35f;
        [SerializeField] private float startWidth = 0.16f;
        [SerializeField] private float endWidth = 0.02f;
        [SerializeField] private Color ringColor = new Color(0.2f, 1f, 1f, 1f);

        private LineRenderer ringRenderer;
        private Vector3[] unitCirclePoints = new Vector3[SegmentCount + 1];
        private Vector3[] renderPoints = new Vector3[SegmentCount + 1];
        private bool playing;
        private float elapsed;
        private float effectRadius;
        private float currentLifetime;
        private Vector3 center;

        private void Awake()
        {
            BuildUnitCircle();
            EnsureRenderer();
            SetRendererVisible(false);
        }

        private void Update()
        {
            if (!playing)
            {
                return;
            }

            elapsed += Time.deltaTime;
            // Example with lifetime 0.35 and elapsed 0.175: progress is 0.5, so the radius is 0.8
            // × effectRadius, the width is 0.09 and alpha is 0.5.
            float progress = currentLifetime <= 0f ? 1f : Mathf.Clamp01(elapsed / currentLifetime);
            float currentRadius = Mathf.Lerp(effectRadius * 0.2f, effectRadius * 1.4f, progress);
            float currentWidth = Mathf.Lerp(startWidth, endWidth, progress);
            float alpha = 1f - progress;

            for (int index = 0; index < renderPoints.Length; index++)
            {
                renderPoints[index] = center + unitCirclePoints[index] * currentRadius;
            }

            ringRenderer.SetPositions(renderPoints);
            ringRenderer.startWidth = currentWidth;
            ringRenderer.endWidth = currentWidth;

            Color currentColor = ringColor;
            // Alpha is multiplied, so any transparency already in ringColor is kept and scaled
            // down.
            currentColor.a *= alpha;
            ringRenderer.startColor = currentColor;
            ringRenderer.endColor = currentColor;

            // The last frame is still drawn at 1.4 × radius with zero alpha before the renderer is
            // hidden.
            if (progress >= 1f)
            {
                playing = false;
                SetRendererVisible(false);
            }
        }

        /// <summary>指定中心から浄化枠の外接円へ向かうリングを再生する</summary>
        public void Play(Vector3 worldCenter, float clearRadius)
        {
            Play(worldCenter, clearRadius, ringLifetime);
        }

        /// <summary>指定中心から浄化枠の外接円へ向かうリングを指定時間で再生する</summary>
        public void Play(Vector3 worldCenter, float clearRadius, float lifetimeSeconds)
        {
            EnsureRenderer();
            center = worldCenter;
            // Radius is at least 0.1 and lifetime at least 0.05. Calling Play while a ring is
            // running restarts it from elapsed 0 at the new centre.
            effectRadius = Mathf.Max(0.1f, clearRadius);
            currentLifetime = Mathf.Max(0.05f, lifetimeSeconds);
            elapsed = 0f;
            playing = true;
            SetRendererVisible(true);
        }

        private void EnsureRenderer()
        {
            if (ringRenderer != null)
            {
                return;
            }

            GameObject ringObject = new GameObject("BombShockwave");
            ringObject.transform.SetParent(transform, false);
            ringRenderer = ringObject.AddComponent<LineRenderer>();
            // World-space points place the ring at the given centre whatever this object's
            // transform is, and loop joins the last point back to the first.
            ringRenderer.useWorldSpace = true;
            ringRenderer.loop = true;
            ringRenderer.positionCount = renderPoints.Length;
            ringRenderer.alignment = LineAlignment.View;
            ringRenderer.textureMode = LineTextureMode.Stretch;
            ringRenderer.numCornerVertices = 4;
            ringRenderer.numCapVertices = 4;
            // Update tints the line through startColor and endColor, and this sprite shader draws
            // with those colours.
            ringRenderer.material = new Material(Shader.Find("Sprites/Default"));
            ringRenderer.sortingOrder = 200;
        }

        private void BuildUnitCircle()
        {
            for (int index = 0; index <= SegmentCount; index++)
            {
                // Index 0 gives angle 0 and index SegmentCount gives 2π, so the ring closes on
                // itself.
                float angle = (float)index / SegmentCount * Mathf.PI * 2f;
                unitCirclePoints[index] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            }
        }

        private void SetRendererVisible(bool visible)
        {
            if (ringRenderer != null)
            {
                ringRenderer.enabled = visible;
            }
        }
    }
}
