/*
 * Shows the defeat-event choices handed over by DefeatEventSelectionRuntimeState, lets the player
 * pick one, and loads that choice's scene. Start takes the pending choices once and patches their
 * text and sprite from inspector overrides matched by scene name. It then builds uGUI buttons
 * under buttonRoot, or, when buttonRoot or buttonPrefab is unset, leaves OnGUI to draw an
 * immediate-mode fallback. Keyboard input, button clicks and IMGUI clicks all move selectedIndex
 * through SelectIndex and start loading through PlayChoice. Loading tries RunFlowController by
 * name, then SceneManager, then the default next scene, and last fallbackScene, which also clears
 * the runtime state.
 */
using System;
using Game.Data;
using Game.Systems;
using Game.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Controllers
{
    public sealed class DefeatEventSelectionController : MonoBehaviour
    {
        /// <summary>
        /// Inspector entry that patches the choice whose SceneName equals sceneName exactly
        /// (ordinal, case-sensitive); blank strings and a null sprite leave that field of the
        /// choice unchanged.
        /// </summary>
        [Serializable]
        private struct ChoicePresentationOverride
        {
            public string sceneName;
            public string displayName;
            public string conditionLabel;
            [TextArea(1, 3)] public string eventSummary;
            public Sprite previewSprite;
        }

        [Header("References")]
        [SerializeField] private RunFlowController runFlowController;
        [SerializeField] private RectTransform buttonRoot;
        [SerializeField] private Button buttonPrefab;
        [SerializeField] private Image previewImage;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text conditionText;
        [SerializeField] private TMP_Text summaryText;
        /// <summary>
        /// When several entries share a sceneName, only the first one in array order is applied,
        /// because ApplyOverrides breaks after its first match.
        /// </summary>
        [SerializeField] private ChoicePresentationOverride[] choiceOverrides = Array.Empty<ChoicePresentationOverride>();
        [SerializeField] private string headingLabel = "Defeat Event Select";
        [Header("Fallback")]
        [SerializeField] private FlowSceneId fallbackScene = FlowSceneId.MetaHub;
        [Header("Presentation")]
        [SerializeField] private Sprite fallbackPreviewSprite;
        [Header("SFX")]
        [SerializeField] private SfxCueId selectionHoverCue = SfxCueId.ButtonHover;
        [SerializeField] private SfxCueId buttonSubmitCue = SfxCueId.ButtonSubmit;

        /// <summary>
        /// Stays null until Start fills it from the runtime state, so Update, OnGUI and SelectIndex
        /// all test it before indexing.
        /// </summary>
        private DefeatEventSelectionRuntimeState.Choice[] choices;
        private Button[] buttons = Array.Empty<Button>();
        /// <summary>
        /// Kept in range by SelectIndex, which wraps instead of clamping, so choices[selectedIndex]
        /// in DrawLogicalGui cannot go out of bounds.
        /// </summary>
        private int selectedIndex;
        private FlowSceneId defaultNextScene = FlowSceneId.MetaHub;
        private GUIStyle headingStyle;
        private GUIStyle titleStyle;
        private GUIStyle bodyStyle;
        private GUIStyle selectedButtonStyle;
        private GUIStyle buttonStyle;

        private void Awake()
        {
            if (runFlowController == null)
            {
                runFlowController = FindFirstObjectByType<RunFlowController>();
            }
        }

        private void Start()
        {
            // Without pending choices there is nothing to show, so the scene routes straight to
            // fallbackScene.
            if (!DefeatEventSelectionRuntimeState.TryConsume(out choices, out defaultNextScene))
            {
                LoadFallback();
                return;
            }

            if (choices == null || choices.Length == 0)
            {
                LoadFallback();
                return;
            }

            // Overrides must be applied before BuildButtons so that button labels use the
            // overridden names; SelectIndex(0) runs last so the text panels and preview show the
            // first choice.
            ApplyOverrides();
            BuildButtons();
            SelectIndex(0);
        }

        private void Update()
        {
            if (choices == null || choices.Length == 0)
            {
                return;
            }

            // Up and left both step back, down and right both step forward; if both directions are
            // pressed in one frame the moves cancel out, but the hover cue still plays twice.
            if (GameSettingsState.IsUiUpPressed() || GameSettingsState.IsUiLeftPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                SelectIndex(selectedIndex - 1);
            }

            if (GameSettingsState.IsUiDownPressed() || GameSettingsState.IsUiRightPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                SelectIndex(selectedIndex + 1);
            }

            // Submit is checked after navigation, so it acts on the index chosen in this frame.
            if (GameSettingsState.IsUiSubmitPressed())
            {
                SfxDirector.Play(buttonSubmitCue);
                PlayChoice(selectedIndex);
            }

            // Skip and cancel ignore the selection and go to the default next scene supplied by
            // the runtime state.
            if (GameSettingsState.IsUiSkipPressed() || GameSettingsState.IsUiCancelPressed())
            {
                SfxDirector.Play(buttonSubmitCue);
                LoadDefaultNext();
            }
        }

        private void ApplyOverrides()
        {
            if (choiceOverrides == null || choiceOverrides.Length == 0)
            {
                return;
            }

            for (int i = 0; i < choices.Length; i++)
            {
                // The local is edited field by field and stored back at choices[i] before the
                // break.
                DefeatEventSelectionRuntimeState.Choice choice = choices[i];
                for (int j = 0; j < choiceOverrides.Length; j++)
                {
                    ChoicePresentationOverride ovr = choiceOverrides[j];
                    if (!string.Equals(choice.SceneName, ovr.sceneName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(ovr.displayName))
                    {
                        choice.DisplayName = ovr.displayName;
                    }

                    if (!string.IsNullOrWhiteSpace(ovr.conditionLabel))
                    {
                        choice.ConditionLabel = ovr.conditionLabel;
                    }

                    if (!string.IsNullOrWhiteSpace(ovr.eventSummary))
                    {
                        choice.EventSummary = ovr.eventSummary;
                    }

                    if (ovr.previewSprite != null)
                    {
                        choice.PreviewSprite = ovr.previewSprite;
                    }

                    choices[i] = choice;
                    break;
                }
            }
        }

        private void BuildButtons()
        {
            // With no root or prefab, buttons stays empty and OnGUI, which only returns early when
            // both are set, draws the selection instead.
            if (buttonRoot == null || buttonPrefab == null)
            {
                buttons = Array.Empty<Button>();
                return;
            }

            // Removes every existing child of buttonRoot, such as placeholder entries, before new
            // buttons are added.
            for (int i = buttonRoot.childCount - 1; i >= 0; i--)
            {
                Destroy(buttonRoot.GetChild(i).gameObject);
            }

            buttons = new Button[choices.Length];
            for (int i = 0; i < choices.Length; i++)
            {
                // Each lambda needs its own copy; capturing the loop variable i would give every
                // button choices.Length, which PlayChoice rejects as out of range.
                int index = i;
                Button button = Instantiate(buttonPrefab, buttonRoot);
                // Activated explicitly so the prefab can be kept inactive in the scene as a
                // template.
                button.gameObject.SetActive(true);
                TMP_Text label = button.GetComponentInChildren<TMP_Text>();
                if (label != null)
                {
                    label.SetText(choices[i].DisplayName);
                }
                // SfxButtonFeedback is added only when the prefab lacks one, so no button gets
                // two.
                if (button.GetComponent<SfxButtonFeedback>() == null)
                {
                    button.gameObject.AddComponent<SfxButtonFeedback>();
                }
                button.onClick.AddListener(() => PlayChoice(index));
                buttons[i] = button;
            }
        }

        private void OnGUI()
        {
            if (buttonRoot != null && buttonPrefab != null)
            {
                return;
            }

            if (choices == null || choices.Length == 0)
            {
                return;
            }

            LogicalScreenUtility.EnforceMinimumWindowSize();
            EnsureGuiStyles();
            LogicalScreenUtility.DrawLetterboxBackground(Color.black);

            // BeginGui returns the previous GUI matrix; the finally block restores it even if
            // drawing throws, so later OnGUI code is not left scaled.
            Matrix4x4 oldMatrix = LogicalScreenUtility.BeginGui();
            try
            {
                DrawLogicalGui();
            }
            finally
            {
                LogicalScreenUtility.EndGui(oldMatrix);
            }
        }

        private void DrawLogicalGui()
        {
            DrawSolid(new Rect(0f, 0f, LogicalScreenUtility.Width, LogicalScreenUtility.Height), new Color(0.025f, 0.035f, 0.055f, 0.98f));

            // The preview panel covers 8% to 46% of the logical width and the info panel 52% to
            // 92%; both run from 16% to 84% of the height. For a logical width of 1920 the preview
            // starts at x 153.6 and is 729.6 wide.
            Rect previewRect = new Rect(
                LogicalScreenUtility.Width * 0.08f,
                LogicalScreenUtility.Height * 0.16f,
                LogicalScreenUtility.Width * 0.38f,
                LogicalScreenUtility.Height * 0.68f);
            Rect infoRect = new Rect(
                LogicalScreenUtility.Width * 0.52f,
                LogicalScreenUtility.Height * 0.16f,
                LogicalScreenUtility.Width * 0.40f,
                LogicalScreenUtility.Height * 0.68f);

            DrawSolid(previewRect, new Color(0.060f, 0.075f, 0.100f, 0.98f));
            DrawSolid(infoRect, new Color(0.080f, 0.095f, 0.120f, 0.98f));

            GUI.Label(new Rect(infoRect.x, LogicalScreenUtility.Height * 0.06f, infoRect.width, 48f), headingLabel, headingStyle);

            DefeatEventSelectionRuntimeState.Choice choice = choices[selectedIndex];
            GUI.Label(new Rect(previewRect.x + 24f, previewRect.y + 20f, previewRect.width - 48f, 42f), choice.DisplayName, titleStyle);
            GUI.Label(new Rect(previewRect.x + 24f, previewRect.y + 66f, previewRect.width - 48f, 32f), choice.ConditionLabel, bodyStyle);
            GUI.Label(new Rect(previewRect.x + 24f, previewRect.yMax - 96f, previewRect.width - 48f, 72f), choice.EventSummary, bodyStyle);
            // The sprite area is inset 34 units on each side, starts 110 below the panel top and
            // stops 120 above its bottom (110 + 120 = 230), leaving room for the title and
            // condition above and the summary, drawn 96 above the bottom, below.
            DrawSpriteContain(choice.PreviewSprite != null ? choice.PreviewSprite : fallbackPreviewSprite,
                new Rect(previewRect.x + 34f, previewRect.y + 110f, previewRect.width - 68f, previewRect.height - 230f));

            // Buttons are 62 tall and placed 74 apart, a 12-unit gap; the first sits 24 below the
            // top of the info panel.
            float y = infoRect.y + 24f;
            for (int i = 0; i < choices.Length; i++)
            {
                Rect buttonRect = new Rect(infoRect.x + 24f, y, infoRect.width - 48f, 62f);
                GUIStyle style = i == selectedIndex ? selectedButtonStyle : buttonStyle;
                // A click selects, then loads; the return stops drawing the rest of the list in
                // this pass once a load has been requested.
                if (GUI.Button(buttonRect, choices[i].DisplayName, style))
                {
                    SfxDirector.Play(buttonSubmitCue);
                    SelectIndex(i);
                    PlayChoice(i);
                    return;
                }
                y += 74f;
            }

            GUI.Label(new Rect(infoRect.x + 24f, infoRect.yMax - 42f, infoRect.width - 48f, 28f), "Arrow: Select   Enter/Z: Play   Tab/Esc: Skip", bodyStyle);
        }

        private void SelectIndex(int index)
        {
            if (choices == null || choices.Length == 0)
            {
                return;
            }

            // Out-of-range steps wrap around: with 3 choices, -1 becomes 2 and 3 becomes 0.
            if (index < 0)
            {
                index = choices.Length - 1;
            }
            else if (index >= choices.Length)
            {
                index = 0;
            }

            selectedIndex = index;
            DefeatEventSelectionRuntimeState.Choice choice = choices[selectedIndex];

            if (titleText != null)
            {
                titleText.SetText(choice.DisplayName);
            }

            if (conditionText != null)
            {
                conditionText.SetText(choice.ConditionLabel);
            }

            if (summaryText != null)
            {
                summaryText.SetText(choice.EventSummary);
            }

            // The image is hidden when neither the choice nor fallbackPreviewSprite supplies a
            // sprite, instead of showing an empty Image.
            if (previewImage != null)
            {
                Sprite sprite = choice.PreviewSprite != null ? choice.PreviewSprite : fallbackPreviewSprite;
                previewImage.sprite = sprite;
                previewImage.enabled = sprite != null;
            }

            // Selection does not change button state; every built button is set interactable on
            // each call.
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null)
                {
                    buttons[i].interactable = true;
                }
            }
        }

        private void PlayChoice(int index)
        {
            // Rejects any index outside choices, including calls made before Start has filled it.
            if (choices == null || index < 0 || index >= choices.Length)
            {
                return;
            }

            string sceneName = choices[index].SceneName;
            // RunFlowController is tried first; if it is missing or refuses the name, a direct
            // SceneManager load is attempted.
            if (runFlowController != null && runFlowController.TryLoadSceneByName(sceneName))
            {
                return;
            }

            // CanStreamedLevelBeLoaded is true only for scenes included in the build, so unknown
            // names never reach LoadScene.
            if (!string.IsNullOrWhiteSpace(sceneName) && Application.CanStreamedLevelBeLoaded(sceneName))
            {
                SceneManager.LoadScene(sceneName);
                return;
            }

            // An empty or unloadable scene name falls back to the default next scene instead of
            // leaving the player on this screen.
            LoadDefaultNext();
        }

        private void LoadDefaultNext()
        {
            if (runFlowController != null && runFlowController.TryLoadSceneById(defaultNextScene))
            {
                return;
            }

            LoadFallback();
        }

        private void LoadFallback()
        {
            // The runtime state is cleared before routing, whether or not the fallback load then
            // succeeds.
            DefeatEventSelectionRuntimeState.Clear();
            if (runFlowController != null && runFlowController.TryLoadSceneById(fallbackScene))
            {
                return;
            }

            Debug.LogWarning("DefeatEventSelectionController: Could not route to fallback scene.");
        }

        /// <summary>
        /// Styles are built lazily on the first OnGUI pass because GUI.skin is only usable inside
        /// OnGUI; headingStyle acts as the flag for all five styles.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (headingStyle != null)
            {
                return;
            }

            headingStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 34,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.94f, 0.96f, 1f, 1f) }
            };

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 28,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal = { textColor = new Color(1f, 0.86f, 0.42f, 1f) }
            };

            bodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                wordWrap = true,
                normal = { textColor = new Color(0.88f, 0.91f, 0.96f, 1f) }
            };

            buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(18, 18, 6, 6)
            };

            // Copies buttonStyle and only swaps the normal text colour to the same gold as
            // titleStyle, marking the selected row.
            selectedButtonStyle = new GUIStyle(buttonStyle)
            {
                normal = { textColor = new Color(1f, 0.86f, 0.42f, 1f) }
            };
        }

        /// <summary>
        /// GUI.color tints the white texture into a solid fill; the old colour is restored so later
        /// draws are not tinted.
        /// </summary>
        private static void DrawSolid(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            GUI.color = old;
        }

        /// <summary>
        /// Fits the sprite inside target without cropping or stretching: the smaller of the two
        /// scale ratios is used and the result is centred. A 200x100 sprite in a 400x400 target
        /// scales by min(2, 4) = 2 to 400x200, offset 100 down.
        /// </summary>
        private static void DrawSpriteContain(Sprite sprite, Rect target)
        {
            // A missing sprite or texture shows a plain grey block so the layout keeps its shape.
            if (sprite == null || sprite.texture == null)
            {
                DrawSolid(target, new Color(0.12f, 0.14f, 0.18f, 1f));
                return;
            }

            Texture2D texture = sprite.texture;
            Rect textureRect = sprite.textureRect;
            float spriteWidth = textureRect.width;
            float spriteHeight = textureRect.height;
            if (spriteWidth <= 0f || spriteHeight <= 0f)
            {
                return;
            }

            float scale = Mathf.Min(target.width / spriteWidth, target.height / spriteHeight);
            float drawWidth = spriteWidth * scale;
            float drawHeight = spriteHeight * scale;
            Rect drawRect = new Rect(
                target.x + (target.width - drawWidth) * 0.5f,
                target.y + (target.height - drawHeight) * 0.5f,
                drawWidth,
                drawHeight);

            // The sprite's pixel rectangle is turned into normalised UVs so only its region of a
            // packed texture is drawn; a 256x256 sprite at (256, 0) in a 1024x512 texture gives
            // (0.25, 0, 0.25, 0.5).
            Rect uvRect = new Rect(
                textureRect.x / texture.width,
                textureRect.y / texture.height,
                textureRect.width / texture.width,
                textureRect.height / texture.height);

            GUI.DrawTextureWithTexCoords(drawRect, texture, uvRect, true);
        }
    }
}
