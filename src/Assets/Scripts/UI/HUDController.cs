/*
 * Draws the battle HUD from values pulled on each Render call: training points, graze multiplier,
 * hit chain, bombs, three fill bars and a phase debug line. Each value is cached, and its widget
 * is written only when the value differs from the cache, so Render can run every frame without
 * rebuilding unchanged strings. Show reactivates the root and resets every cache to a sentinel, so
 * the next Render rewrites the widgets; Hide only deactivates the root.
 */
namespace Game.UI
{
    using Game.Systems;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class HUDController : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text fpText;
        [SerializeField] private TMP_Text gMulText;
        [SerializeField] private TMP_Text chainText;
        [SerializeField] private TMP_Text bombText;
        /// <summary>
        /// Bomb icons are used only when both sprites are assigned and this array has at least one
        /// slot; otherwise bombs are shown through bombText.
        /// </summary>
        [SerializeField] private Image[] bombIconSlots;
        [SerializeField] private Sprite bombReadySprite;
        [SerializeField] private Sprite bombUsedSprite;
        [SerializeField] private TMP_Text bossHpText;
        [SerializeField] private TMP_Text phaseDebugText;
        [SerializeField] private Image gChargeBar;
        [SerializeField] private Image chainGraceBar;
        [SerializeField] private Image bossHpBar;

        /// <summary>
        /// Sentinel starting values that ordinary readings differ from, so the first Render draws
        /// everything.
        /// </summary>
        private int cachedFp = int.MinValue;
        private float cachedGMul = -1f;
        private int cachedChain = int.MinValue;
        private int cachedBomb = int.MinValue;
        private float cachedGFill = -1f;
        private float cachedGraceFill = -1f;
        private float cachedBossHpFill = -1f;
        private int cachedPhaseIndex = int.MinValue;
        private string cachedPhaseId = string.Empty;

        public void Show()
        {
            if (root != null)
            {
                root.SetActive(true);
            }

            // Clearing the caches makes the next Render redraw even values that match what was
            // shown before Hide.
            cachedFp = int.MinValue;
            cachedGMul = -1f;
            cachedChain = int.MinValue;
            cachedBomb = int.MinValue;
            cachedGFill = -1f;
            cachedGraceFill = -1f;
            cachedBossHpFill = -1f;
            cachedPhaseIndex = int.MinValue;
            cachedPhaseId = string.Empty;
        }

        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        public void Render(FPSystem fpSystem, GrazeSystem grazeSystem, HitChainSystem hitChainSystem,
            int bombsRemaining, float bossHpNormalized, int phaseIndex, string phaseId)
        {
            // Points are floored before comparing, so 12.9 shows as 12, and changes within a whole
            // point cause no redraw.
            int trainingPoints = Mathf.FloorToInt(fpSystem.RunTotalFp);
            if (trainingPoints != cachedFp)
            {
                cachedFp = trainingPoints;
                fpText.text = UiTextCatalog.TrainingPointShort + " " + trainingPoints;
            }

            float gMulNow = grazeSystem.GMul;
            // Approximately keeps tiny float differences from rewriting the text every frame.
            if (!Mathf.Approximately(gMulNow, cachedGMul))
            {
                cachedGMul = gMulNow;
                // Written with one decimal place, so a multiplier of 2 shows as "G x2.0".
                gMulText.SetText("G x{0:0.0}", gMulNow);
            }

            int chainNow = hitChainSystem.ChainCount;
            if (chainNow != cachedChain)
            {
                cachedChain = chainNow;
                chainText.text = UiTextCatalog.HitChain + " " + chainNow;
            }

            RenderBombs(bombsRemaining);

            // A zero or negative maximum gives an empty bar instead of a division by zero; 30 of
            // 120 fills to 0.25. This ratio is not clamped.
            float gFill = grazeSystem.GChargeMax > 0f
                ? grazeSystem.GCharge / grazeSystem.GChargeMax
                : 0f;
            if (!Mathf.Approximately(gFill, cachedGFill))
            {
                cachedGFill = gFill;
                if (gChargeBar != null)
                {
                    gChargeBar.fillAmount = gFill;
                }
            }

            // Same guard as the graze bar, applied to the chain grace time.
            float graceFill = hitChainSystem.ChainGraceMax > 0f
                ? hitChainSystem.ChainGraceRemaining / hitChainSystem.ChainGraceMax
                : 0f;
            if (!Mathf.Approximately(graceFill, cachedGraceFill))
            {
                cachedGraceFill = graceFill;
                if (chainGraceBar != null)
                {
                    chainGraceBar.fillAmount = graceFill;
                }
            }

            // Clamped to 0..1 before caching, so 0.456 fills the bar to 0.456 and the text shows
            // "46%".
            float bossHpFill = Mathf.Clamp01(bossHpNormalized);
            if (!Mathf.Approximately(bossHpFill, cachedBossHpFill))
            {
                cachedBossHpFill = bossHpFill;
                if (bossHpBar != null)
                {
                    bossHpBar.fillAmount = bossHpFill;
                }

                if (bossHpText != null)
                {
                    bossHpText.text = UiTextCatalog.Boss + " " + (bossHpFill * 100f).ToString("0") + "%";
                }
            }

            // The phase is tracked only when a debug text is assigned; the index is shown
            // one-based, so index 0 displays as 1.
            if (phaseDebugText != null)
            {
                bool changed = phaseIndex != cachedPhaseIndex
                               || !string.Equals(phaseId, cachedPhaseId);
                if (changed)
                {
                    cachedPhaseIndex = phaseIndex;
                    cachedPhaseId = phaseId;
                    phaseDebugText.text = UiTextCatalog.Phase + " " + (phaseIndex + 1).ToString()
                                          + " (" + phaseId + ")";
                }
            }
        }

        private void RenderBombs(int bombsRemaining)
        {
            // Bomb widgets are left untouched while the count is unchanged.
            if (bombsRemaining == cachedBomb)
            {
                return;
            }

            cachedBomb = bombsRemaining;
            if (HasBombIconSetup())
            {
                // In icon mode the text fallback is hidden, so the count is never shown in both
                // forms.
                if (bombText != null && bombText.gameObject.activeSelf)
                {
                    bombText.gameObject.SetActive(false);
                }

                for (int i = 0; i < bombIconSlots.Length; i++)
                {
                    Image icon = bombIconSlots[i];
                    if (icon == null)
                    {
                        continue;
                    }

                    // Slots below the remaining count show the ready sprite: with 2 bombs and 3
                    // slots, slots 0 and 1 are ready and slot 2 is used. Counts above the slot
                    // count show every slot ready.
                    Sprite desiredSprite = i < bombsRemaining ? bombReadySprite : bombUsedSprite;
                    if (icon.sprite != desiredSprite)
                    {
                        icon.sprite = desiredSprite;
                    }

                    // Icons disabled elsewhere are switched back on, so every assigned slot is
                    // visible in icon mode.
                    if (!icon.enabled)
                    {
                        icon.enabled = true;
                    }
                }

                return;
            }

            // Text fallback: the text object is reactivated in case icon mode hid it earlier.
            if (bombText != null)
            {
                if (!bombText.gameObject.activeSelf)
                {
                    bombText.gameObject.SetActive(true);
                }

                bombText.text = UiTextCatalog.Bomb + " " + bombsRemaining;
            }
        }

        private bool HasBombIconSetup()
        {
            return bombReadySprite != null && bombUsedSprite != null
                                           && bombIconSlots != null && bombIconSlots.Length > 0;
        }
    }
}
