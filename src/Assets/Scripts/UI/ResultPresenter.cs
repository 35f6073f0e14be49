/*
 * Fills a results overlay with a run's training-point breakdown, carry rate and wallet change,
 * then shows it; Hide only deactivates the root. Show first restyles the root as a centered panel
 * sized from the screen and makes sure a dark background Image exists. It reuses the assigned
 * Image, then the root's own Image, or else creates a stretched child. Every label is optional and
 * a missing one is skipped. Two fallbacks fold the iai-clear line into the stage label and the
 * wallet change into the confirmed label when those labels are unassigned.
 */
using System;
using Game.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game.UI
{
    public sealed class ResultPresenter : MonoBehaviour
    {
        /// <summary>
        /// Fractions of the current screen size used for the panel; ApplyOverlayStyle clamps them
        /// to 0.2–1 again, since the Range attribute only limits the Inspector.
        /// </summary>
        [Range(0.2f, 1f)]
        [SerializeField] private float panelWidthRatio = 0.78f;
        [Range(0.2f, 1f)]
        [SerializeField] private float panelHeightRatio = 0.72f;
        [Range(0f, 1f)]
        [SerializeField] private float panelAlpha = 0.74f;
        [SerializeField] private GameObject root;
        [SerializeField] private Image panelBackground;
        [SerializeField] private TMP_Text headerText;
        [SerializeField] private TMP_Text grazeText;
        [SerializeField] private TMP_Text killText;
        [SerializeField] private TMP_Text phaseText;
        [SerializeField] private TMP_Text iaiClearText;
        [SerializeField] private TMP_Text stageText;
        [SerializeField] private TMP_Text carryText;
        [SerializeField] private TMP_Text confirmedText;
        [SerializeField] private TMP_Text walletText;

        /// <summary>
        /// Each call re-applies the overlay style before activating the root, so the panel size
        /// follows the screen size at the moment of showing. The "0" format rounds to a whole
        /// number, so 12.6 shows as 13.
        /// </summary>
        public void Show(FPResult result, bool stageClear, int walletBefore, int walletAfter)
        {
            ApplyOverlayStyle();
            if (root != null)
            {
                root.SetActive(true);
            }

            if (headerText != null)
            {
                headerText.SetText(stageClear ? UiTextCatalog.RunClear : UiTextCatalog.RunFailed);
            }

            if (grazeText != null)
            {
                grazeText.text = $"{UiTextCatalog.GrazeTraining}  {result.GrazeFp:0}";
            }

            if (killText != null)
            {
                killText.text = $"{UiTextCatalog.HitChainTraining}  {result.HitChainFp:0}";
            }

            if (phaseText != null)
            {
                phaseText.text = $"{UiTextCatalog.BossDamageTraining}  {result.BossDamageFp:0}";
            }

            if (iaiClearText != null)
            {
                iaiClearText.text = $"{UiTextCatalog.IaiClearTraining}  {result.IaiClearFp:0}";
            }

            if (stageText != null)
            {
                // When no dedicated iai-clear label is assigned, this label carries both values so
                // the iai-clear figure still appears; otherwise it shows only the spell-break
                // value.
                stageText.text = iaiClearText == null
                    ? $"{UiTextCatalog.IaiClearTraining}  {result.IaiClearFp:0}  /  {UiTextCatalog.SpellBreakTraining}  {result.SpellBreakFp:0}"
                    : $"{UiTextCatalog.SpellBreakTraining}  {result.SpellBreakFp:0}";
            }

            if (carryText != null)
            {
                // CarryRate is read as a fraction: 0.456 becomes 45.6 and prints as 46%.
                carryText.text = $"{UiTextCatalog.CarryRate}  {(result.CarryRate * 100f):0}%";
            }

            if (confirmedText != null)
            {
                confirmedText.text = $"{UiTextCatalog.ConfirmedTraining}  {result.ConfirmedFp}";
            }

            if (walletText != null)
            {
                walletText.text = $"{UiTextCatalog.WalletLabel}  {walletBefore} -> {walletAfter}";
            }
            else if (confirmedText != null)
            {
                confirmedText.text = $"{UiTextCatalog.ConfirmedTraining}  {result.ConfirmedFp}  /  {UiTextCatalog.WalletLabel} {walletBefore}->{walletAfter}";
            }
        }

        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        private void ApplyOverlayStyle()
        {
            EnsurePanelBackground();

            if (root != null)
            {
                RectTransform rootRect = root.GetComponent<RectTransform>();
                if (rootRect != null)
                {
                    // Centered anchors and pivot make sizeDelta the panel's actual size; at
                    // 1920x1080 with the defaults 0.78 and 0.72 it becomes 1497.6 by 777.6.
                    rootRect.anchorMin = new Vector2(0.5f, 0.5f);
                    rootRect.anchorMax = new Vector2(0.5f, 0.5f);
                    rootRect.pivot = new Vector2(0.5f, 0.5f);
                    rootRect.anchoredPosition = Vector2.zero;
                    rootRect.sizeDelta = new Vector2(Screen.width * Mathf.Clamp(panelWidthRatio, 0.2f, 1f), Screen.height * Mathf.Clamp(panelHeightRatio, 0.2f, 1f));
                }
            }

            if (panelBackground != null)
            {
                // Only the color channels are replaced with a fixed dark tone, and alpha comes
                // from panelAlpha clamped to 0–1. As a raycast target the background catches
                // pointer events over the panel area.
                Color color = panelBackground.color;
                color.r = 0.04f;
                color.g = 0.06f;
                color.b = 0.10f;
                color.a = Mathf.Clamp01(panelAlpha);
                panelBackground.color = color;
                panelBackground.raycastTarget = true;
            }
        }

        /// <summary>
        /// With no root nothing is created and the coloring step is skipped.
        /// </summary>
        private void EnsurePanelBackground()
        {
            if (panelBackground != null)
            {
                return;
            }

            if (root == null)
            {
                return;
            }

            panelBackground = root.GetComponent<Image>();
            if (panelBackground != null)
            {
                return;
            }

            GameObject backgroundObject = new GameObject(
                "AutoPanelBackground",
                typeof(RectTransform),
                typeof(Image));
            backgroundObject.transform.SetParent(root.transform, false);

            RectTransform backgroundRect = backgroundObject.GetComponent<RectTransform>();
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;
            // As the first sibling it draws behind the panel's other children, and full anchors
            // with zero offsets make it fill the root.
            backgroundRect.SetAsFirstSibling();

            panelBackground = backgroundObject.GetComponent<Image>();
            panelBackground.raycastTarget = true;
        }
    }
}
