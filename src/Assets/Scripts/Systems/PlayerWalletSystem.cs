using UnityEngine;

namespace Game.Systems
{
    /// <summary>Runtime FP wallet. Spending is transactional and immediately persisted.</summary>
    public static class PlayerWalletSystem
    {
        private const string WalletFpSaveKey = "game.wallet_fp";
        private static bool loaded;
        private static int cachedFp;

        /// <summary>Current persisted FP balance.</summary>
        public static int CurrentFp
        {
            get
            {
                EnsureLoaded();
                return cachedFp;
            }
        }

        /// <summary>Adds a confirmed nonnegative FP result.</summary>
        /// <param name="amount">Confirmed FP amount.</param>
        public static void AddConfirmedFp(int amount)
        {
            // Zero and negative amounts are ignored. Subtraction goes through TrySpend.
            if (amount <= 0)
            {
                return;
            }

            EnsureLoaded();
            cachedFp += amount;
            Save();
        }

        /// <summary>Attempts a complete FP payment. Returns false and leaves the balance unchanged if insufficient.</summary>
        /// <param name="amount">Required FP.</param>
        /// <returns>True when paid.</returns>
        public static bool TrySpend(int amount)
        {
            // A non-positive cost succeeds without changing the balance or saving.
            if (amount <= 0)
            {
                return true;
            }

            EnsureLoaded();

            // A payment is never partial. The balance is untouched on failure.
            if (cachedFp < amount)
            {
                return false;
            }

            cachedFp -= amount;
            Save();
            return true;
        }

        /// <summary>Sets the wallet for external debug menu use.</summary>
        public static void SetFpForDebug(int value)
        {
            EnsureLoaded();
            // Debug values clamp at 0, so the balance never goes negative here.
            cachedFp = Mathf.Max(0, value);
            Save();
        }

        /// <summary>Adds or subtracts wallet FP for external debug menu use.</summary>
        public static void AddForDebug(int delta)
        {
            if (delta == 0)
            {
                return;
            }

            EnsureLoaded();
            cachedFp = Mathf.Max(0, cachedFp + delta);
            Save();
        }

        /// <summary>Resets only wallet state. Presentation and archive resets are owned elsewhere.</summary>
        public static void ResetForDebug()
        {
            EnsureLoaded();
            cachedFp = 0;
            Save();
        }

        /// <summary>
        /// Reads PlayerPrefs once. Later changes made directly to the stored key are not seen. A
        /// negative stored value loads as 0.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            cachedFp = Mathf.Max(0, PlayerPrefs.GetInt(WalletFpSaveKey, 0));
            loaded = true;
        }

        private static void Save()
        {
            // Every change is flushed to disk at once.
            PlayerPrefs.SetInt(WalletFpSaveKey, cachedFp);
            PlayerPrefs.Save();
        }
    }
}
