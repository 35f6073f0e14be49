/*
 * Runs the result screen. On Start it takes the pending run result, shows it through the presenter
 * and plays the clear or defeat cue. It then waits for a submit input, Return, Z or a left click,
 * and hands the result to RunFlowController, which picks the next scene. When no result is pending
 * or routing fails, it loads the fallback scene instead.
 */
using Game.Systems;
using Game.UI;
using UnityEngine;

namespace Game.Controllers
{
    public sealed class ResultFlowEntry : MonoBehaviour
    {
        [SerializeField] private KeyCode proceedKey = KeyCode.Return;
        [SerializeField] private KeyCode altProceedKey = KeyCode.Z;
        [SerializeField] private bool showDebugHint = true;
        [SerializeField] private RunFlowController runFlowController;
        [SerializeField] private ResultPresenter resultPresenter;
        [SerializeField] private Data.FlowSceneId fallbackScene = Data.FlowSceneId.MetaHub;

        private RunResultPayload payload;
        private bool hasPayload;
        /// <summary>
        /// True while a scene load has been requested; Update ignores input while it is set, so
        /// repeated presses do not route twice and count the run again.
        /// </summary>
        private bool loading;

        private void Start()
        {
            if (runFlowController == null)
            {
                runFlowController = FindFirstObjectByType<RunFlowController>();
            }

            hasPayload = RunResultRuntimeState.TryConsume(out payload);
            // With no payload there is nothing to show or route, so the screen goes straight to
            // the fallback; hasPayload stays false, which keeps Update and OnGUI idle.
            if (!hasPayload)
            {
                LoadFallback();
                return;
            }

            if (resultPresenter != null)
            {
                resultPresenter.Show(payload.FpResult, payload.StageClear, payload.WalletBefore, payload.WalletAfter);
            }

            BgmDirector.PlayCue(payload.StageClear ? BgmCueId.ResultStageClear : BgmCueId.ResultDefeat, false);
        }

        private void Update()
        {
            // Runs every frame, before the payload check.
            LogicalScreenUtility.EnforceMinimumWindowSize();

            if (!hasPayload || loading)
            {
                return;
            }

            if (GameSettingsState.IsUiSubmitPressed() || Input.GetKeyDown(proceedKey) || Input.GetKeyDown(altProceedKey) || IsResultMouseProceedPressed())
            {
                TryProceed();
            }
        }

        private static bool IsResultMouseProceedPressed()
        {
            return Input.GetMouseButtonDown(0);
        }

        private void TryProceed()
        {
            if (runFlowController == null)
            {
                LoadFallback();
                return;
            }

            // ResolveAndLoadAfterResult counts the run as completed before routing, so a false
            // result still leaves the loop count raised; the fallback then only changes the scene.
            loading = runFlowController.ResolveAndLoadAfterResult(payload.MaxBossDamageRate, payload.MaxReachedPhaseNumber, payload.StageClear);
            if (!loading)
            {
                LoadFallback();
            }
        }

        private void LoadFallback()
        {
            // Set before trying so input stays blocked during the attempt, and cleared on failure
            // so another press can retry.
            loading = true;
            if (runFlowController != null && runFlowController.TryLoadSceneById(fallbackScene))
            {
                return;
            }

            Debug.LogWarning("ResultFlowEntry: Could not route to fallback scene.");
            loading = false;
        }

        private void OnGUI()
        {
            if (!showDebugHint || !hasPayload)
            {
                return;
            }

            // The finally block restores the previous GUI matrix even if drawing throws, so later
            // GUI code keeps its own scaling.
            Matrix4x4 previousMatrix = LogicalScreenUtility.BeginGui();
            try
            {
                DrawLogicalDebugGui();
            }
            finally
            {
                LogicalScreenUtility.EndGui(previousMatrix);
            }
        }

        private void DrawLogicalDebugGui()
        {
            // Four labels stacked 28 units apart in the space set up by BeginGui.
            GUI.Label(new Rect(20f, 20f, 700f, 24f), payload.StageClear ? UI.UiTextCatalog.RunClear : UI.UiTextCatalog.RunFailed);
            GUI.Label(new Rect(20f, 48f, 700f, 24f), $"{UI.UiTextCatalog.ConfirmedTraining}: {payload.FpResult.ConfirmedFp}   {UI.UiTextCatalog.WalletLabel}: {payload.WalletBefore} -> {payload.WalletAfter}");
            GUI.Label(new Rect(20f, 76f, 700f, 24f), $"DamageRate={payload.MaxBossDamageRate:0.00}  {UI.UiTextCatalog.Phase}={payload.MaxReachedPhaseNumber}");
            GUI.Label(new Rect(20f, 104f, 700f, 24f), UI.UiTextCatalog.ContinueHint);
        }
    }
}
