/*
 * Runs once before the first scene loads and wipes saved progression the first time a given build
 * is launched. The build id is compared with the value stored in PlayerPrefs. On a mismatch every
 * progress store is reset and the new id is saved, so later launches of the same build keep their
 * progress.
 */
using Game.Controllers;
using UnityEngine;

namespace Game.Systems
{
    public static class PlayerBuildProgressInitializer
    {
        private const string AppliedBuildGuidSaveKey = "game.player_build_progress_reset_guid";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ResetProgressForNewPlayerBuild()
        {
            string currentBuildGuid = ResolveBuildGuid();

            // Without an id there is nothing to compare against, so progress is left alone.
            if (string.IsNullOrEmpty(currentBuildGuid))
            {
                return;
            }

            string appliedBuildGuid = PlayerPrefs.GetString(AppliedBuildGuidSaveKey, string.Empty);

            if (string.Equals(appliedBuildGuid, currentBuildGuid, System.StringComparison.Ordinal))
            {
                return;
            }

            ResetProgressOnly();
            // The id is stored only after the reset and is saved at once.
            PlayerPrefs.SetString(AppliedBuildGuidSaveKey, currentBuildGuid);
            PlayerPrefs.Save();
            Debug.Log($"{nameof(PlayerBuildProgressInitializer)}: reset progression for player build '{currentBuildGuid}'.");
        }

        private static string ResolveBuildGuid()
        {
            string buildGuid = Application.buildGUID;

            if (!string.IsNullOrEmpty(buildGuid))
            {
                return buildGuid;
            }

            // Falls back to the version string when the build GUID is empty.
            return Application.version;
        }

        private static void ResetProgressOnly()
        {
            // 新しいプレイヤー提出ビルドの初回起動では、周回数だけでなく
            // FP所持数・演出アーカイブ・戦闘アーカイブ・強化状態も初期化して
            // 旧版の進行状態を新版で持ち越さない。
            RunFlowController.ResetSavedLoopCount();
            PlayerWalletSystem.ResetForDebug();
            EventArchiveSystem.ResetForDebug();
            CombatEventArchiveSystem.ResetForDebug();
            MetaUpgradeState.ResetForDebug();
            KihakuRuntimeState.ResetForDebug();
            PracticeProgressSystem.ResetForDebug();
            BossStartModifierRuntimeState.ResetForDebug();
        }
    }
}
