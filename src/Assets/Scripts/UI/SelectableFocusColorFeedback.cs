/*
 * Tints a UI element's graphic with focusedColor while it is the EventSystem's current selection
 * and restores its earlier color otherwise. The graphic is the Selectable's target graphic, or
 * this object's own Graphic when there is no Selectable, and its color is captured once, when it
 * is first found.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.UI
{
    public sealed class SelectableFocusColorFeedback : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private Color focusedColor = new Color(1f, 0.78f, 0.12f, 1f);

        private Graphic targetGraphic;
        private Color originalColor;
        private bool selected;

        private void Awake()
        {
            CacheTargetGraphic();
        }

        public void OnSelect(BaseEventData eventData)
        {
            CacheTargetGraphic();
            selected = true;
            ApplyColor();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            selected = false;
            ApplyColor();
        }

        /// <summary>
        /// Polling the EventSystem each frame keeps the tint right even when selection changes
        /// without a deselect event reaching this object, and reapplying every frame overrides
        /// other writes to the color.
        /// </summary>
        private void LateUpdate()
        {
            bool isSelected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
            if (selected != isSelected)
            {
                selected = isSelected;
            }

            ApplyColor();
        }

        private void CacheTargetGraphic()
        {
            if (targetGraphic != null)
            {
                return;
            }

            Selectable selectable = GetComponent<Selectable>();
            targetGraphic = selectable != null ? selectable.targetGraphic : GetComponent<Graphic>();
            if (targetGraphic != null)
            {
                originalColor = targetGraphic.color;
            }
        }

        private void ApplyColor()
        {
            if (targetGraphic == null)
            {
                return;
            }

            targetGraphic.color = selected ? focusedColor : originalColor;
        }
    }
}
