/*
 * Plays a timed spell-card intro with two parts: an optional magic circle of LineRenderers at a
 * world position that spins while it fades in, holds and fades out, and a title drawn with
 * immediate-mode GUI. Show or ShowTitleOnly restart the timer through BeginTitle. Update then
 * advances the timer, computes the shared alpha and rotates the circle, OnGUI draws the title at
 * that alpha, and HideNow ends the effect once the time runs out. The circle is built once under
 * this object with one material that OnDestroy releases, and the title font is chosen per game
 * language and cached.
 */
using Game.Systems;
using UnityEngine;

namespace Game.UI
{
    public sealed class SpellCardIntroController : MonoBehaviour
    {
        /// <summary>
        /// The circle has this many spokes, 45 degrees apart; below MinAlpha the title is not
        /// drawn, and MinTitleFitFontSize is the smallest size the title may shrink to.
        /// </summary>
        private const int SpokeCount = 8;
        private const float MinAlpha = 0.0001f;
        private const int MinTitleFitFontSize = 12;
        private const float TitleScreenPadding = 12f;

        [Header("Timing")]
        [SerializeField, Min(0.1f)] private float displaySeconds = 2.4f;
        [SerializeField, Min(0f)] private float fadeSeconds = 0.35f;

        [Header("Circle")]
        [SerializeField, Min(0.2f)] private float circleRadius = 1.25f;
        [SerializeField, Range(24, 128)] private int ringSegments = 72;
        [SerializeField] private float innerRadiusRatio = 0.68f;
        [SerializeField] private float rotateDegreesPerSecond = 48f;
        [SerializeField] private Color circleColor = new Color(0.62f, 0.92f, 1f, 0.9f);

        [Header("Title")]
        [SerializeField] private string fallbackTitle = "Spell Card";
        [SerializeField, Min(12)] private int titleFontSize = 30;
        [SerializeField] private Vector2 titleViewportPosition = new Vector2(0.5f, 0.25f);
        [SerializeField] private Color titleColor = new Color(0.96f, 0.98f, 1f, 1f);

        private Transform circleRoot;
        private LineRenderer outerRing;
        private LineRenderer innerRing;
        private LineRenderer[] spokes;
        private Material lineMaterial;
        private Vector3[] outerRingPoints;
        private Vector3[] innerRingPoints;
        private float elapsedSeconds;
        private float totalSeconds;
        private float currentAlpha;
        private bool active;
        private bool showCircle;
        private string currentTitle;
        private int currentTitleFontSize;
        private Vector2 currentTitleViewportPosition;
        private GUIStyle titleStyle;
        private Font titleFont;
        private GameLanguage titleFontLanguage;
        /// <summary>
        /// Reused for every height measurement of the current title instead of creating a content
        /// object per frame.
        /// </summary>
        private readonly GUIContent titleContent = new GUIContent();

        private void Awake()
        {
            // Building the circle and hiding it at once means nothing shows until a Show call.
            BuildCircle();
            HideNow();
        }

        private void OnDestroy()
        {
            if (lineMaterial != null)
            {
                Destroy(lineMaterial);
                lineMaterial = null;
            }
        }

        private void Update()
        {
            if (!active)
            {
                return;
            }

            elapsedSeconds += Time.deltaTime;
            // Ending on the total time rather than on alpha reaching zero also stops the effect
            // when fadeSeconds is zero.
            if (elapsedSeconds >= totalSeconds)
            {
                HideNow();
                return;
            }

            currentAlpha = CalculateAlpha(elapsedSeconds);
            if (showCircle && circleRoot != null)
            {
                ApplyCircleAlpha(currentAlpha);
                circleRoot.Rotate(0f, 0f, rotateDegreesPerSecond * Time.deltaTime, Space.World);
            }
        }

        private void OnGUI()
        {
            if (!active || currentAlpha <= MinAlpha)
            {
                return;
            }

            EnsureTitleStyle();

            Color color = titleColor;
            color.a *= currentAlpha;
            titleStyle.normal.textColor = color;

            // Width is the screen minus 12 pixels of padding on each side, so the horizontal clamp
            // range collapses to 12 and the label always spans the padded screen, with the text
            // centered by the style. Vertically the viewport value counts from the top, because
            // GUI coordinates grow downward: at 1080 pixels with y 0.25 and a 40-pixel label,
            // rectY is 270 - 20 = 250, inside the 12 to 1028 range.
            float width = Mathf.Max(1f, Screen.width - 24f);
            float maxHeight = Mathf.Max(1f, Screen.height - 24f);
            titleStyle.fontSize = ResolveFittingTitleFontSize(width, maxHeight);
            float height = Mathf.Ceil(titleStyle.CalcHeight(titleContent, width));
            height = Mathf.Min(height, maxHeight);
            float rectX = Mathf.Clamp(
                Screen.width * currentTitleViewportPosition.x - width * 0.5f,
                TitleScreenPadding,
                Screen.width - TitleScreenPadding - width);
            float rectY = Mathf.Clamp(
                Screen.height * currentTitleViewportPosition.y - height * 0.5f,
                TitleScreenPadding,
                Screen.height - TitleScreenPadding - height);
            Rect rect = new Rect(
                rectX,
                rectY,
                width,
                height);
            GUI.Label(rect, currentTitle, titleStyle);
        }

        public void Show(string title, Vector3 worldPosition)
        {
            Show(title, worldPosition, titleFontSize, titleViewportPosition);
        }

        /// <summary>
        /// Restarts the effect even if one is running. The circle moves to worldPosition with its
        /// rotation reset, and its color is set straight away to the starting alpha so the first
        /// frame shows no stale color.
        /// </summary>
        public void Show(string title, Vector3 worldPosition, int fontSize, Vector2 viewportPosition)
        {
            BeginTitle(title, fontSize, viewportPosition);

            showCircle = true;
            if (circleRoot == null)
            {
                BuildCircle();
            }

            circleRoot.position = worldPosition;
            circleRoot.rotation = Quaternion.identity;
            circleRoot.gameObject.SetActive(true);
            ApplyCircleAlpha(currentAlpha);
        }

        public void ShowTitleOnly(string title)
        {
            ShowTitleOnly(title, titleFontSize, titleViewportPosition);
        }

        public void ShowTitleOnly(string title, int fontSize, Vector2 viewportPosition)
        {
            BeginTitle(title, fontSize, viewportPosition);
            showCircle = false;
            if (circleRoot != null)
            {
                circleRoot.gameObject.SetActive(false);
            }
        }

        private void BeginTitle(string title, int fontSize, Vector2 viewportPosition)
        {
            // A null or blank title falls back to fallbackTitle. The total time puts a fade on
            // each side of displaySeconds, so the default is 2.4 + 0.35 + 0.35 = 3.1 seconds. With
            // no fade the alpha starts at 1, so the title is visible before the first Update.
            currentTitle = string.IsNullOrWhiteSpace(title) ? fallbackTitle : title;
            titleContent.text = currentTitle;
            currentTitleFontSize = Mathf.Max(MinTitleFitFontSize, fontSize);
            currentTitleViewportPosition = viewportPosition;
            elapsedSeconds = 0f;
            totalSeconds = displaySeconds + fadeSeconds + fadeSeconds;
            currentAlpha = fadeSeconds <= 0f ? 1f : 0f;
            active = true;
        }

        private void BuildCircle()
        {
            if (circleRoot != null)
            {
                return;
            }

            GameObject root = new GameObject("SpellCardIntroCircle");
            root.transform.SetParent(transform, false);
            circleRoot = root.transform;

            // One material is shared by every line renderer through sharedMaterial and destroyed
            // in OnDestroy.
            lineMaterial = new Material(Shader.Find("Sprites/Default"));
            outerRing = CreateLineRenderer("OuterRing", 0.035f);
            innerRing = CreateLineRenderer("InnerRing", 0.025f);
            spokes = new LineRenderer[SpokeCount];
            for (int i = 0; i < spokes.Length; i++)
            {
                spokes[i] = CreateLineRenderer("Spoke", 0.018f);
            }

            RebuildCircleGeometry();
        }

        private LineRenderer CreateLineRenderer(string objectName, float width)
        {
            GameObject lineObject = new GameObject(objectName);
            lineObject.transform.SetParent(circleRoot, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.sharedMaterial = lineMaterial;
            // Local-space points make the rings and spokes follow circleRoot's position and
            // rotation; loop closes the rings, and the spokes switch it off during geometry
            // building.
            line.useWorldSpace = false;
            line.loop = true;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.sortingOrder = 20;
            return line;
        }

        private void RebuildCircleGeometry()
        {
            // At least 24 segments are used, and the point arrays are reallocated only when the
            // segment count changes. With the defaults the inner radius is 1.25 * 0.68 = 0.85,
            // with the ratio clamped to 0.1–0.95.
            int count = Mathf.Max(24, ringSegments);
            if (outerRingPoints == null || outerRingPoints.Length != count)
            {
                outerRingPoints = new Vector3[count];
                innerRingPoints = new Vector3[count];
            }

            float innerRadius = circleRadius * Mathf.Clamp(innerRadiusRatio, 0.1f, 0.95f);
            for (int i = 0; i < count; i++)
            {
                float angle = (Mathf.PI * 2f * i) / count;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                outerRingPoints[i] = new Vector3(cos * circleRadius, sin * circleRadius, 0f);
                innerRingPoints[i] = new Vector3(cos * innerRadius, sin * innerRadius, 0f);
            }

            outerRing.positionCount = count;
            outerRing.SetPositions(outerRingPoints);
            innerRing.positionCount = count;
            innerRing.SetPositions(innerRingPoints);

            for (int i = 0; i < spokes.Length; i++)
            {
                float angle = (Mathf.PI * 2f * i) / spokes.Length;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                LineRenderer spoke = spokes[i];
                spoke.loop = false;
                spoke.positionCount = 2;
                // Each spoke runs from 28% of the inner radius out to the outer ring, 0.238 to
                // 1.25 with the defaults.
                spoke.SetPosition(0, new Vector3(cos * innerRadius * 0.28f, sin * innerRadius * 0.28f, 0f));
                spoke.SetPosition(1, new Vector3(cos * circleRadius, sin * circleRadius, 0f));
            }
        }

        /// <summary>
        /// Ramps in over the first fadeSeconds and out over the last fadeSeconds, with full alpha
        /// between. With the defaults, time 0.175 gives 0.5, and with fade-out starting at 2.75,
        /// time 2.925 gives (3.1 - 2.925) / 0.35 = 0.5. A zero fade keeps alpha at 1.
        /// </summary>
        private float CalculateAlpha(float time)
        {
            if (fadeSeconds > 0f && time < fadeSeconds)
            {
                return Mathf.Clamp01(time / fadeSeconds);
            }

            float fadeOutStart = totalSeconds - fadeSeconds;
            if (fadeSeconds > 0f && time > fadeOutStart)
            {
                return Mathf.Clamp01((totalSeconds - time) / fadeSeconds);
            }

            return 1f;
        }

        private void ApplyCircleAlpha(float alpha)
        {
            Color color = circleColor;
            color.a *= alpha;
            outerRing.startColor = color;
            outerRing.endColor = color;
            innerRing.startColor = color;
            innerRing.endColor = color;
            for (int i = 0; i < spokes.Length; i++)
            {
                spokes[i].startColor = color;
                spokes[i].endColor = color;
            }
        }

        private void HideNow()
        {
            active = false;
            showCircle = false;
            currentAlpha = 0f;
            if (circleRoot != null)
            {
                circleRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The font is resolved on each call, so a language change takes effect on the next draw;
        /// the style itself is built once from the skin's label, with centered, wrapped, bold text.
        /// </summary>
        private void EnsureTitleStyle()
        {
            Font runtimeFont = ResolveRuntimeFont();
            if (titleStyle != null)
            {
                titleStyle.fontSize = currentTitleFontSize;
                titleStyle.font = runtimeFont;
                return;
            }

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                font = runtimeFont,
                fontSize = currentTitleFontSize,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                clipping = TextClipping.Overflow
            };
        }

        /// <summary>
        /// Steps the size down one point at a time from the requested size until the wrapped text
        /// height fits maxHeight, stopping at 12. A 30-point title that first fits at 26 tries 30,
        /// 29, 28 and 27, then returns 26.
        /// </summary>
        private int ResolveFittingTitleFontSize(float width, float maxHeight)
        {
            int fontSize = Mathf.Max(MinTitleFitFontSize, currentTitleFontSize);
            titleStyle.wordWrap = true;
            while (fontSize > MinTitleFitFontSize)
            {
                titleStyle.fontSize = fontSize;
                if (titleStyle.CalcHeight(titleContent, width) <= maxHeight)
                {
                    return fontSize;
                }

                fontSize--;
            }

            return MinTitleFitFontSize;
        }

        /// <summary>
        /// Cached per language. Simplified Chinese first tries its own font from Resources; any
        /// language then falls back to a general Resources font, and finally to the engine's
        /// built-in runtime font.
        /// </summary>
        private Font ResolveRuntimeFont()
        {
            var language = GameSettingsState.Language;
            if (titleFont != null && titleFontLanguage == language)
            {
                return titleFont;
            }

            Font font = null;
            if (language == GameLanguage.ChineseSimplified)
            {
                font = Resources.Load<Font>("Fonts/MicrosoftYaHei");
            }

            if (font == null)
            {
                font = Resources.Load<Font>("Fonts/NotoSansJP-VF");
            }

            titleFont = font != null
                ? font
                : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            titleFontLanguage = language;
            return titleFont;
        }
    }
}
