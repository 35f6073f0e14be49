using Game.Systems;
using UnityEngine;

namespace Game.UI
{
    /// <summary>
    /// IMGUI settings panel. Keyboard input is read in Update and mouse clicks through OnGUI
    /// buttons. onClosed runs once per Open, when the panel closes.
    /// </summary>
    public sealed class TitleSettingsRuntimeUI : MonoBehaviour
    {
        private const int BgmRow = 0;
        private const int SeRow = 1;
        private const int VoiceRow = 2;
        private const int LanguageRow = 3;
        private const int FirstBindingRow = 4;
        private const int BindingCount = 14;
        /// <summary>
        /// Rows run 0..19: four setting rows, 14 binding rows (4..17), ResetKeysRow 18 and BackRow
        /// 19, so RowCount is 20. The switches in ChangeRow and DrawRow rely on this order.
        /// </summary>
        private const int ResetKeysRow = FirstBindingRow + BindingCount;
        private const int BackRow = ResetKeysRow + 1;
        private const int RowCount = BackRow + 1;
        private const int LanguageCount = 3;

        [SerializeField] private float volumeStep = 0.1f;
        [SerializeField] private float rowHeight = 38f;
        [SerializeField] private float rowSpacing = 42f;
        [SerializeField] private SfxCueId selectionHoverCue = SfxCueId.ButtonHover;
        [SerializeField] private SfxCueId buttonSubmitCue = SfxCueId.ButtonSubmit;

        private System.Action onClosed;
        private bool isOpen;
        private bool closeRequested;
        private int openedFrame = -1;
        private int cursorIndex;
        private int rebindingRow = -1;

        public void Open(System.Action onClosed)
        {
            GameSettingsState.LoadIfNeeded();
            this.onClosed = onClosed;
            isOpen = true;
            closeRequested = false;
            openedFrame = Time.frameCount;
            cursorIndex = 0;
            rebindingRow = -1;
        }

        public void Close()
        {
            if (!isOpen)
            {
                return;
            }

            isOpen = false;
            closeRequested = false;
            rebindingRow = -1;
            // The callback is cleared and isOpen dropped before the call. A callback that calls
            // Open again keeps its new callback, and a Close from inside the callback returns at
            // once.
            System.Action callback = onClosed;
            onClosed = null;
            callback?.Invoke();
        }

        private void Update()
        {
            // Skipping the frame Open ran on keeps the press that opened the panel from also
            // acting on row 0.
            if (!isOpen || Time.frameCount == openedFrame)
            {
                return;
            }

            // While a key is awaited, all input goes to TickRebind, so navigation, Cancel-to-close
            // and Submit are skipped.
            if (rebindingRow >= 0)
            {
                TickRebind();
                return;
            }

            if (GameSettingsState.IsUiCancelPressed())
            {
                closeRequested = true;
                return;
            }

            if (GameSettingsState.IsUiUpPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                // Adding RowCount - 1 keeps the operand non-negative, so Up on row 0 wraps to
                // BackRow (19) rather than giving -1.
                cursorIndex = (cursorIndex + RowCount - 1) % RowCount;
            }

            if (GameSettingsState.IsUiDownPressed())
            {
                SfxDirector.Play(selectionHoverCue);
                cursorIndex = (cursorIndex + 1) % RowCount;
            }

            if (GameSettingsState.IsUiLeftPressed())
            {
                ChangeRow(cursorIndex, -1);
            }

            if (GameSettingsState.IsUiRightPressed())
            {
                ChangeRow(cursorIndex, 1);
            }

            if (GameSettingsState.IsUiSubmitPressed())
            {
                SubmitRow(cursorIndex);
            }
        }

        private void LateUpdate()
        {
            // Closing after every Update keeps this frame's Submit / Escape away from the Title menu.
            if (closeRequested)
            {
                Close();
            }
        }

        private void TickRebind()
        {
            // Cancel is checked before a key is read, so it ends the wait with the old binding
            // kept instead of closing the panel.
            if (GameSettingsState.IsUiCancelPressed())
            {
                rebindingRow = -1;
                return;
            }

            if (!GameSettingsState.TryReadAssignableInput(out KeyCode key))
            {
                return;
            }

            GameSettingsState.SetBinding(ToBinding(rebindingRow), key);
            SfxDirector.Play(buttonSubmitCue);
            rebindingRow = -1;
        }

        private void ChangeRow(int row, int direction)
        {
            switch (row)
            {
                case BgmRow:
                    GameSettingsState.SetBgmVolume(StepVolume(GameSettingsState.BgmVolume, direction));
                    BgmDirector.ApplyUserVolumeSettings();
                    break;
                case SeRow:
                    GameSettingsState.SetSfxVolume(StepVolume(GameSettingsState.SfxVolume, direction));
                    break;
                case VoiceRow:
                    GameSettingsState.SetVoiceVolume(StepVolume(GameSettingsState.VoiceVolume, direction));
                    break;
                case LanguageRow:
                    // Adding LanguageCount keeps the sum non-negative: language 0 stepped by -1
                    // gives (0 - 1 + 3) % 3 = 2. This assumes GameLanguage values run 0..2.
                    int next = ((int)GameSettingsState.Language + direction + LanguageCount) % LanguageCount;
                    GameSettingsState.SetLanguage((GameLanguage)next);
                    break;
                // Binding, reset and back rows ignore Left/Right and play no hover cue.
                default:
                    return;
            }

            SfxDirector.Play(selectionHoverCue);
        }

        private void SubmitRow(int row)
        {
            // Keeps the cursor on the row when SubmitRow comes from a mouse click in DrawRow.
            cursorIndex = row;
            if (row == LanguageRow)
            {
                // Submit on the language row steps forward, as Right does.
                ChangeRow(row, 1);
                return;
            }

            if (row >= FirstBindingRow && row < ResetKeysRow)
            {
                SfxDirector.Play(buttonSubmitCue);
                rebindingRow = row;
                return;
            }

            if (row == ResetKeysRow)
            {
                SfxDirector.Play(buttonSubmitCue);
                GameSettingsState.ResetInputBindings();
                return;
            }

            if (row == BackRow)
            {
                SfxDirector.Play(buttonSubmitCue);
                closeRequested = true;
            }
        }

        private float StepVolume(float current, int direction)
        {
            // Rounding to hundredths removes float drift from repeated steps, so 0.7 + 0.1 =
            // 0.8000001 is stored as 0.8. Clamp01 then pins 0.95 + 0.1 to 1.
            return Mathf.Clamp01(Mathf.Round((current + volumeStep * direction) * 100f) / 100f);
        }

        private static GameInputBinding ToBinding(int row)
        {
            // Row 4 maps to binding 0 and row 17 to binding 13, so binding values must follow row
            // order.
            return (GameInputBinding)(row - FirstBindingRow);
        }

        private static string GetBindingName(GameInputBinding binding)
        {
            int index = (int)binding;
            string action;
            // Bindings come in pairs per action. index / 2 picks the action and index % 2 + 1 the
            // slot, so index 9 reads "Attack 2". Indices 12 and 13 fall to the default, Bomb.
            switch (index / 2)
            {
                case 0: action = UiTextCatalog.MoveUp; break;
                case 1: action = UiTextCatalog.MoveDown; break;
                case 2: action = UiTextCatalog.MoveLeft; break;
                case 3: action = UiTextCatalog.MoveRight; break;
                case 4: action = UiTextCatalog.Attack; break;
                case 5: action = UiTextCatalog.Focus; break;
                default: action = UiTextCatalog.Bomb; break;
            }

            return action + " " + (index % 2 + 1).ToString();
        }

        private static string FormatVolume(float value)
        {
            return Mathf.RoundToInt(value * 100f).ToString() + "%";
        }

        private void OnGUI()
        {
            if (!isOpen)
            {
                return;
            }

            LogicalScreenUtility.EnforceMinimumWindowSize();
            Matrix4x4 previousMatrix = LogicalScreenUtility.BeginGui();
            bool previousEnabled = GUI.enabled;

            // The finally restores GUI.enabled and the GUI matrix even if drawing throws, so later
            // OnGUI code is not left disabled or scaled.
            try
            {
                DrawLogicalSettingsGui();
            }
            finally
            {
                GUI.enabled = previousEnabled;
                LogicalScreenUtility.EndGui(previousMatrix);
            }
        }

        private void DrawLogicalSettingsGui()
        {
            // The panel is at most 1280 by 1040 logical units, otherwise 90% and 96% of the
            // logical screen, and it is centered.
            float width = Mathf.Min(1280f, LogicalScreenUtility.Width * 0.9f);
            float height = Mathf.Min(1040f, LogicalScreenUtility.Height * 0.96f);
            Rect panelRect = new Rect(
                (LogicalScreenUtility.Width - width) * 0.5f,
                (LogicalScreenUtility.Height - height) * 0.5f,
                width,
                height);

            GUI.Box(new Rect(0f, 0f, LogicalScreenUtility.Width, LogicalScreenUtility.Height), string.Empty);
            GUI.Box(panelRect, string.Empty);
            GUI.Label(new Rect(panelRect.x + 28f, panelRect.y + 16f, panelRect.width - 56f, 36f), UiTextCatalog.Settings);
            GUI.Label(
                new Rect(panelRect.x + 28f, panelRect.y + 50f, panelRect.width - 56f, 28f),
                UiTextCatalog.Pick(
                    "Up/Down: 選択  Left/Right: 変更  Enter: 決定  Esc: 戻る",
                    "Up/Down: Select  Left/Right: Change  Enter: Decide  Esc: Back",
                    "Up/Down: 选择  Left/Right: 更改  Enter: 确定  Esc: 返回"));

            // Disabling controls while a key is awaited stops clicks from changing rows before
            // TickRebind reads the key. It is set after the header, so only the rows are greyed.
            GUI.enabled = rebindingRow < 0;
            float top = panelRect.y + 90f;
            for (int row = 0; row < RowCount; ++row)
            {
                float y = top + row * rowSpacing;
                if (row >= FirstBindingRow)
                {
                    // FirstBindingRow and every row after it shift down half a row, leaving room
                    // for the key config heading drawn above FirstBindingRow.
                    y += rowSpacing * 0.5f;
                }

                if (row == FirstBindingRow)
                {
                    GUI.Label(new Rect(panelRect.x + 28f, y - rowSpacing * 0.5f - 4f, panelRect.width - 56f, 24f), UiTextCatalog.KeyConfig);
                }

                DrawRow(row, new Rect(panelRect.x + 24f, y, panelRect.width - 48f, rowHeight));
            }
        }

        private void DrawRow(int row, Rect rowRect)
        {
            string pointer = (row == cursorIndex) ? ">" : " ";
            Rect labelRect = new Rect(rowRect.x + 16f, rowRect.y + 4f, 420f, rowRect.height - 8f);
            Rect valueRect = new Rect(rowRect.x + 460f, rowRect.y + 4f, 200f, rowRect.height - 8f);
            // The button area is 404 wide and right-aligned, 16 in from the row's right edge.
            Rect buttonRect = new Rect(rowRect.xMax - 420f, rowRect.y + 3f, 404f, rowRect.height - 6f);

            GUI.Box(rowRect, string.Empty);
            switch (row)
            {
                case BgmRow:
                    DrawVolumeRow(row, pointer, UiTextCatalog.Bgm, GameSettingsState.BgmVolume, labelRect, valueRect, buttonRect);
                    return;
                case SeRow:
                    DrawVolumeRow(row, pointer, UiTextCatalog.Se, GameSettingsState.SfxVolume, labelRect, valueRect, buttonRect);
                    return;
                case VoiceRow:
                    DrawVolumeRow(row, pointer, UiTextCatalog.Voice, GameSettingsState.VoiceVolume, labelRect, valueRect, buttonRect);
                    return;
                case LanguageRow:
                    DrawLanguageRow(pointer, labelRect, valueRect, buttonRect);
                    return;
                case ResetKeysRow:
                case BackRow:
                    // Reset and Back rows have no label text, only the cursor mark.
                    if (row == cursorIndex)
                    {
                        GUI.Label(labelRect, pointer);
                    }

                    if (GUI.Button(buttonRect, row == ResetKeysRow ? UiTextCatalog.ResetKeys : UiTextCatalog.Back))
                    {
                        SubmitRow(row);
                    }
                    return;
            }

            GameInputBinding binding = ToBinding(row);
            string name = GetBindingName(binding);
            // The awaited row shows the press-key prompt in place of its current key.
            string value = (row == rebindingRow) ? UiTextCatalog.PressKey : GameSettingsState.GetBindingLabel(binding);
            GUI.Label(labelRect, $"{pointer} {name}");
            if (GUI.Button(buttonRect, $"{name}: {value}"))
            {
                SubmitRow(row);
            }
        }

        private void DrawLanguageRow(string pointer, Rect labelRect, Rect valueRect, Rect buttonRect)
        {
            GUI.Label(labelRect, $"{pointer} {UiTextCatalog.Language}");
            GUI.Label(valueRect, GameSettingsState.GetLanguageLabel(GameSettingsState.Language));

            // Three buttons share the width with two 8-unit gaps: (404 - 16) / 3 ≈ 129.3 each.
            float third = (buttonRect.width - 16f) / LanguageCount;
            for (int i = 0; i < LanguageCount; ++i)
            {
                GameLanguage language = (GameLanguage)i;
                if (GUI.Button(new Rect(buttonRect.x + i * (third + 8f), buttonRect.y, third, buttonRect.height), GameSettingsState.GetLanguageLabel(language)))
                {
                    // A click picks that language directly, while Submit on this row only cycles.
                    cursorIndex = LanguageRow;
                    GameSettingsState.SetLanguage(language);
                    SfxDirector.Play(buttonSubmitCue);
                }
            }
        }

        private void DrawVolumeRow(int row, string pointer, string name, float volume, Rect labelRect, Rect valueRect, Rect buttonRect)
        {
            GUI.Label(labelRect, $"{pointer} {name}");
            GUI.Label(valueRect, FormatVolume(volume));

            // Two halves with one 8-unit gap: (404 - 8) / 2 = 198 each.
            float half = (buttonRect.width - 8f) * 0.5f;
            if (GUI.Button(new Rect(buttonRect.x, buttonRect.y, half, buttonRect.height), name + " -"))
            {
                cursorIndex = row;
                ChangeRow(row, -1);
            }

            if (GUI.Button(new Rect(buttonRect.x + half + 8f, buttonRect.y, half, buttonRect.height), name + " +"))
            {
                cursorIndex = row;
                ChangeRow(row, 1);
            }
        }
    }
}
