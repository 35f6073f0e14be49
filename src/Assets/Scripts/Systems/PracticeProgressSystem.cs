/*
 * Persists the highest practice phase reached and passes a one-shot practice start request to the
 * next run. PracticeProgressSystem lazily loads a 1-based phase number from PlayerPrefs and only
 * ever raises it. PracticeRunRuntimeState holds a clamped 0-based phase index in memory until
 * TryConsume reads and clears it.
 */
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// 周回制とは独立した練習進行状態。
    /// 段1を初期解放し、到達した段までを選択可能にする。
    /// </summary>
    public static class PracticeProgressSystem
    {
        private const string MaxReachedPhaseSaveKey = "game.practice.max_reached_phase";

        private static bool loaded;
        private static int maxReachedPhaseNumber;

        /// <summary>現在解放済みの最大段番号（1始まり）。</summary>
        public static int MaxReachedPhaseNumber
        {
            get
            {
                EnsureLoaded();
                // Never reports below 1, so phase 1 is always available.
                return Mathf.Max(1, maxReachedPhaseNumber);
            }
        }

        /// <summary>選択UIで使用する最大段インデックス（0始まり）。</summary>
        public static int MaxSelectablePhaseIndex
        {
            get
            {
                EnsureLoaded();
                // Converts to a 0-based index: a stored 3 allows indices 0 to 2.
                return Mathf.Max(0, maxReachedPhaseNumber - 1);
            }
        }

        /// <summary>
        /// 開始した段をプレイヤーが到達可能な段として登録する。
        /// 必ず後続段を自動解放する処理は置かない。
        /// </summary>
        /// <param name="phaseNumber">開始した段番号（1始まり）。</param>
        public static void RegisterReachedPhase(int phaseNumber)
        {
            EnsureLoaded();

            int clampedPhaseNumber = Mathf.Max(1, phaseNumber);

            // A lower or equal phase leaves both the value and the stored copy untouched, so
            // progress never goes backward.
            if (clampedPhaseNumber <= maxReachedPhaseNumber)
            {
                return;
            }

            maxReachedPhaseNumber = clampedPhaseNumber;
            Save();
        }

        public static void ResetForDebug()
        {
            EnsureLoaded();
            maxReachedPhaseNumber = 1;
            Save();
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            // Stored values below 1 are raised to 1.
            maxReachedPhaseNumber = Mathf.Max(1, PlayerPrefs.GetInt(MaxReachedPhaseSaveKey, 1));
            loaded = true;
        }

        private static void Save()
        {
            PlayerPrefs.SetInt(MaxReachedPhaseSaveKey, Mathf.Max(1, maxReachedPhaseNumber));
            PlayerPrefs.Save();
        }
    }

    /// <summary>次周回側で読み取る練習起動リクエスト。</summary>
    public readonly struct PracticeRunRequest
    {
        /// <summary>練習リクエストを生成する。</summary>
        /// <param name="phaseIndex">開始する段インデックス（0始まり）。</param>
        public PracticeRunRequest(int phaseIndex)
        {
            // Negative indices become 0.
            PhaseIndex = Mathf.Max(0, phaseIndex);
        }

        /// <summary>開始する段インデックス。</summary>
        public int PhaseIndex { get; }
    }

    /// <summary>練習として開始する段を次周回へ渡す一時状態。</summary>
    public static class PracticeRunRuntimeState
    {
        private static bool hasPending;
        private static PracticeRunRequest pending;

        /// <summary>次周回が開始する段を練習としてマークする。</summary>
        /// <param name="phaseIndex">開始する段インデックス（0始まり）。</param>
        public static void SetPending(int phaseIndex)
        {
            pending = new PracticeRunRequest(phaseIndex);
            hasPending = true;
        }

        public static bool TryConsume(out PracticeRunRequest request)
        {
            if (!hasPending)
            {
                request = default;
                return false;
            }

            // Reading clears the request, so it applies to a single run only.
            request = pending;
            pending = default;
            hasPending = false;
            return true;
        }

        /// <summary>
        /// Drops a pending request without reading it.
        /// </summary>
        public static void Clear()
        {
            pending = default;
            hasPending = false;
        }
    }
}
