namespace Game.Systems
{
    /// <summary>Per-run display input before run counters are incremented.</summary>
    public readonly struct RunProgressSnapshot
    {
        /// <summary>Creates a result-input snapshot.</summary>
        public RunProgressSnapshot(int loopCount, float maxBossDamageRate, int reachedPhase, bool stageClear)
        {
            LoopCount = loopCount;
            MaxBossDamageRate = maxBossDamageRate;
            ReachedPhase = reachedPhase;
            StageClear = stageClear;
        }

        /// <summary>Loop count before this run is completed.</summary>
        public int LoopCount { get; }

        /// <summary>Best normal-boss damage rate before this run is completed.</summary>
        public float MaxBossDamageRate { get; }

        /// <summary>Highest phase pending registration for this run.</summary>
        public int ReachedPhase { get; }

        /// <summary>Whether the run is finishing as an official stage clear.</summary>
        public bool StageClear { get; }

        /// <summary>True only for the player's very first run.</summary>
        public bool IsFirstRun => LoopCount == 0;
    }

    /// <summary>Confirmed snapshot used by the next run's result presentation.</summary>
    public readonly struct RunResultPayload
    {
        /// <summary>
        /// WalletBefore and WalletAfter are both kept so the result screen can show the change.
        /// </summary>
        public RunResultPayload(FPResult fpResult, bool stageClear, int walletBefore, int walletAfter, float maxBossDamageRate, int maxReachedPhaseNumber)
        {
            FpResult = fpResult;
            StageClear = stageClear;
            WalletBefore = walletBefore;
            WalletAfter = walletAfter;
            MaxBossDamageRate = maxBossDamageRate;
            MaxReachedPhaseNumber = maxReachedPhaseNumber;
        }

        public FPResult FpResult { get; }
        public bool StageClear { get; }
        public int WalletBefore { get; }
        public int WalletAfter { get; }
        public float MaxBossDamageRate { get; }
        public int MaxReachedPhaseNumber { get; }
    }

    /// <summary>Carries one confirmed run result across the scene/singleton boundary.</summary>
    public static class RunResultRuntimeState
    {
        private static bool hasPending;
        private static RunResultPayload pending;

        /// <summary>
        /// Only one result is carried. An unconsumed payload is overwritten.
        /// </summary>
        public static void SetPending(in RunResultPayload payload)
        {
            pending = payload;
            hasPending = true;
        }

        /// <summary>
        /// Clears after reading, so a run result is presented at most once.
        /// </summary>
        public static bool TryConsume(out RunResultPayload payload)
        {
            if (!hasPending)
            {
                payload = default;
                return false;
            }

            payload = pending;
            pending = default;
            hasPending = false;
            return true;
        }
    }
}
