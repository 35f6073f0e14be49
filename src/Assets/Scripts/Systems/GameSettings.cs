/*
 * Holds the player's settings in static fields, loaded lazily from PlayerPrefs: three audio
 * volumes, a language and a fourteen-slot table of input bindings. Every volume, language and
 * binding accessor calls LoadIfNeeded first, so the stored values are read once, and each setter
 * writes its change back and saves it at once. Gameplay input queries go through the binding table
 * and combine the legacy Input API with every Input System gamepad, while menu queries use fixed
 * keys plus Gamepad.current. A separate camera component letterboxes the view to a target aspect.
 * It recomputes the viewport in LateUpdate when the window size changes and uses a hidden child
 * camera to paint the bars.
 */
using UnityEngine;

namespace Game.Systems
{
    public static class GameSettingsState
    {
        /// <summary>
        /// PlayerPrefs keys for the stored settings; changing any of them makes earlier saves
        /// unreadable, so those values fall back to the defaults below.
        /// </summary>
        private const string BgmVolumeSaveKey = "game.settings.bgm_volume";
        private const string SfxVolumeSaveKey = "game.settings.sfx_volume";
        private const string VoiceVolumeSaveKey = "game.settings.voice_volume";
        private const string LanguageSaveKey = "game.settings.language";
        /// <summary>
        /// A binding's key is this prefix plus its enum value as an integer, built by
        /// GetInputBindingSaveKey.
        /// </summary>
        private const string InputBindingSavePrefix = "game.settings.input.";
        private const float DefaultBgmVolume = 0.30f;
        private const float DefaultSfxVolume = 0.20f;
        private const float DefaultVoiceVolume = 0.15f;
        /// <summary>
        /// Minimum left-stick length that counts as movement; GetGamepadMoveInput compares squared
        /// lengths, so the effective threshold is 0.04.
        /// </summary>
        private const float GamepadMoveDeadzone = 0.20f;
        private const GameLanguage DefaultLanguage = GameLanguage.Japanese;

        /// <summary>
        /// False until LoadIfNeeded has read PlayerPrefs; ResetForDebug also sets it so the reset
        /// defaults are not overwritten by a later load.
        /// </summary>
        private static bool loaded;
        private static float bgmVolume = DefaultBgmVolume;
        private static float sfxVolume = DefaultSfxVolume;
        private static float voiceVolume = DefaultVoiceVolume;
        private static GameLanguage language = DefaultLanguage;
        /// <summary>
        /// One KeyCode per GameInputBinding, indexed by the enum's integer value; KeyCode.None
        /// means the slot is unbound.
        /// </summary>
        private static readonly KeyCode[] inputBindings = new KeyCode[14];
        /// <summary>
        /// Remembers whether the gamepad bomb button was down on the previous IsGamepadBombPressed
        /// call, which turns a held state into a single press.
        /// </summary>
        private static bool gamepadBombWasHeld;
        /// <summary>
        /// Keys that TryReadAssignableInput will accept while rebinding, checked in this order, so
        /// when two are pressed in one frame the earlier entry wins.
        /// </summary>
        private static readonly KeyCode[] assignableKeys = new[]
        {
            KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Space, KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.A, KeyCode.B, KeyCode.C, KeyCode.D, KeyCode.E, KeyCode.F, KeyCode.G, KeyCode.H, KeyCode.I, KeyCode.J,
            KeyCode.K, KeyCode.L, KeyCode.M, KeyCode.N, KeyCode.O, KeyCode.P, KeyCode.Q, KeyCode.R, KeyCode.S, KeyCode.T,
            KeyCode.U, KeyCode.V, KeyCode.W, KeyCode.X, KeyCode.Y, KeyCode.Z,
            KeyCode.Alpha0, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
            KeyCode.Return, KeyCode.Tab, KeyCode.Escape,
            KeyCode.JoystickButton0, KeyCode.JoystickButton1, KeyCode.JoystickButton2, KeyCode.JoystickButton3, KeyCode.JoystickButton4,
            KeyCode.JoystickButton5, KeyCode.JoystickButton6, KeyCode.JoystickButton7, KeyCode.JoystickButton8, KeyCode.JoystickButton9
        };

        public static float BgmVolume
        {
            get
            {
                // Loads stored settings on first access, so the value can be read before any other
                // code has touched this class.
                LoadIfNeeded();
                return bgmVolume;
            }
        }

        public static float SfxVolume
        {
            get
            {
                LoadIfNeeded();
                return sfxVolume;
            }
        }

        public static float VoiceVolume
        {
            get
            {
                LoadIfNeeded();
                return voiceVolume;
            }
        }

        public static GameLanguage Language
        {
            get
            {
                LoadIfNeeded();
                return language;
            }
        }

        /// <summary>
        /// Reads every setting once and clamps or sanitizes it, so out-of-range stored data never
        /// reaches the rest of the game.
        /// </summary>
        public static void LoadIfNeeded()
        {
            if (loaded)
            {
                return;
            }

            // Mathf.Clamp01 keeps each volume in 0..1 even if a stored value was edited outside
            // the game; a stored 1.7 loads as 1.0.
            bgmVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(BgmVolumeSaveKey, DefaultBgmVolume));
            sfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxVolumeSaveKey, DefaultSfxVolume));
            voiceVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(VoiceVolumeSaveKey, DefaultVoiceVolume));
            // The language is stored as an integer and passed through SanitizeLanguage, so an
            // unknown number loads as Japanese.
            language = SanitizeLanguage(PlayerPrefs.GetInt(LanguageSaveKey, (int)DefaultLanguage));
            LoadInputBindings();
            // Set only after all fields are filled, so nothing reads the flag as true while values
            // are still defaults.
            loaded = true;
        }

        /// <summary>
        /// The three volume setters share one pattern: clamp, skip if unchanged, then store and
        /// save.
        /// </summary>
        public static void SetBgmVolume(float value)
        {
            LoadIfNeeded();
            float next = Mathf.Clamp01(value);
            // Mathf.Approximately skips a write when the clamped value matches the current one, so
            // dragging a slider at its limit does not call PlayerPrefs.Save every frame.
            if (Mathf.Approximately(bgmVolume, next))
            {
                return;
            }

            bgmVolume = next;
            PlayerPrefs.SetFloat(BgmVolumeSaveKey, bgmVolume);
            // Save is called on each change, so a setting survives even if the game exits without
            // a clean shutdown.
            PlayerPrefs.Save();
        }

        public static void SetSfxVolume(float value)
        {
            LoadIfNeeded();
            float next = Mathf.Clamp01(value);
            if (Mathf.Approximately(sfxVolume, next))
            {
                return;
            }

            sfxVolume = next;
            PlayerPrefs.SetFloat(SfxVolumeSaveKey, sfxVolume);
            PlayerPrefs.Save();
        }

        public static void SetVoiceVolume(float value)
        {
            LoadIfNeeded();
            float next = Mathf.Clamp01(value);
            if (Mathf.Approximately(voiceVolume, next))
            {
                return;
            }

            voiceVolume = next;
            PlayerPrefs.SetFloat(VoiceVolumeSaveKey, voiceVolume);
            PlayerPrefs.Save();
        }

        public static void SetLanguage(GameLanguage value)
        {
            LoadIfNeeded();
            // Passing the value through SanitizeLanguage means an undefined enum value is stored
            // as Japanese rather than as the raw number.
            GameLanguage next = SanitizeLanguage((int)value);
            if (language == next)
            {
                return;
            }

            language = next;
            PlayerPrefs.SetInt(LanguageSaveKey, (int)language);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Restores every default both in memory and on disk by deleting the keys, so a later fresh
        /// load also yields the defaults.
        /// </summary>
        public static void ResetForDebug()
        {
            bgmVolume = DefaultBgmVolume;
            sfxVolume = DefaultSfxVolume;
            voiceVolume = DefaultVoiceVolume;
            language = DefaultLanguage;
            ResetInputBindingsToDefault();
            // Marking the state as loaded makes the defaults set above final, with no PlayerPrefs
            // read on the next access.
            loaded = true;
            PlayerPrefs.DeleteKey(BgmVolumeSaveKey);
            PlayerPrefs.DeleteKey(SfxVolumeSaveKey);
            PlayerPrefs.DeleteKey(VoiceVolumeSaveKey);
            PlayerPrefs.DeleteKey(LanguageSaveKey);
            DeleteInputBindingKeys();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns a display name for a language; any value other than English or
        /// ChineseSimplified, Japanese included, falls through to "Japanese".
        /// </summary>
        public static string GetLanguageLabel(GameLanguage value)
        {
            return value switch
            {
                GameLanguage.English => "English",
                GameLanguage.ChineseSimplified => "Chinese",
                _ => "Japanese"
            };
        }

        /// <summary>
        /// Returns the key for one binding slot, or KeyCode.None when the enum value is outside the
        /// 14-slot table.
        /// </summary>
        public static KeyCode GetBinding(GameInputBinding binding)
        {
            LoadIfNeeded();
            int index = (int)binding;
            if (index < 0 || index >= inputBindings.Length)
            {
                return KeyCode.None;
            }

            return inputBindings[index];
        }

        /// <summary>
        /// Assigns and immediately saves one binding. Nothing here rejects a key already used by
        /// another slot or a key outside assignableKeys, so both are stored as given.
        /// </summary>
        public static void SetBinding(GameInputBinding binding, KeyCode key)
        {
            LoadIfNeeded();
            int index = (int)binding;
            if (index < 0 || index >= inputBindings.Length)
            {
                return;
            }

            // Memory and PlayerPrefs are updated together, so a later reload returns the same key.
            inputBindings[index] = key;
            PlayerPrefs.SetInt(GetInputBindingSaveKey(binding), (int)key);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Restores default bindings and deletes their saved keys, so LoadInputBindings finds no
        /// overrides afterwards.
        /// </summary>
        public static void ResetInputBindings()
        {
            LoadIfNeeded();
            ResetInputBindingsToDefault();
            DeleteInputBindingKeys();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Builds a -1..1 horizontal axis from the left and right bindings plus the gamepad x
        /// value. Holding both directions cancels to 0. Holding right (+1) while the stick gives
        /// 0.5 sums to 1.5, which the clamp limits to 1.
        /// </summary>
        public static float GetHorizontalInput()
        {
            float value = 0.0f;
            if (IsBindingHeld(GameInputBinding.MoveLeftPrimary) || IsBindingHeld(GameInputBinding.MoveLeftSecondary))
            {
                value -= 1.0f;
            }

            if (IsBindingHeld(GameInputBinding.MoveRightPrimary) || IsBindingHeld(GameInputBinding.MoveRightSecondary))
            {
                value += 1.0f;
            }

            // Gamepad input is added on top of keys rather than replacing them, which is why the
            // clamp below is needed.
            value += GetGamepadMoveInput().x;
            return Mathf.Clamp(value, -1f, 1f);
        }

        /// <summary>
        /// Vertical counterpart of GetHorizontalInput, where down bindings subtract and up bindings
        /// add before the gamepad y value is added and clamped.
        /// </summary>
        public static float GetVerticalInput()
        {
            float value = 0.0f;
            if (IsBindingHeld(GameInputBinding.MoveDownPrimary) || IsBindingHeld(GameInputBinding.MoveDownSecondary))
            {
                value -= 1.0f;
            }

            if (IsBindingHeld(GameInputBinding.MoveUpPrimary) || IsBindingHeld(GameInputBinding.MoveUpSecondary))
            {
                value += 1.0f;
            }

            value += GetGamepadMoveInput().y;
            return Mathf.Clamp(value, -1f, 1f);
        }

        /// <summary>
        /// True while any attack binding or any of the fixed gamepad attack buttons is held.
        /// </summary>
        public static bool IsAttackHeld()
        {
            return IsBindingHeld(GameInputBinding.AttackPrimary)
                || IsBindingHeld(GameInputBinding.AttackSecondary)
                || IsGamepadAttackHeld();
        }

        public static bool IsFocusHeld()
        {
            return IsBindingHeld(GameInputBinding.FocusPrimary)
                || IsBindingHeld(GameInputBinding.FocusSecondary)
                || IsGamepadFocusHeld();
        }

        /// <summary>
        /// Edge-triggered, unlike the held checks. The middle mouse button is checked directly,
        /// outside the binding table. Because || stops at the first true term, the gamepad edge
        /// state in IsGamepadBombPressed is only updated on calls where the earlier checks are
        /// false.
        /// </summary>
        public static bool IsBombPressed()
        {
            return Input.GetKeyDown(KeyCode.Mouse2)
                || IsBindingPressed(GameInputBinding.BombPrimary)
                || IsBindingPressed(GameInputBinding.BombSecondary)
                || IsGamepadBombPressed();
        }

        /// <summary>
        /// Menu input uses fixed keys and ignores the binding table, so rebinding gameplay controls
        /// never changes menu navigation.
        /// </summary>
        public static bool IsUiSubmitPressed()
        {
            return Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.Z)
                || Input.GetKeyDown(KeyCode.Space)
                || IsGamepadUiSubmitPressed();
        }

        public static bool IsUiCancelPressed()
        {
            return Input.GetKeyDown(KeyCode.Escape) || IsGamepadUiCancelPressed();
        }

        public static bool IsUiSkipPressed()
        {
            return Input.GetKeyDown(KeyCode.Tab) || IsGamepadUiSkipPressed();
        }

        public static bool IsUiUpPressed()
        {
            return Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W) || IsGamepadUiUpPressed();
        }

        public static bool IsUiDownPressed()
        {
            return Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S) || IsGamepadUiDownPressed();
        }

        public static bool IsUiLeftPressed()
        {
            return Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) || IsGamepadUiLeftPressed();
        }

        public static bool IsUiRightPressed()
        {
            return Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) || IsGamepadUiRightPressed();
        }

        /// <summary>
        /// The gamepad start button also counts as submit and skip, so a single start press is
        /// reported by all three of these checks in the same frame.
        /// </summary>
        public static bool IsUiMenuPressed()
        {
            return Input.GetKeyDown(KeyCode.O) || IsGamepadUiMenuPressed();
        }

        /// <summary>
        /// Polls for the first newly pressed key or button this frame, for use while rebinding.
        /// Keyboard and mouse entries are checked before Input System gamepad buttons, and when
        /// nothing is pressed key is None and the result is false.
        /// </summary>
        public static bool TryReadAssignableInput(out KeyCode key)
        {
            for (int i = 0; i < assignableKeys.Length; i++)
            {
                KeyCode candidate = assignableKeys[i];
                if (Input.GetKeyDown(candidate))
                {
                    key = candidate;
                    return true;
                }
            }

            // Input System gamepads are polled separately because their buttons may not be
            // reported through the legacy JoystickButton codes.
            if (TryReadAssignableGamepadButton(out key))
            {
                return true;
            }

            key = KeyCode.None;
            return false;
        }

        /// <summary>
        /// Display name for the key currently bound to a slot; an unbound or out-of-range slot
        /// shows "None".
        /// </summary>
        public static string GetBindingLabel(GameInputBinding binding)
        {
            return GetKeyLabel(GetBinding(binding));
        }

        public static string GetKeyLabel(KeyCode key)
        {
            // Gamepad codes get face-button names matching the layout that IsGamepadKeyHeld
            // assumes; any key without an entry falls back to its enum name.
            return key switch
            {
                KeyCode.Mouse0 => "Left Mouse",
                KeyCode.Mouse1 => "Right Mouse",
                KeyCode.Mouse2 => "Middle Mouse",
                KeyCode.UpArrow => "Up",
                KeyCode.DownArrow => "Down",
                KeyCode.LeftArrow => "Left",
                KeyCode.RightArrow => "Right",
                KeyCode.LeftShift => "L Shift",
                KeyCode.RightShift => "R Shift",
                KeyCode.JoystickButton0 => "Gamepad South",
                KeyCode.JoystickButton1 => "Gamepad East",
                KeyCode.JoystickButton2 => "Gamepad West",
                KeyCode.JoystickButton3 => "Gamepad North",
                KeyCode.JoystickButton4 => "LB",
                KeyCode.JoystickButton5 => "RB",
                KeyCode.JoystickButton6 => "Back",
                KeyCode.JoystickButton7 => "Start",
                KeyCode.JoystickButton8 => "L Stick",
                KeyCode.JoystickButton9 => "R Stick",
                KeyCode.None => "None",
                _ => key.ToString()
            };
        }

        private static bool IsBindingHeld(GameInputBinding binding)
        {
            KeyCode key = GetBinding(binding);
            // A bound key counts if either the legacy Input API or any Input System gamepad
            // reports it. The gamepad path only matches JoystickButton0 to 9.
            return key != KeyCode.None && (Input.GetKey(key) || IsInputSystemGamepadKeyHeld(key));
        }

        private static bool IsBindingPressed(GameInputBinding binding)
        {
            KeyCode key = GetBinding(binding);
            return key != KeyCode.None && (Input.GetKeyDown(key) || IsInputSystemGamepadKeyPressed(key));
        }

        /// <summary>
        /// Returns the first movement found across all gamepads, in list order. On each pad the
        /// d-pad wins over the stick. The stick value is returned unscaled once it passes the
        /// deadzone: (0.15, 0.1) has a squared length of 0.0325, below 0.04, so it is ignored.
        /// </summary>
        private static Vector2 GetGamepadMoveInput()
        {
            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.all[i];
                Vector2 dpad = gamepad.dpad.ReadValue();
                // The tiny threshold treats any d-pad direction as input while ignoring float
                // noise at rest.
                if (dpad.sqrMagnitude > 0.001f)
                {
                    return dpad;
                }

                Vector2 stick = gamepad.leftStick.ReadValue();
                if (stick.sqrMagnitude >= GamepadMoveDeadzone * GamepadMoveDeadzone)
                {
                    return stick;
                }
            }

            return Vector2.zero;
        }

        private static bool IsGamepadAttackHeld()
        {
            // Legacy joystick buttons and the "Fire1" virtual button are checked before the Input
            // System pads, and any one of them is enough.
            if (Input.GetKey(KeyCode.JoystickButton0)
                || Input.GetKey(KeyCode.JoystickButton5)
                || Input.GetButton("Fire1"))
            {
                return true;
            }

            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.all[i];
                if (gamepad.buttonSouth.isPressed || gamepad.rightShoulder.isPressed)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsGamepadFocusHeld()
        {
            // Focus on a gamepad is the left shoulder, through the legacy code or the Input
            // System, or the left trigger once it counts as pressed.
            if (Input.GetKey(KeyCode.JoystickButton4))
            {
                return true;
            }

            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.all[i];
                if (gamepad.leftTrigger.isPressed || gamepad.leftShoulder.isPressed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts the held state into a single-frame press by comparing against the previous
        /// call. This relies on one call per frame: a second call in the same frame sees
        /// gamepadBombWasHeld already true and returns false.
        /// </summary>
        private static bool IsGamepadBombPressed()
        {
            bool held = IsGamepadBombHeld();
            bool pressed = held && !gamepadBombWasHeld;
            gamepadBombWasHeld = held;
            return pressed;
        }

        private static bool IsGamepadBombHeld()
        {
            // Combines the legacy JoystickButton2 code with buttonWest on any Input System pad, so
            // either source alone counts as held.
            bool held = Input.GetKey(KeyCode.JoystickButton2);
            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                if (UnityEngine.InputSystem.Gamepad.all[i].buttonWest.isPressed)
                {
                    held = true;
                    break;
                }
            }

            return held;
        }

        /// <summary>
        /// Maps a newly pressed Input System button to the same JoystickButton code that
        /// IsGamepadKeyHeld and IsGamepadKeyPressed translate back. A button captured here
        /// therefore works as a binding on pads the legacy API does not see. Pads are scanned in
        /// order, and on each pad the checks run south first.
        /// </summary>
        private static bool TryReadAssignableGamepadButton(out KeyCode key)
        {
            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.all[i];
                if (gamepad.buttonSouth.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton0;
                    return true;
                }

                if (gamepad.buttonEast.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton1;
                    return true;
                }

                if (gamepad.buttonWest.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton2;
                    return true;
                }

                if (gamepad.buttonNorth.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton3;
                    return true;
                }

                if (gamepad.leftShoulder.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton4;
                    return true;
                }

                if (gamepad.rightShoulder.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton5;
                    return true;
                }

                if (gamepad.selectButton.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton6;
                    return true;
                }

                if (gamepad.startButton.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton7;
                    return true;
                }

                if (gamepad.leftStickButton.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton8;
                    return true;
                }

                if (gamepad.rightStickButton.wasPressedThisFrame)
                {
                    key = KeyCode.JoystickButton9;
                    return true;
                }
            }

            key = KeyCode.None;
            return false;
        }

        /// <summary>
        /// True if the given joystick code is held on any connected Input System gamepad; codes
        /// outside JoystickButton0 to 9 always give false.
        /// </summary>
        private static bool IsInputSystemGamepadKeyHeld(KeyCode key)
        {
            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                if (IsGamepadKeyHeld(UnityEngine.InputSystem.Gamepad.all[i], key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Frame-press counterpart of IsInputSystemGamepadKeyHeld, used by IsBindingPressed.
        /// </summary>
        private static bool IsInputSystemGamepadKeyPressed(KeyCode key)
        {
            int count = UnityEngine.InputSystem.Gamepad.all.Count;
            for (int i = 0; i < count; i++)
            {
                if (IsGamepadKeyPressed(UnityEngine.InputSystem.Gamepad.all[i], key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The JoystickButton numbering here must stay in step with TryReadAssignableGamepadButton,
        /// IsGamepadKeyPressed and GetKeyLabel, or saved bindings stop matching the physical
        /// button.
        /// </summary>
        private static bool IsGamepadKeyHeld(UnityEngine.InputSystem.Gamepad gamepad, KeyCode key)
        {
            return key switch
            {
                KeyCode.JoystickButton0 => gamepad.buttonSouth.isPressed,
                KeyCode.JoystickButton1 => gamepad.buttonEast.isPressed,
                KeyCode.JoystickButton2 => gamepad.buttonWest.isPressed,
                KeyCode.JoystickButton3 => gamepad.buttonNorth.isPressed,
                KeyCode.JoystickButton4 => gamepad.leftShoulder.isPressed,
                KeyCode.JoystickButton5 => gamepad.rightShoulder.isPressed,
                KeyCode.JoystickButton6 => gamepad.selectButton.isPressed,
                KeyCode.JoystickButton7 => gamepad.startButton.isPressed,
                KeyCode.JoystickButton8 => gamepad.leftStickButton.isPressed,
                KeyCode.JoystickButton9 => gamepad.rightStickButton.isPressed,
                _ => false
            };
        }

        private static bool IsGamepadKeyPressed(UnityEngine.InputSystem.Gamepad gamepad, KeyCode key)
        {
            return key switch
            {
                KeyCode.JoystickButton0 => gamepad.buttonSouth.wasPressedThisFrame,
                KeyCode.JoystickButton1 => gamepad.buttonEast.wasPressedThisFrame,
                KeyCode.JoystickButton2 => gamepad.buttonWest.wasPressedThisFrame,
                KeyCode.JoystickButton3 => gamepad.buttonNorth.wasPressedThisFrame,
                KeyCode.JoystickButton4 => gamepad.leftShoulder.wasPressedThisFrame,
                KeyCode.JoystickButton5 => gamepad.rightShoulder.wasPressedThisFrame,
                KeyCode.JoystickButton6 => gamepad.selectButton.wasPressedThisFrame,
                KeyCode.JoystickButton7 => gamepad.startButton.wasPressedThisFrame,
                KeyCode.JoystickButton8 => gamepad.leftStickButton.wasPressedThisFrame,
                KeyCode.JoystickButton9 => gamepad.rightStickButton.wasPressedThisFrame,
                _ => false
            };
        }

        private static bool IsGamepadUiSubmitPressed()
        {
            // Menu checks read only Gamepad.current, unlike gameplay checks, which scan every pad;
            // with no gamepad this returns false.
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && (gamepad.buttonSouth.wasPressedThisFrame || gamepad.startButton.wasPressedThisFrame);
        }

        private static bool IsGamepadUiCancelPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && gamepad.buttonEast.wasPressedThisFrame;
        }

        private static bool IsGamepadUiSkipPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && gamepad.startButton.wasPressedThisFrame;
        }

        private static bool IsGamepadUiMenuPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && gamepad.startButton.wasPressedThisFrame;
        }

        private static bool IsGamepadUiUpPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            // A stick direction counts once, on the frame it first crosses the button threshold,
            // so holding the stick does not repeat the move.
            return gamepad != null && (gamepad.dpad.up.wasPressedThisFrame || gamepad.leftStick.up.wasPressedThisFrame);
        }

        private static bool IsGamepadUiDownPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && (gamepad.dpad.down.wasPressedThisFrame || gamepad.leftStick.down.wasPressedThisFrame);
        }

        private static bool IsGamepadUiLeftPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && (gamepad.dpad.left.wasPressedThisFrame || gamepad.leftStick.left.wasPressedThisFrame);
        }

        private static bool IsGamepadUiRightPressed()
        {
            UnityEngine.InputSystem.Gamepad gamepad = UnityEngine.InputSystem.Gamepad.current;
            return gamepad != null && (gamepad.dpad.right.wasPressedThisFrame || gamepad.leftStick.right.wasPressedThisFrame);
        }

        /// <summary>
        /// Fills defaults first, then overwrites only slots that have a saved key, so bindings
        /// added later keep their defaults on old saves.
        /// </summary>
        private static void LoadInputBindings()
        {
            ResetInputBindingsToDefault();
            for (int i = 0; i < inputBindings.Length; i++)
            {
                string saveKey = GetInputBindingSaveKey((GameInputBinding)i);
                if (PlayerPrefs.HasKey(saveKey))
                {
                    // The stored integer is cast back to KeyCode without checking it against
                    // assignableKeys.
                    inputBindings[i] = (KeyCode)PlayerPrefs.GetInt(saveKey, (int)inputBindings[i]);
                }
            }
        }

        /// <summary>
        /// Sets every one of the 14 default slots. BombSecondary defaults to a gamepad code, which
        /// IsBindingPressed checks through both the legacy and the Input System paths.
        /// </summary>
        private static void ResetInputBindingsToDefault()
        {
            inputBindings[(int)GameInputBinding.MoveUpPrimary] = KeyCode.W;
            inputBindings[(int)GameInputBinding.MoveUpSecondary] = KeyCode.UpArrow;
            inputBindings[(int)GameInputBinding.MoveDownPrimary] = KeyCode.S;
            inputBindings[(int)GameInputBinding.MoveDownSecondary] = KeyCode.DownArrow;
            inputBindings[(int)GameInputBinding.MoveLeftPrimary] = KeyCode.A;
            inputBindings[(int)GameInputBinding.MoveLeftSecondary] = KeyCode.LeftArrow;
            inputBindings[(int)GameInputBinding.MoveRightPrimary] = KeyCode.D;
            inputBindings[(int)GameInputBinding.MoveRightSecondary] = KeyCode.RightArrow;
            inputBindings[(int)GameInputBinding.AttackPrimary] = KeyCode.Mouse0;
            inputBindings[(int)GameInputBinding.AttackSecondary] = KeyCode.Space;
            inputBindings[(int)GameInputBinding.FocusPrimary] = KeyCode.Mouse1;
            inputBindings[(int)GameInputBinding.FocusSecondary] = KeyCode.LeftShift;
            inputBindings[(int)GameInputBinding.BombPrimary] = KeyCode.Z;
            inputBindings[(int)GameInputBinding.BombSecondary] = KeyCode.JoystickButton2;
        }

        /// <summary>
        /// Deletes the saved key for every slot index 0 to 13, matching the keys LoadInputBindings
        /// reads.
        /// </summary>
        private static void DeleteInputBindingKeys()
        {
            for (int i = 0; i < inputBindings.Length; i++)
            {
                PlayerPrefs.DeleteKey(GetInputBindingSaveKey((GameInputBinding)i));
            }
        }

        /// <summary>
        /// For example, the slot with enum value 3 is stored under "game.settings.input.3".
        /// </summary>
        private static string GetInputBindingSaveKey(GameInputBinding binding)
        {
            return InputBindingSavePrefix + ((int)binding).ToString();
        }

        /// <summary>
        /// Maps an integer to a supported language. Only the English and ChineseSimplified values
        /// pass through; every other number, such as 7, becomes Japanese.
        /// </summary>
        private static GameLanguage SanitizeLanguage(int value)
        {
            if (value == (int)GameLanguage.English)
            {
                return GameLanguage.English;
            }

            if (value == (int)GameLanguage.ChineseSimplified)
            {
                return GameLanguage.ChineseSimplified;
            }

            return GameLanguage.Japanese;
        }
    }

    /// <summary>
    /// Keeps the attached camera's viewport at LogicalScreenUtility.TargetAspect by shrinking its
    /// normalized rect, and paints the unused area with a hidden background camera.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class GameWindowAspectController : MonoBehaviour
    {
        /// <summary>
        /// Filled by Reset in the editor or by Awake at runtime from this object's Camera;
        /// ApplyIfNeeded does nothing while it is null.
        /// </summary>
        [SerializeField] private Camera targetCamera;
        [SerializeField] private Color letterboxColor = Color.black;
        [SerializeField] private bool enforceMinimumWindowSize = true;

        /// <summary>
        /// The -1 sentinels never equal a real screen size, so the first unforced check always
        /// applies a rect.
        /// </summary>
        private int lastScreenWidth = -1;
        private int lastScreenHeight = -1;
        private Rect lastCameraRect = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Created at runtime by EnsureBackfillCamera and hidden from the hierarchy, so it is not
        /// stored in the scene.
        /// </summary>
        private Camera backfillCamera;

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset, so the camera
        /// field starts filled in.
        /// </summary>
        private void Reset()
        {
            targetCamera = GetComponent<Camera>();
        }

        private void Awake()
        {
            if (targetCamera == null)
            {
                targetCamera = GetComponent<Camera>();
            }

            EnsureBackfillCamera();
            ApplyIfNeeded(force: true);
        }

        /// <summary>
        /// Awake and OnEnable both run on startup; the null guard in EnsureBackfillCamera stops a
        /// second backfill camera from being created.
        /// </summary>
        private void OnEnable()
        {
            EnsureBackfillCamera();
            ApplyIfNeeded(force: true);
        }

        private void LateUpdate()
        {
            ApplyIfNeeded(force: false);
        }

        /// <summary>
        /// Returns the camera to a full-screen viewport so it renders normally while this component
        /// is off.
        /// </summary>
        private void OnDisable()
        {
            if (targetCamera != null)
            {
                targetCamera.rect = new Rect(0f, 0f, 1f, 1f);
            }
        }

        /// <summary>
        /// Recomputes the letterbox only when the effective size changes, unless force is set. Rect
        /// changes are compared separately, so resizing within the same aspect does not reassign
        /// the camera rect.
        /// </summary>
        private void ApplyIfNeeded(bool force)
        {
            if (targetCamera == null)
            {
                return;
            }

            int width = Screen.width;
            int height = Screen.height;
            // Skips sizes of zero or less, which also keeps ComputeLetterboxRect from dividing by
            // zero.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            if (enforceMinimumWindowSize)
            {
                LogicalScreenUtility.EnforceMinimumWindowSize();
                // The computation uses the size raised to the minimum, so the rect matches the
                // enforced window even before Screen.width and Screen.height report it.
                width = Mathf.Max(width, LogicalScreenUtility.MinimumWindowWidth);
                height = Mathf.Max(height, LogicalScreenUtility.MinimumWindowHeight);
            }

            // The clamped size is compared, so a window held below the minimum does not trigger a
            // recompute every frame.
            if (!force && width == lastScreenWidth && height == lastScreenHeight)
            {
                return;
            }

            Rect letterboxRect = ComputeLetterboxRect(width, height);
            if (force || letterboxRect != lastCameraRect)
            {
                targetCamera.rect = letterboxRect;
                lastCameraRect = letterboxRect;
            }

            if (backfillCamera != null)
            {
                backfillCamera.backgroundColor = letterboxColor;
                // The backfill stays 100 depth units below the target camera and so renders first;
                // the target then draws over it only inside its rect, leaving the colored bars
                // around it.
                backfillCamera.depth = targetCamera.depth - 100f;
            }

            lastScreenWidth = width;
            lastScreenHeight = height;
        }

        /// <summary>
        /// Returns a centered normalized rect with the target aspect. A wider window gets side bars
        /// and a taller one gets top and bottom bars. With a target of 1.5, an 1800x900 window
        /// (aspect 2.0) gives width 0.75 at x 0.125, and a 1200x1000 window (aspect 1.2) gives
        /// height 0.8 at y 0.1.
        /// </summary>
        private static Rect ComputeLetterboxRect(int width, int height)
        {
            // The float cast keeps the division from truncating to an integer aspect.
            float currentAspect = (float)width / height;

            if (currentAspect > LogicalScreenUtility.TargetAspect)
            {
                float normalizedWidth = LogicalScreenUtility.TargetAspect / currentAspect;
                return new Rect((1f - normalizedWidth) * 0.5f, 0f, normalizedWidth, 1f);
            }

            float normalizedHeight = currentAspect / LogicalScreenUtility.TargetAspect;
            float normalizedY = (1f - normalizedHeight) * 0.5f;
            return new Rect(0f, normalizedY, 1f, normalizedHeight);
        }

        /// <summary>
        /// Creates the solid-color background camera once and reuses it after that.
        /// </summary>
        private void EnsureBackfillCamera()
        {
            if (backfillCamera != null)
            {
                return;
            }

            var cameraObject = new GameObject("LetterboxBackfillCamera");
            // HideAndDontSave keeps the helper out of the hierarchy and out of saved scenes, so it
            // never becomes a persistent object.
            cameraObject.hideFlags = HideFlags.HideAndDontSave;
            cameraObject.transform.SetParent(transform, false);

            backfillCamera = cameraObject.AddComponent<Camera>();
            backfillCamera.clearFlags = CameraClearFlags.SolidColor;
            backfillCamera.backgroundColor = letterboxColor;
            // A culling mask of 0 renders no objects, so the camera only clears the screen to
            // letterboxColor.
            backfillCamera.cullingMask = 0;
            backfillCamera.orthographic = true;
            backfillCamera.orthographicSize = 1f;
            backfillCamera.nearClipPlane = 0.01f;
            backfillCamera.farClipPlane = 1f;
            // When no target camera exists yet, -100 is used, and ApplyIfNeeded corrects the depth
            // once a target is present.
            backfillCamera.depth = targetCamera != null ? targetCamera.depth - 100f : -100f;
            backfillCamera.useOcclusionCulling = false;
            backfillCamera.allowHDR = false;
            backfillCamera.allowMSAA = false;
        }
    }
}
