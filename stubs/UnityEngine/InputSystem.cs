// Stand-in for the Unity engine API: the Input System's gamepad types exist, but no device is ever connected, so
// Gamepad.current is null, Gamepad.all is empty and controls read their default values.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => default;
    }

    public class InputDevice : InputControl { }

    public class Gamepad : InputDevice
    {
        private static readonly Gamepad[] s_Gamepads = new Gamepad[0];

        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(s_Gamepads);

        public ButtonControl buttonNorth { get; protected set; }
        public ButtonControl buttonSouth { get; protected set; }
        public ButtonControl buttonEast { get; protected set; }
        public ButtonControl buttonWest { get; protected set; }
        public ButtonControl leftShoulder { get; protected set; }
        public ButtonControl rightShoulder { get; protected set; }
        public ButtonControl leftTrigger { get; protected set; }
        public ButtonControl leftStickButton { get; protected set; }
        public ButtonControl rightStickButton { get; protected set; }
        public ButtonControl startButton { get; protected set; }
        public ButtonControl selectButton { get; protected set; }
        public DpadControl dpad { get; protected set; }
        public StickControl leftStick { get; protected set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        public bool isPressed => ReadValue() >= 0.5f;
        public bool wasPressedThisFrame => false;
    }

    public class Vector2Control : InputControl<Vector2> { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; set; }
        public ButtonControl down { get; set; }
        public ButtonControl left { get; set; }
        public ButtonControl right { get; set; }
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; set; }
        public ButtonControl down { get; set; }
        public ButtonControl left { get; set; }
        public ButtonControl right { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Unlike Unity's ReadOnlyArray, this struct has no enumerator, so it can't be used in foreach;
    /// only Count and the indexer exist.
    /// </summary>
    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
        }

        public int Count => m_Array?.Length ?? 0;
        /// <summary>
        /// An index past the end of a non-null array throws IndexOutOfRangeException, where Unity's
        /// ReadOnlyArray throws ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => m_Array != null ? m_Array[index] : throw new System.ArgumentOutOfRangeException(nameof(index));
    }
}
