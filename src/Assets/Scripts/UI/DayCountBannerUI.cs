/*
 * Shows a short-lived day-count banner at screen centre. Show sets the label text and starts a
 * countdown in remaining. Update then holds the label visible, fades its alpha during the last
 * fadeSeconds, and hides the canvas when the countdown reaches zero. The canvas, scaler and label
 * are built in code by CreateUiIfNeeded, which both Awake and Show call, so no scene setup is
 * needed.
 */
namespace Game.UI
{
    using Game.Systems;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class DayCountBannerUI : MonoBehaviour
    {
        [SerializeField, Min(0.1f)] private float displaySeconds = 1.6f;
        [SerializeField, Min(0.1f)] private float fadeSeconds = 0.6f;

        private Canvas canvas;
        private Text label;
        /// <summary>
        /// Seconds left before the banner hides, covering both the hold and the fade; zero means
        /// hidden, and Update then does nothing.
        /// </summary>
        private float remaining;
        /// <summary>
        /// Colour restored on every Show; during the fade only its alpha is replaced.
        /// </summary>
        private Color baseColor;

        private void Awake()
        {
            CreateUiIfNeeded();
            HideImmediate();
        }

        private void Update()
        {
            if (remaining <= 0f || label == null)
            {
                return;
            }

            // Clamped at zero so that one long frame ends the banner instead of driving the
            // countdown negative.
            remaining = Mathf.Max(0f, remaining - Time.deltaTime);
            if (remaining <= 0f)
            {
                HideImmediate();
                return;
            }

            float alpha = 1f;
            // With the defaults, remaining starts at 2.2, so alpha stays at 1 for 1.6 seconds; at
            // remaining 0.3 the alpha is 0.3 / 0.6 = 0.5.
            if (remaining < fadeSeconds)
            {
                alpha = Mathf.Clamp01(remaining / fadeSeconds);
            }

            Color color = baseColor;
            color.a = alpha;
            label.color = color;
        }

        public void Show(int dayCount)
        {
            // Zero or negative day counts are ignored, and a banner already showing keeps running.
            if (dayCount <= 0)
            {
                return;
            }

            CreateUiIfNeeded();

            // Three variants of the day label go to UiTextCatalog.Pick, whose result is shown;
            // format "0" writes plain digits, so 12 gives "12".
            label.text = UiTextCatalog.Pick(
                dayCount.ToString("0") + "日目",
                "Day " + dayCount.ToString("0"),
                "第" + dayCount.ToString("0") + "天");
            // Calling Show again while a banner is visible restarts the full 2.2 s default
            // lifetime at full colour.
            remaining = displaySeconds + fadeSeconds;
            canvas.enabled = true;
            label.enabled = true;
            label.color = baseColor;
        }

        private void HideImmediate()
        {
            remaining = 0f;
            if (label != null)
            {
                label.enabled = false;
            }

            if (canvas != null)
            {
                canvas.enabled = false;
            }
        }

        private void CreateUiIfNeeded()
        {
            // Both must exist; if either is missing, a new canvas and label pair is built.
            if (canvas != null && label != null)
            {
                return;
            }

            Font runtimeFont = ResolveRuntimeFont();

            var canvasObject = new GameObject(
                "DayCountBannerCanvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            // Parented without keeping world position, so the canvas lives and dies with this
            // object.
            canvasObject.transform.SetParent(transform, false);

            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1200;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            // Scaling against a 1920x1080 reference keeps the 78-point text and the 80-unit offset
            // in proportion on other resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            var textObject = new GameObject("DayCountLabel", typeof(RectTransform));
            textObject.transform.SetParent(canvasObject.transform, false);

            var rt = textObject.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, 80f);
            rt.sizeDelta = new Vector2(760f, 120f);

            label = textObject.AddComponent<Text>();
            label.font = runtimeFont;
            label.fontSize = 78;
            label.alignment = TextAnchor.MiddleCenter;
            baseColor = new Color(1f, 1f, 1f, 0.97f);
            label.color = baseColor;
            // The label takes no raycasts, so the banner does not block clicks on UI beneath it.
            label.raycastTarget = false;
        }

        private static Font ResolveRuntimeFont()
        {
            Font loaded = null;
            // Fonts are tried in order: the Chinese font only when that language is selected, then
            // the Japanese font, then the built-in LegacyRuntime.ttf.
            if (GameSettingsState.Language == GameLanguage.ChineseSimplified)
            {
                loaded = Resources.Load<Font>("Fonts/MicrosoftYaHei");
            }

            if (loaded == null)
            {
                loaded = Resources.Load<Font>("Fonts/NotoSansJP-VF");
            }

            return loaded != null ? loaded : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
    }
}
