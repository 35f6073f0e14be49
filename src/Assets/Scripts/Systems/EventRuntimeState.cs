/*
 * Keeps data handed from one scene to the next in static fields, and makes sure a camera exists
 * before the first scene loads. A caller stores one sequence with SetPending, or a set of choices
 * with SetPendingSelection. The next scene reads each one once through TryConsume or
 * TryConsumeSelection, which reset the slot to null and MetaHub. SetPendingSelection drops any
 * pending single sequence, but SetPending leaves stored choices in place.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// Transient data relay used between scene loads.
    /// </summary>
    public static class EventRuntimeState
    {
        private static EventSequenceData pendingSequence;
        private static FlowSceneId pendingNextScene = FlowSceneId.MetaHub;
        private static EventSequenceData[] pendingChoices;
        private static FlowSceneId pendingChoiceDefaultNextScene = FlowSceneId.MetaHub;

        public static EventSequenceData PendingSequence => pendingSequence;

        public static void SetPending(EventSequenceData sequence, FlowSceneId nextScene)
        {
            pendingSequence = sequence;
            pendingNextScene = nextScene;
        }

        /// <summary>
        /// When nothing is pending, it returns false with MetaHub as the scene. A successful call
        /// empties the slot, so calling it again returns false until SetPending is called again.
        /// </summary>
        public static bool TryConsume(out EventSequenceData sequence, out FlowSceneId nextScene)
        {
            if (pendingSequence == null)
            {
                sequence = null;
                nextScene = FlowSceneId.MetaHub;
                return false;
            }

            sequence = pendingSequence;
            nextScene = pendingNextScene;
            pendingSequence = null;
            pendingNextScene = FlowSceneId.MetaHub;
            return true;
        }

        public static void SetPendingSelection(EventSequenceData[] choices, FlowSceneId defaultNextScene)
        {
            pendingChoices = choices;
            pendingChoiceDefaultNextScene = defaultNextScene;
            pendingSequence = null;
        }

        public static bool TryConsumeSelection(out EventSequenceData[] choices, out FlowSceneId defaultNextScene)
        {
            // An empty array counts as nothing pending; it is left stored instead of being
            // cleared.
            if (pendingChoices == null || pendingChoices.Length == 0)
            {
                choices = null;
                defaultNextScene = FlowSceneId.MetaHub;
                return false;
            }

            choices = pendingChoices;
            defaultNextScene = pendingChoiceDefaultNextScene;
            pendingChoices = null;
            pendingChoiceDefaultNextScene = FlowSceneId.MetaHub;
            return true;
        }

        /// <summary>
        /// Resets both slots, dropping a pending sequence and pending choices alike.
        /// </summary>
        public static void Clear()
        {
            pendingSequence = null;
            pendingNextScene = FlowSceneId.MetaHub;
            pendingChoices = null;
            pendingChoiceDefaultNextScene = FlowSceneId.MetaHub;
        }
    }

    /// <summary>
    /// Ensures a persistent fallback camera exists across scene loads.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FallbackSceneCamera : MonoBehaviour
    {
        private const string FallbackCameraName = "__FallbackSceneCamera";

        /// <summary>
        /// Unity calls this once, before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnsureFallbackCamera()
        {
            // Reuses a camera that already has this component instead of making a second one, and
            // keeps it alive across scene loads.
            var existing = FindFirstObjectByType<FallbackSceneCamera>();
            if (existing != null)
            {
                DontDestroyOnLoad(existing.gameObject);
                return;
            }

            var cameraObject = new GameObject(FallbackCameraName);
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 5f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.01f, 0.02f, 0.03f, 1f);
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 1000f;
            // The very low depth makes this camera render before the others. A culling mask of 0
            // draws no layers, so it only fills the screen with the dark solid color.
            camera.depth = -10000f;
            camera.cullingMask = 0;
            // This marker component is what the lookup above finds on later runs.
            cameraObject.AddComponent<FallbackSceneCamera>();
            DontDestroyOnLoad(cameraObject);
        }
    }
}
