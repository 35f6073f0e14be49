/*
 * Holds two boss-start on/off settings as process-wide static flags backed by PlayerPrefs. The
 * first read or write loads both flags, treating a missing or zero value as off. Each real change
 * writes both flags and saves at once, while setting a flag to its current value writes nothing.
 */
using UnityEngine;

namespace Game.Systems
{
    public static class BossStartModifierRuntimeState
    {
        private const string MusouEnabledSaveKey = "game.meta.boss_start.musou_enabled";
        private const string MeikyoEnabledSaveKey = "game.meta.boss_start.meikyo_enabled";

        private static bool loaded;
        private static bool musouEnabled;
        private static bool meikyoEnabled;

        public static bool MusouEnabled
        {
            get
            {
                EnsureLoaded();
                return musouEnabled;
            }
        }

        public static bool MeikyoEnabled
        {
            get
            {
                EnsureLoaded();
                return meikyoEnabled;
            }
        }

        public static void SetMusouEnabled(bool enabled)
        {
            EnsureLoaded();
            if (musouEnabled == enabled)
            {
                return;
            }

            musouEnabled = enabled;
            Save();
        }

        public static void SetMeikyoEnabled(bool enabled)
        {
            EnsureLoaded();
            if (meikyoEnabled == enabled)
            {
                return;
            }

            meikyoEnabled = enabled;
            Save();
        }

        /// <summary>
        /// Turns both flags off and persists that, even when they were already off.
        /// </summary>
        public static void ResetForDebug()
        {
            EnsureLoaded();
            musouEnabled = false;
            meikyoEnabled = false;
            Save();
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            // Any stored value other than 0 reads as enabled.
            musouEnabled = PlayerPrefs.GetInt(MusouEnabledSaveKey, 0) != 0;
            meikyoEnabled = PlayerPrefs.GetInt(MeikyoEnabledSaveKey, 0) != 0;
            loaded = true;
        }

        private static void Save()
        {
            PlayerPrefs.SetInt(MusouEnabledSaveKey, musouEnabled ? 1 : 0);
            PlayerPrefs.SetInt(MeikyoEnabledSaveKey, meikyoEnabled ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
