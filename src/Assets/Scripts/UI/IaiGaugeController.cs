/*
 * Draws a circular charge gauge with two world-space LineRenderers, which are created as children
 * of this object when first needed. Callers drive it through SetGauge whenever the position or
 * charge changes. Hiding disables both renderers. Otherwise the back ring is rebuilt from a unit
 * circle computed once in Awake, and the fill ring is traced as an arc whose length follows the
 * charge. The fill colour is reassigned only when the charged state flips, tracked by
 * fillRendererCharged.
 */
namespace Game.UI
{
    using UnityEngine;

    // 居合ゲージ描画（2リング方式）。
    // backRenderer: 常に100%表示。
    // fillRenderer: 0〜1で進捗を描き、満タンでチャージ完了色に切り替える。
    public sealed class IaiGaugeController : MonoBehaviour
    {
        /// <summary>
        /// Each array holds SegmentCount + 1 points, so the last point repeats the first at a full
        /// turn.
        /// </summary>
        private const int SegmentCount = 48;

        [SerializeField] private int sortingOrder = 190;
        [SerializeField] private float ringWidth = 0.04f;
        [SerializeField] private Color backColor = new Color(0.15f, 0.9f, 1f, 0.25f);
        [SerializeField] private Color fillColor = new Color(0.35f, 1f, 1f, 0.95f);
        [SerializeField] private Color chargedFillColor = new Color(1f, 0.92f, 0.25f, 1f);

        /// <summary>
        /// Computed once in Awake, starting at angle 0 on the right and running counter-clockwise;
        /// the back ring only scales and offsets these points.
        /// </summary>
        private readonly Vector3[] unitCirclePoints = new Vector3[SegmentCount + 1];
        private readonly Vector3[] backPoints = new Vector3[SegmentCount + 1];
        private readonly Vector3[] fillPoints = new Vector3[SegmentCount + 1];

        private LineRenderer backRenderer;
        private LineRenderer fillRenderer;
        /// <summary>
        /// Starts false, which matches the plain fillColor the fill renderer is built with.
        /// </summary>
        private bool fillRendererCharged;

        private void Awake()
        {
            BuildUnitCircle();
            EnsureRenderers();
            SetVisible(false);
        }

        public void SetGauge(Vector3 center, float radius, float charge01, bool visible)
        {
            if (!visible)
            {
                SetVisible(false);
                return;
            }

            EnsureRenderers();
            SetVisible(true);

            // Radius is kept at 0.05 or more, so the ring never collapses to a point.
            var clampedRadius = Mathf.Max(0.05f, radius);
            var clampedCharge = Mathf.Clamp01(charge01);
            // Only a charge that clamps to exactly 1 counts as charged, so any input of 1 or more
            // switches the colour.
            UpdateFillColor(clampedCharge >= 1f);
            UpdateBackRing(center, clampedRadius);
            UpdateFillRing(center, clampedRadius, clampedCharge);
        }

        private void UpdateBackRing(Vector3 center, float radius)
        {
            for (int i = 0; i < backPoints.Length; i++)
            {
                backPoints[i] = center + unitCirclePoints[i] * radius;
            }

            backRenderer.SetPositions(backPoints);
        }

        private void UpdateFillRing(Vector3 center, float radius, float charge01)
        {
            // At least one segment is drawn, so charge 0 still shows a short arc; charge 0.5 gives
            // 24 segments and 25 points, and charge 1 gives all 48.
            int filledSegmentCount = Mathf.Max(1, Mathf.RoundToInt(SegmentCount * charge01));

            for (int i = 0; i <= filledSegmentCount; i++)
            {
                float t = (float)i / SegmentCount;
                // The arc starts at the top (pi/2) and runs clockwise, unlike the unit circle;
                // point 12 has t = 0.25, so its angle is 0, the right-hand side.
                float angleRad = Mathf.PI / 2f - t * Mathf.PI * 2f;
                fillPoints[i] = center + new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f) * radius;
            }

            // Set before SetPositions so the line ends at the last point written this call;
            // fillPoints entries beyond it keep values from earlier calls.
            fillRenderer.positionCount = filledSegmentCount + 1;
            fillRenderer.SetPositions(fillPoints);
        }

        private void UpdateFillColor(bool charged)
        {
            if (fillRenderer == null || fillRendererCharged == charged)
            {
                return;
            }

            Color color = charged ? chargedFillColor : fillColor;
            fillRenderer.startColor = color;
            fillRenderer.endColor = color;
            fillRendererCharged = charged;
        }

        private void EnsureRenderers()
        {
            if (backRenderer != null && fillRenderer != null)
            {
                return;
            }

            backRenderer = BuildRingRenderer("IaiGauge_Back", backColor);
            fillRenderer = BuildRingRenderer("IaiGauge_Fill", fillColor);
            // The fill ring does not loop, so a partial arc is not joined back to its start.
            fillRenderer.loop = false;
        }

        private LineRenderer BuildRingRenderer(string objectName, Color color)
        {
            var go = new GameObject(objectName);
            go.transform.SetParent(transform, false);

            var lr = go.AddComponent<LineRenderer>();
            // World space is used because SetGauge passes a world-space centre; moving this object
            // does not shift the drawn points.
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = SegmentCount + 1;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCornerVertices = 2;
            lr.numCapVertices = 2;
            // Each renderer gets its own new material, made from the Sprites/Default shader found
            // by name.
            lr.material = new Material(Shader.Find("Sprites/Default"));
            lr.startWidth = ringWidth;
            lr.endWidth = ringWidth;
            lr.startColor = color;
            lr.endColor = color;
            lr.sortingOrder = sortingOrder;

            return lr;
        }

        private void BuildUnitCircle()
        {
            for (int i = 0; i <= SegmentCount; i++)
            {
                float angleRad = (float)i / SegmentCount * Mathf.PI * 2f;
                unitCirclePoints[i] = new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f);
            }
        }

        private void SetVisible(bool visible)
        {
            if (backRenderer != null)
            {
                backRenderer.enabled = visible;
            }

            if (fillRenderer != null)
            {
                fillRenderer.enabled = visible;
            }
        }
    }
}
