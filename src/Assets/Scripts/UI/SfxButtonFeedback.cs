/*
 * Gives a button audio and visual focus feedback: hover and selection play the hover cue, while
 * click and submit play the submit cue, all through SfxDirector. While the button is selected, an
 * Outline on its graphic is enabled. Selecting also scrolls a parent ScrollRect so the item comes
 * into view.
 */
using Game.Systems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Game.UI
{
    public sealed class SfxButtonFeedback : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        [SerializeField] private SfxCueId hoverCue = SfxCueId.ButtonHover;
        [SerializeField] private SfxCueId submitCue = SfxCueId.ButtonSubmit;
        [SerializeField] private Color selectedOutlineColor = new Color(1f, 0.86f, 0.32f, 1f);
        [SerializeField] private Vector2 selectedOutlineDistance = new Vector2(5f, -5f);

        private Graphic selectionGraphic;
        private Outline selectionOutline;

        private void Awake()
        {
            EnsureSelectionOutline();
        }

        /// <summary>
        /// Turns the outline off so it is not left lit when the object is enabled again without
        /// being selected.
        /// </summary>
        private void OnDisable()
        {
            if (selectionOutline != null)
            {
                selectionOutline.enabled = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            SfxDirector.Play(hoverCue);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            SfxDirector.Play(submitCue);
        }

        public void OnSelect(BaseEventData eventData)
        {
            SetSelectedVisual(true);
            EnsureVisibleInParentScrollRect();
            SfxDirector.Play(hoverCue);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            SetSelectedVisual(false);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            SfxDirector.Play(submitCue);
        }

        private void SetSelectedVisual(bool selected)
        {
            EnsureSelectionOutline();
            if (selectionOutline != null)
            {
                selectionOutline.enabled = selected;
            }
        }

        /// <summary>
        /// Prefers this object's own Graphic, then the Selectable's target graphic, and does
        /// nothing if neither exists. An existing Outline is reused, otherwise one is added. Its
        /// color and offset are overwritten from the serialized fields, and turning useGraphicAlpha
        /// off keeps the outline's own alpha.
        /// </summary>
        private void EnsureSelectionOutline()
        {
            if (selectionOutline != null)
            {
                return;
            }

            selectionGraphic = GetComponent<Graphic>();
            if (selectionGraphic == null)
            {
                Selectable selectable = GetComponent<Selectable>();
                if (selectable != null)
                {
                    selectionGraphic = selectable.targetGraphic;
                }
            }

            if (selectionGraphic == null)
            {
                return;
            }

            selectionOutline = selectionGraphic.GetComponent<Outline>();
            if (selectionOutline == null)
            {
                selectionOutline = selectionGraphic.gameObject.AddComponent<Outline>();
            }

            selectionOutline.effectColor = selectedOutlineColor;
            selectionOutline.effectDistance = selectedOutlineDistance;
            selectionOutline.useGraphicAlpha = false;
            selectionOutline.enabled = false;
        }

        /// <summary>
        /// Maps the sibling index linearly onto the vertical scroll position, where 1 is the top:
        /// with 5 children, index 0 gives 1, index 2 gives 1 - 2/4 = 0.5 and the last gives 0. It
        /// acts only for direct children of the ScrollRect's content, and a single child leaves the
        /// position alone.
        /// </summary>
        private void EnsureVisibleInParentScrollRect()
        {
            ScrollRect scrollRect = GetComponentInParent<ScrollRect>();
            if (scrollRect == null || scrollRect.content == null || transform.parent != scrollRect.content)
            {
                return;
            }

            int count = scrollRect.content.childCount;
            if (count <= 1)
            {
                return;
            }

            int index = transform.GetSiblingIndex();
            scrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(index / (float)(count - 1));
        }
    }
}
