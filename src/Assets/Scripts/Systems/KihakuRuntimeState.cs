/*
 * Holds an on/off flag stored in PlayerPrefs as 1 or 0, read lazily on first access and off when
 * no value is saved.
 */
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// 封入（機白対応）プレイOFF/ON。
    /// 初期値は必ずOFF。
    /// </summary>
    public static class KihakuRuntimeState
    {
        private const string EnabledSaveKey = "game.meta.kihaku_enabled";

        private static bool loaded = false;
        private static bool enabled = false;

        public static bool IsEnabled
        {
            get
            {
                EnsureLoaded();
                return enabled;
            }
        }

        public static void SetEnabled(bool value)
        {
            EnsureLoaded();
            // Unchanged values skip the write and the save.
            if (enabled == value)
            {
                return;
            }

            enabled = value;
            PlayerPrefs.SetInt(EnabledSaveKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static void ResetForDebug()
        {
            // Marked loaded so later reads keep false without reading the deleted key.
            loaded = true;
            enabled = false;
            PlayerPrefs.DeleteKey(EnabledSaveKey);
            PlayerPrefs.Save();
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            enabled = PlayerPrefs.GetInt(EnabledSaveKey, 0) != 0;
            loaded = true;
        }
    }
}
