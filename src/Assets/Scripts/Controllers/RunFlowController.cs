/*
 * Decides which scene follows the title screen and the result screen, and keeps the persistent
 * loop count those decisions use. Routes are EventSceneRoute entries that IsRouteMatch checks
 * against a RunProgressSnapshot. After the title, the highest-priority match wins. After a result,
 * defeat routes are ranked by damage and phase thresholds first, and when more than one
 * random-pool route matches, the defeat selection scene is loaded with those choices. If nothing
 * matches or a route scene cannot load, the configured default scene id is used, and every load is
 * first checked against Build Settings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Game.Data;
using Game.Systems;

namespace Game.Controllers
{
    public sealed class RunFlowController : MonoBehaviour
    {
        /// <summary>
        /// One candidate scene for a trigger timing; every condition set on it must hold for a
        /// match, and randomPoolCandidate routes also become defeat selection choices.
        /// </summary>
        [System.Serializable]
        private struct EventSceneRoute
        {
            public string routeId;
            public EventTriggerTiming triggerTiming;
            public string sceneName;
            /// <summary>
            /// Higher wins; after a defeat, priority only breaks ties left by the damage and phase
            /// thresholds.
            /// </summary>
            public int priority;
            public bool randomPoolCandidate;
            [Min(1)] public int randomWeight;
            /// <summary>
            /// When set, the route stops matching once this archive sequence id is viewed.
            /// </summary>
            public string onlyIfSequenceNotViewed;
            public string selectionDisplayName;
            public string selectionConditionLabel;
            [TextArea(1, 3)] public string selectionSummary;
            public Sprite selectionPreviewSprite;
            public bool firstRunOnly;
            [Min(0)] public int minLoopCount;
            /// <summary>
            /// Compared against the snapshot's clamped 0..1 damage rate; after a defeat, the route
            /// with the larger threshold is preferred.
            /// </summary>
            [Range(0f, 1f)] public float minBossDamageRate;
            [Min(0)] public int minReachedPhase;
            /// <summary>
            /// Setting both requireRunFailed and requireStageClear makes the route never match.
            /// </summary>
            public bool requireRunFailed;
            public bool requireStageClear;
        }

        [Header("Event Routes (Scene-based)")]
        [SerializeField] private EventSceneRoute[] sceneRoutes;
        /// <summary>
        /// Takes effect only when sceneRoutes is empty in the inspector.
        /// </summary>
        [SerializeField] private bool enableRuntimeSampleRoutes = true;
        [Header("Default Routes")]
        [SerializeField] private FlowSceneId defaultAfterTitleScene = FlowSceneId.MetaHub;
        [SerializeField] private FlowSceneId defaultAfterResultScene = FlowSceneId.MetaHub;
        [Header("Scene Names")]
        [SerializeField] private string bootSceneName = "Boot";
        [SerializeField] private string titleSceneName = "Title";
        [SerializeField] private string eventSceneName = "Event";
        [SerializeField] private string metaHubSceneName = "MetaHub";
        [SerializeField] private string gameSceneName = "Game";
        [SerializeField] private string resultSceneName = "Result";
        [SerializeField] private string defeatEventSelectionSceneName = "DefeatEventSelection";

        [Header("Runtime Progress")]
        [SerializeField, Min(0)] private int loopCount;

        private const string LoopCountSaveKey = "game.loop_count";

        public int LoopCount => loopCount;

        private void Awake()
        {
            // The serialized value is the default when the key is missing, and a negative saved
            // value is clamped to 0.
            loopCount = Mathf.Max(0, PlayerPrefs.GetInt(LoopCountSaveKey, loopCount));
            // Called in Awake so the sample routes exist before any resolve call.
            EnsureRuntimeSampleRoutes();
        }

        public void SetLoopCount(int value)
        {
            loopCount = Mathf.Max(0, value);
            SaveLoopCount();
        }

        public void ResetLoopCountForDebug()
        {
            SetLoopCount(0);
        }

        /// <summary>
        /// Static, so it clears the saved count without an instance; a live controller keeps its
        /// in-memory value until SetLoopCount or a reload.
        /// </summary>
        public static void ResetSavedLoopCount()
        {
            PlayerPrefs.SetInt(LoopCountSaveKey, 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Persists right away and returns the new count, for example 2 after the second finished
        /// run.
        /// </summary>
        public int RegisterRunCompleted()
        {
            loopCount++;
            SaveLoopCount();
            return loopCount;
        }

        /// <summary>
        /// True only before the first completed run and while the given sequence is unviewed; a
        /// blank id counts as unviewed.
        /// </summary>
        public bool IsFirstRunOpeningAvailable(string consumedSequenceId)
        {
            if (loopCount != 0)
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(consumedSequenceId) || !EventArchiveSystem.IsViewedId(consumedSequenceId);
        }

        public void MarkEventsViewed(string[] sequenceIds)
        {
            if (sequenceIds == null)
            {
                return;
            }

            for (int i = 0; i < sequenceIds.Length; i++)
            {
                EventArchiveSystem.MarkViewedById(sequenceIds[i]);
            }
        }

        /// <summary>
        /// The banner day is one past the loop count, so with loopCount 0 the run is announced as
        /// day 1; it is set pending before the load starts.
        /// </summary>
        public bool TryLoadGameForCurrentLoopDay()
        {
            RunDayBannerRuntimeState.SetPending(loopCount + 1);
            return TryLoadSceneById(FlowSceneId.Game);
        }

        public bool TryLoadSceneForCurrentLoopDay(string sceneName)
        {
            RunDayBannerRuntimeState.SetPending(loopCount + 1);
            return TryLoadSceneByName(sceneName);
        }

        public bool ResolveAndLoadAfterTitle()
        {
            // After the title there is no run data, so damage and phase are zero and the stage
            // counts as not cleared.
            var snapshot = new RunProgressSnapshot(loopCount, 0f, 0, false);
            if (!TryResolveRoute(EventTriggerTiming.AfterTitle, in snapshot, out var route))
            {
                return TryLoadSceneById(defaultAfterTitleScene);
            }

            // Cleared only when an event route is chosen, before its scene loads; if that load
            // fails, the default scene is tried.
            EventRuntimeState.Clear();
            return TryLoadSceneByName(route.sceneName) || TryLoadSceneById(defaultAfterTitleScene);
        }

        public bool ResolveAndLoadAfterResult(float maxBossDamageRate, int reachedPhaseNumber, bool stageClear)
        {
            // The run is counted before routing, so the snapshot sees the new count: a first run
            // moves loopCount from 0 to 1 before any route is checked.
            RegisterRunCompleted();
            if (stageClear)
            {
                EventArchiveSystem.UnlockAll();
            }

            // Inputs are clamped, so a rate of 1.3 becomes 1 and a negative phase becomes 0.
            var snapshot = new RunProgressSnapshot(
                loopCount,
                Mathf.Clamp01(maxBossDamageRate),
                Mathf.Max(0, reachedPhaseNumber),
                stageClear);

            if (!TryResolveAfterResultRoute(in snapshot, out var route, out bool sceneLoaded))
            {
                return TryLoadSceneById(defaultAfterResultScene);
            }

            // The selection scene is already loading, and loading the route scene here would
            // replace it.
            if (sceneLoaded)
            {
                return true;
            }

            EventRuntimeState.Clear();
            return TryLoadSceneByName(route.sceneName) || TryLoadSceneById(defaultAfterResultScene);
        }

        public bool TryLoadSceneById(FlowSceneId sceneId)
        {
            if (!TryGetSceneName(sceneId, out var sceneName))
            {
                Debug.LogWarning($"RunFlowController: sceneId '{sceneId}' has no configured scene name.");
                return false;
            }

            return TryLoadSceneByName(sceneName);
        }

        /// <summary>
        /// Rejects blank names and scenes missing from Build Settings with a warning and false, so
        /// callers can chain a fallback with ||.
        /// </summary>
        public bool TryLoadSceneByName(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                Debug.LogWarning("RunFlowController: scene name is empty.");
                return false;
            }

            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogWarning($"RunFlowController: scene '{sceneName}' is not in Build Settings.");
                return false;
            }

            SceneManager.LoadScene(sceneName);
            return true;
        }

        public bool TryResolveSceneName(FlowSceneId sceneId, out string sceneName)
        {
            return TryGetSceneName(sceneId, out sceneName);
        }

        /// <summary>
        /// Picks the matching route with the highest priority; the strict comparison keeps the
        /// earlier entry on ties, so two matches at priority 100 resolve to the lower index.
        /// </summary>
        private bool TryResolveRoute(EventTriggerTiming timing, in RunProgressSnapshot snapshot, out EventSceneRoute resolved)
        {
            resolved = default;

            if (sceneRoutes == null || sceneRoutes.Length == 0)
            {
                return false;
            }

            bool found = false;
            int bestPriority = int.MinValue;

            for (int i = 0; i < sceneRoutes.Length; i++)
            {
                EventSceneRoute route = sceneRoutes[i];
                if (!IsRouteMatch(route, timing, in snapshot))
                {
                    continue;
                }

                if (!found || route.priority > bestPriority)
                {
                    resolved = route;
                    bestPriority = route.priority;
                    found = true;
                }
            }

            if (found)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Besides picking the best route, this collects every matching randomPoolCandidate route
        /// as a choice. With two or more choices, it stores them with the default scene and loads
        /// the selection scene, reports that through sceneLoaded, and still returns the best route.
        /// </summary>
        private bool TryResolveAfterResultRoute(in RunProgressSnapshot snapshot, out EventSceneRoute resolved, out bool sceneLoaded)
        {
            resolved = default;
            sceneLoaded = false;

            if (sceneRoutes == null || sceneRoutes.Length == 0)
            {
                return false;
            }

            bool found = false;
            int bestPriority = int.MinValue;
            var choices = new List<DefeatEventSelectionRuntimeState.Choice>();

            for (int i = 0; i < sceneRoutes.Length; i++)
            {
                EventSceneRoute route = sceneRoutes[i];
                if (!IsRouteMatch(route, EventTriggerTiming.AfterResult, in snapshot))
                {
                    continue;
                }

                if (route.randomPoolCandidate)
                {
                    choices.Add(new DefeatEventSelectionRuntimeState.Choice
                    {
                        RouteId = route.routeId,
                        SceneName = route.sceneName,
                        DisplayName = route.selectionDisplayName,
                        ConditionLabel = route.selectionConditionLabel,
                        EventSummary = route.selectionSummary,
                        PreviewSprite = route.selectionPreviewSprite
                    });
                }

                if (!found || IsBetterAfterResultRoute(route, resolved, in snapshot, bestPriority))
                {
                    resolved = route;
                    bestPriority = route.priority;
                    found = true;
                }
            }

            // A single candidate offers no real choice, so the selection scene is skipped; if
            // loading that scene fails, sceneLoaded stays false and the caller loads the best
            // route instead.
            if (choices.Count > 1)
            {
                DefeatEventSelectionRuntimeState.SetPending(choices.ToArray(), defaultAfterResultScene);
                sceneLoaded = TryLoadSceneByName(defeatEventSelectionSceneName);
            }

            if (found)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// On a defeat, routes are ranked by minBossDamageRate, then minReachedPhase, then
        /// priority; on a clear only priority counts. With the sample routes, a defeat at rate 0.45
        /// matches generic (threshold 0) and defeat_30 (0.30), and defeat_30 wins on its higher
        /// threshold; both are pool candidates, so the selection scene is offered too.
        /// </summary>
        private static bool IsBetterAfterResultRoute(EventSceneRoute candidate, EventSceneRoute current, in RunProgressSnapshot snapshot, int currentPriority)
        {
            if (!snapshot.StageClear)
            {
                // DamageRate takes priority over generic priority on defeat results.
                if (candidate.minBossDamageRate > current.minBossDamageRate)
                {
                    return true;
                }

                if (candidate.minBossDamageRate < current.minBossDamageRate)
                {
                    return false;
                }

                if (candidate.minReachedPhase > current.minReachedPhase)
                {
                    return true;
                }

                if (candidate.minReachedPhase < current.minReachedPhase)
                {
                    return false;
                }
            }

            // currentPriority is the caller's bestPriority, which equals current.priority.
            return candidate.priority > currentPriority;
        }

        /// <summary>
        /// A route must match the timing, name a scene and pass every threshold; thresholds left at
        /// zero pass, since the snapshots built here carry no negative rate or phase.
        /// </summary>
        private static bool IsRouteMatch(EventSceneRoute route, EventTriggerTiming timing, in RunProgressSnapshot snapshot)
        {
            if (route.triggerTiming != timing)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(route.sceneName))
            {
                return false;
            }

            if (route.firstRunOnly && !snapshot.IsFirstRun)
            {
                return false;
            }

            if (snapshot.LoopCount < route.minLoopCount)
            {
                return false;
            }

            if (snapshot.MaxBossDamageRate < route.minBossDamageRate)
            {
                return false;
            }

            if (snapshot.ReachedPhase < route.minReachedPhase)
            {
                return false;
            }

            // After the named sequence is viewed, the route drops out, so the sample title route
            // stops matching once seq_loop0_intro is viewed.
            if (!string.IsNullOrWhiteSpace(route.onlyIfSequenceNotViewed) && EventArchiveSystem.IsViewedId(route.onlyIfSequenceNotViewed))
            {
                return false;
            }

            if (route.requireRunFailed && snapshot.StageClear)
            {
                return false;
            }

            if (route.requireStageClear && !snapshot.StageClear)
            {
                return false;
            }

            return true;
        }

        private void SaveLoopCount()
        {
            PlayerPrefs.SetInt(LoopCountSaveKey, loopCount);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Maps the six listed ids to their serialized names; any other id gets an empty name and
        /// false, and a blank configured name also yields false.
        /// </summary>
        private bool TryGetSceneName(FlowSceneId sceneId, out string sceneName)
        {
            switch (sceneId)
            {
                case FlowSceneId.Boot:
                    sceneName = bootSceneName;
                    return !string.IsNullOrEmpty(sceneName);
                case FlowSceneId.Title:
                    sceneName = titleSceneName;
                    return !string.IsNullOrEmpty(sceneName);
                case FlowSceneId.Event:
                    sceneName = eventSceneName;
                    return !string.IsNullOrEmpty(sceneName);
                case FlowSceneId.MetaHub:
                    sceneName = metaHubSceneName;
                    return !string.IsNullOrEmpty(sceneName);
                case FlowSceneId.Game:
                    sceneName = gameSceneName;
                    return !string.IsNullOrEmpty(sceneName);
                case FlowSceneId.Result:
                    sceneName = resultSceneName;
                    return !string.IsNullOrEmpty(sceneName);
                default:
                    sceneName = string.Empty;
                    return false;
            }
        }

        /// <summary>
        /// Fills in sample routes only when enabled and the inspector array is empty, so configured
        /// routes are never replaced. The samples are a first-run title route that lasts until its
        /// intro sequence is viewed, three defeat routes at damage thresholds 0, 0.30 and 0.60 that
        /// all join the selection pool, and one stage-clear route.
        /// </summary>
        private void EnsureRuntimeSampleRoutes()
        {
            if (!enableRuntimeSampleRoutes)
            {
                return;
            }

            if (sceneRoutes != null && sceneRoutes.Length > 0)
            {
                return;
            }

            sceneRoutes = new[]
            {
                new EventSceneRoute
                {
                    routeId = "route_after_title_loop0",
                    triggerTiming = EventTriggerTiming.AfterTitle,
                    sceneName = "Event_loop0_trg_after_title",
                    priority = 1000,
                    randomPoolCandidate = false,
                    randomWeight = 1,
                    onlyIfSequenceNotViewed = "seq_loop0_intro",
                    firstRunOnly = true,
                    minLoopCount = 0,
                    minBossDamageRate = 0f,
                    minReachedPhase = 0,
                    requireRunFailed = false,
                    requireStageClear = false
                },
                new EventSceneRoute
                {
                    routeId = "route_after_result_defeat_generic",
                    triggerTiming = EventTriggerTiming.AfterResult,
                    sceneName = "Event_defeat_generic_trg_after_result",
                    priority = 100,
                    randomPoolCandidate = true,
                    randomWeight = 1,
                    selectionDisplayName = "[Defeat] Generic",
                    selectionConditionLabel = "Defeat always",
                    selectionSummary = "敗北時の汎用イベント",
                    firstRunOnly = false,
                    minLoopCount = 0,
                    minBossDamageRate = 0f,
                    minReachedPhase = 0,
                    requireRunFailed = true,
                    requireStageClear = false
                },
                new EventSceneRoute
                {
                    routeId = "route_after_result_defeat_30",
                    triggerTiming = EventTriggerTiming.AfterResult,
                    sceneName = "Event_defeat_30_trg_after_result",
                    priority = 120,
                    randomPoolCandidate = true,
                    randomWeight = 1,
                    selectionDisplayName = "[Defeat] 30%",
                    selectionConditionLabel = "Defeat and BossDamage >= 30%",
                    selectionSummary = "30%削り時の敗北イベント",
                    firstRunOnly = false,
                    minLoopCount = 0,
                    minBossDamageRate = 0.30f,
                    minReachedPhase = 0,
                    requireRunFailed = true,
                    requireStageClear = false
                },
                new EventSceneRoute
                {
                    routeId = "route_after_result_defeat_60",
                    triggerTiming = EventTriggerTiming.AfterResult,
                    sceneName = "Event_defeat_60_trg_after_result",
                    priority = 140,
                    randomPoolCandidate = true,
                    randomWeight = 1,
                    selectionDisplayName = "[Defeat] 60%",
                    selectionConditionLabel = "Defeat and BossDamage >= 60%",
                    selectionSummary = "60%削り時の敗北イベント",
                    firstRunOnly = false,
                    minLoopCount = 0,
                    minBossDamageRate = 0.60f,
                    minReachedPhase = 0,
                    requireRunFailed = true,
                    requireStageClear = false
                },
                new EventSceneRoute
                {
                    routeId = "route_after_result_clear",
                    triggerTiming = EventTriggerTiming.AfterResult,
                    sceneName = "Event_clear_trg_after_result",
                    priority = 1000,
                    randomPoolCandidate = false,
                    randomWeight = 1,
                    firstRunOnly = false,
                    minLoopCount = 0,
                    minBossDamageRate = 0f,
                    minReachedPhase = 0,
                    requireRunFailed = false,
                    requireStageClear = true
                }
            };
        }
    }
}
