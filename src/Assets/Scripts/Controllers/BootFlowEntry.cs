/*
 * Waits a short unscaled delay after the entry scene starts, then moves to the Title scene, either
 * automatically or when a key or submit input arrives. Start fixes the ready time and begins a
 * Single-mode async load of Title with activation held back. Update, RouteToTitle and
 * TryCompleteRouteToTitle share the routed and routeRequested flags. TryCompleteRouteToTitle
 * either releases the held load once it reaches 0.9 progress or, when no preload exists, asks
 * RunFlowController to load Title directly.
 */
using Game.Data;
using Game.Systems;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Controllers
{
    // Entry scene controller: optional short delay, then route to Title.
    public sealed class BootFlowEntry : MonoBehaviour
    {
        /// <summary>
        /// May be left empty in the inspector; ResolveFlowController then searches the loaded
        /// scenes and caches the result here.
        /// </summary>
        [SerializeField] private RunFlowController runFlowController;
        [SerializeField] private bool autoRouteOnStart = true;
        /// <summary>
        /// Start clamps this at zero, and the delay is measured in unscaled time.
        /// </summary>
        [SerializeField] private float autoRouteDelaySeconds = 0.1f;
        [SerializeField] private KeyCode proceedKey = KeyCode.Return;
        [SerializeField] private bool showDebugHint = true;
        [Header("Title Preload")]
        [SerializeField] private bool preloadTitleSceneOnStart = true;
        /// <summary>
        /// When false, a held preload is activated as soon as a route is requested, whatever its
        /// progress.
        /// </summary>
        [SerializeField] private bool waitForTitlePreloadBeforeRoute = true;
        [SerializeField] private bool startTitleBgmDuringPreload = true;

        /// <summary>
        /// Unscaled time after which Update starts checking for auto-routing or input.
        /// </summary>
        private float readyTime;
        /// <summary>
        /// Stays true once a route begins so that Update keeps retrying the completion each frame
        /// instead of reading input.
        /// </summary>
        private bool routeRequested;
        private bool routed;
        /// <summary>
        /// Non-null only when the preload started; TryCompleteRouteToTitle then releases this load
        /// instead of loading through RunFlowController.
        /// </summary>
        private AsyncOperation titlePreloadOperation;
        private string titlePreloadSceneName;
        /// <summary>
        /// Latches any preload failure, so StartTitlePreload never tries again and routing takes
        /// the direct-load path.
        /// </summary>
        private bool titlePreloadFailed;

        private void Start()
        {
            // For example, at unscaled time 2.0 with a 0.1 delay, Update waits until 2.1; a
            // negative delay gives no wait.
            readyTime = Time.unscaledTime + Mathf.Max(0f, autoRouteDelaySeconds);
            StartTitlePreload();
        }

        private void Update()
        {
            if (routed)
            {
                return;
            }

            if (routeRequested)
            {
                // Retries each frame until the preload reaches the threshold; the input checks
                // below are skipped meanwhile.
                TryCompleteRouteToTitle();
                return;
            }

            if (Time.unscaledTime < readyTime)
            {
                return;
            }

            // With autoRouteOnStart on, input is ignored and routing starts on the first frame
            // past readyTime.
            if (autoRouteOnStart
                || Input.anyKeyDown
                || GameSettingsState.IsUiSubmitPressed()
                || Input.GetKeyDown(proceedKey))
            {
                RouteToTitle();
            }
        }

        /// <summary>
        /// Callable from other components; it skips the readyTime wait and does nothing once routed
        /// is set.
        /// </summary>
        public void RouteToTitle()
        {
            if (routed)
            {
                return;
            }

            // Set before the attempt so that re-entrant calls return early;
            // TryCompleteRouteToTitle clears it again while it is still waiting.
            routed = true;
            routeRequested = true;
            TryCompleteRouteToTitle();
        }

        private void StartTitlePreload()
        {
            // Nothing happens when preloading is off, a load already exists, or an earlier attempt
            // failed.
            if (!preloadTitleSceneOnStart || titlePreloadOperation != null || titlePreloadFailed)
            {
                return;
            }

            RunFlowController flow = ResolveFlowController();
            // The out argument fills titlePreloadSceneName, which the later checks and the BGM
            // call reuse.
            if (flow == null || !flow.TryResolveSceneName(FlowSceneId.Title, out titlePreloadSceneName))
            {
                titlePreloadFailed = true;
                Debug.LogWarning("BootFlowEntry: Could not resolve Title scene name for preload.");
                return;
            }

            if (!Application.CanStreamedLevelBeLoaded(titlePreloadSceneName))
            {
                titlePreloadFailed = true;
                Debug.LogWarning("BootFlowEntry: Title scene '" + titlePreloadSceneName + "' is not in Build Settings.");
                return;
            }

            titlePreloadOperation = SceneManager.LoadSceneAsync(titlePreloadSceneName, LoadSceneMode.Single);
            if (titlePreloadOperation == null)
            {
                titlePreloadFailed = true;
                Debug.LogWarning("BootFlowEntry: Could not start preload for Title scene '" + titlePreloadSceneName + "'.");
                return;
            }

            // Unity stops a held async load at progress 0.9 until activation is allowed, so the
            // boot scene stays on screen while Title loads.
            titlePreloadOperation.allowSceneActivation = false;

            if (startTitleBgmDuringPreload)
            {
                // Starting the Title BGM here lets the music begin before the scene switch.
                BgmDirector.PlaySceneDefault(titlePreloadSceneName);
            }
        }

        private void TryCompleteRouteToTitle()
        {
            if (titlePreloadOperation != null)
            {
                // For example, at progress 0.6 routed is cleared and the next Update retries;
                // routeRequested stays true, so OnGUI shows the loading label.
                if (waitForTitlePreloadBeforeRoute && titlePreloadOperation.progress < 0.9f)
                {
                    routed = false;
                    return;
                }

                // Set again because an earlier waiting frame may have cleared it.
                routed = true;
                titlePreloadOperation.allowSceneActivation = true;
                return;
            }

            // Reached only when no preload is running.
            RunFlowController flow = ResolveFlowController();
            if (flow == null || !flow.TryLoadSceneById(FlowSceneId.Title))
            {
                // Clearing both flags returns to waiting for input; with autoRouteOnStart on, the
                // next Update tries again.
                routed = false;
                routeRequested = false;
                Debug.LogWarning("BootFlowEntry: Could not load Title scene.");
            }
        }

        private RunFlowController ResolveFlowController()
        {
            if (runFlowController != null)
            {
                return runFlowController;
            }

            runFlowController = FindFirstObjectByType<RunFlowController>();
            return runFlowController;
        }

        private void OnGUI()
        {
            // The hint disappears once activation is released or a direct load succeeds.
            if (!showDebugHint || routed)
            {
                return;
            }

            string label = routeRequested
                ? "Boot: Loading Title..."
                : "Boot: Press Enter (or any key) to continue to Title";
            GUI.Label(new Rect(20f, 20f, 520f, 24f), label);
        }
    }
}
