// Stand-in for the Unity engine API: uGUI components hold their data; nothing is laid out or drawn; Selectables navigate
// in hierarchy order; Button and Toggle react to submit and to the host's clicks.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Selectable's automatic navigation orders Selectables by a key of sibling indices from the
    /// root down, and takes the nearest active, interactable one before or after itself in that
    /// order. Button.ClickByText routes a left click through ExecuteEvents to the first active,
    /// interactable Button whose name or active child label matches the trimmed text.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        private string m_Text = string.Empty;

        public Font font { get; set; }
        public virtual string text { get => m_Text; set => m_Text = value ?? string.Empty; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public class Image : MaskableGraphic
    {
        private float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        private bool m_Interactable = true;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }

                m_Interactable = value;
                EventSystem system = EventSystem.current;
                if (!value && system != null && gameObject != null && system.currentSelectedGameObject == gameObject)
                {
                    system.SetSelectedGameObject(null);
                }
            }
        }

        protected override void Awake()
        {
            if (targetGraphic == null)
            {
                targetGraphic = GetComponent<Graphic>();
            }
        }

        public virtual Selectable FindSelectableOnUp() => FindSelectable(Navigation.Mode.Vertical, navigation.selectOnUp, false);
        public virtual Selectable FindSelectableOnDown() => FindSelectable(Navigation.Mode.Vertical, navigation.selectOnDown, true);
        public virtual Selectable FindSelectableOnLeft() => FindSelectable(Navigation.Mode.Horizontal, navigation.selectOnLeft, false);
        public virtual Selectable FindSelectableOnRight() => FindSelectable(Navigation.Mode.Horizontal, navigation.selectOnRight, true);

        /// <summary>
        /// Unity chooses the neighbour by on-screen position and move direction, but this stub
        /// compares hierarchy keys only. For example, a Selectable at [0,1] moving down takes its
        /// own child [0,1,0] ahead of [0,2], because a key that is a prefix of another sorts first.
        /// Moving up from [0,2] takes the last key below it, so [0,1,0] beats [0,1]. Both Unity and
        /// this stub return the assigned target as-is in Explicit mode.
        /// </summary>
        private Selectable FindSelectable(Navigation.Mode axis, Selectable explicitTarget, bool forward)
        {
            Navigation.Mode mode = navigation.mode;
            if (mode == Navigation.Mode.Explicit)
            {
                return explicitTarget;
            }

            if ((mode & axis) == 0)
            {
                return null;
            }

            int direction = forward ? 1 : -1;
            List<int> selfKey = HierarchyKey(transform);
            Selectable best = null;
            List<int> bestKey = null;
            foreach (Selectable candidate in FindObjectsByType<Selectable>(FindObjectsSortMode.None))
            {
                if (candidate == this || !candidate.isActiveAndEnabled || !candidate.interactable || candidate.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }

                List<int> key = HierarchyKey(candidate.transform);
                if (CompareKeys(key, selfKey) * direction > 0 && (best == null || CompareKeys(key, bestKey) * direction < 0))
                {
                    best = candidate;
                    bestKey = key;
                }
            }

            return best;
        }

        private static List<int> HierarchyKey(Transform t)
        {
            var key = new List<int>();
            for (; t != null; t = t.parent)
            {
                key.Insert(0, t.GetSiblingIndex());
            }

            return key;
        }

        private static int CompareKeys(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }

            return a.Count.CompareTo(b.Count);
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable target = eventData.moveDir switch
            {
                MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Down => FindSelectableOnDown(),
                MoveDirection.Left => FindSelectableOnLeft(),
                MoveDirection.Right => FindSelectableOnRight(),
                _ => null
            };
            if (target != null && target.isActiveAndEnabled)
            {
                eventData.selectedObject = target.gameObject;
            }
        }

        /// <summary>
        /// These bodies are empty in this stub, whereas Unity's Selectable records hover and
        /// selection state here and runs the colour transition on targetGraphic.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (isActiveAndEnabled && interactable)
            {
                onClick.Invoke();
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        /// <summary>
        /// Unity's Button has no such method. Buttons are checked in FindObjectsByType order, which
        /// is not sorted, so when several match, the one clicked is whichever comes first.
        /// </summary>
        public static bool ClickByText(string text)
        {
            string wanted = (text ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                return false;
            }

            foreach (Button button in FindObjectsByType<Button>(FindObjectsSortMode.None))
            {
                if (!button.isActiveAndEnabled || !button.interactable || !IsNamedOrLabelled(button, wanted))
                {
                    continue;
                }

                var eventData = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = Input.mousePosition };
                ExecuteEvents.Execute(button.gameObject, eventData, ExecuteEvents.pointerClickHandler);
                return true;
            }

            return false;
        }

        private static bool IsNamedOrLabelled(Button button, string wanted)
        {
            if (button.gameObject.name.Trim() == wanted)
            {
                return true;
            }

            foreach (Text label in button.GetComponentsInChildren<Text>())
            {
                if (label.isActiveAndEnabled && label.text.Trim() == wanted)
                {
                    return true;
                }
            }

            foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>())
            {
                if (label.isActiveAndEnabled && (label.text ?? string.Empty).Trim() == wanted)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool m_IsOn;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>
        /// Unity also consults a ToggleGroup and fades the graphic on or off. This stub keeps no
        /// group and leaves graphic untouched: it only stores the value and fires onValueChanged.
        /// </summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                {
                    return;
                }

                m_IsOn = value;
                onValueChanged.Invoke(m_IsOn);
            }
        }

        private void InternalToggle()
        {
            if (isActiveAndEnabled && interactable)
            {
                isOn = !isOn;
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                InternalToggle();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class Dropdown : Selectable
    {
        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public Image itemImage { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        /// <summary>
        /// Unity works this value out from the content and viewport bounds and scrolls when it is
        /// set. Here it is only a stored number, starting at 1.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster { }

    public abstract class LayoutGroup : UIBehaviour
    {
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }
}
