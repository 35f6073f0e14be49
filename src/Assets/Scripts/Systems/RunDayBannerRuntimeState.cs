/*
 * Holds a day count in memory until the next run reads it once through TryConsume.
 */
namespace Game.Systems
{
    /// <summary>周回を跨いで日数演出だけを渡す一時状態。</summary>
    public static class RunDayBannerRuntimeState
    {
        private static bool hasPending;
        private static int pendingDayCount;

        public static void SetPending(int dayCount)
        {
            pendingDayCount = dayCount;
            // A count of zero or less clears the pending flag, so nothing is passed on.
            hasPending = dayCount > 0;
        }

        public static bool TryConsume(out int dayCount)
        {
            if (!hasPending)
            {
                dayCount = 0;
                return false;
            }

            dayCount = pendingDayCount;
            pendingDayCount = 0;
            hasPending = false;
            return true;
        }

        public static void Clear()
        {
            pendingDayCount = 0;
            hasPending = false;
        }
    }
}
