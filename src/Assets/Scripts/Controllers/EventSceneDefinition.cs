/*
 * A scene component that holds the authoring data for one event scene: identity, trigger
 * conditions, flow targets, presentation settings, dialogue lines and overlay clips.
 * TryCreateSceneLocalSequence copies that data into a hidden runtime EventSequenceData, building
 * fresh line, action, choice and clip arrays so the runtime asset does not share arrays with the
 * serialized fields. Awake can instantiate a template prefab chosen by presentation mode, and in
 * edit mode that instance is kept out of the saved scene. The editor preview helpers convert
 * between normalized 0..1 coordinates, measured from the top-left, and world positions inside a
 * configured area or the play area reported by an EventSceneController in the scene.
 */
using UnityEngine;
using Game.Data;

namespace Game.Controllers
{
    /// <summary>
    /// ExecuteAlways makes Awake run in edit mode too, so the template instance also appears while
    /// editing; LoadTemplateInstance and DestroyTemplateInstance branch on Application.isPlaying to
    /// handle both cases.
    /// </summary>
    [ExecuteAlways]
    public sealed class EventSceneDefinition : MonoBehaviour
    {
        [Header("Identity")]
        [SerializeField] private string eventId = "event_scene_001";
        [SerializeField] private string displayName = "Event Scene";
        [SerializeField] private EventSequenceData.EventCategory category;
        [SerializeField] private string conditionLabel = "Scene-local test";
        [SerializeField] private string eventSummary = "Event scene local sequence.";

        [Header("Trigger")]
        [SerializeField] private EventTriggerTiming triggerTiming = EventTriggerTiming.AfterTitle;

        /// <summary>
        /// These trigger conditions are only stored and exposed through the getters below; nothing
        /// in this class evaluates them.
        /// </summary>
        [SerializeField] private bool firstRunOnly;
        [SerializeField, Min(0)] private int minLoopCount;
        [SerializeField, Range(0f, 1f)] private float minBossDamageRate;
        [SerializeField, Min(0)] private int minReachedPhase;
        [SerializeField] private bool requireRunFailed;
        [SerializeField] private bool requireStageClear;

        [Header("Flow")]
        [SerializeField] private bool overrideNextScene = true;
        [SerializeField] private FlowSceneId nextScene = FlowSceneId.Game;
        [SerializeField] private string nextSceneName = string.Empty;
        [SerializeField] private FlowSceneId fallbackNextScene = FlowSceneId.MetaHub;

        [Header("Presentation")]
        [SerializeField] private EventSequenceData.PresentationMode presentationMode;
        [SerializeField] private Sprite leftPortrait;
        [SerializeField] private Sprite rightPortrait;
        /// <summary>
        /// Min here only clamps inspector edits, keeping the default line duration above zero when
        /// it is authored in the inspector.
        /// </summary>
        [SerializeField, Min(0.01f)] private float defaultLineDurationSeconds = 1f;
        [SerializeField, Min(0)] private int defaultMessageFontSize;
        [SerializeField, Min(0)] private int defaultChoiceFontSize;
        [SerializeField] private bool autoBuildOverlayTimelineFromLines = true;
        /// <summary>
        /// The arrays start empty, but TryCreateSceneLocalSequence and the clone helpers still
        /// treat null as empty.
        /// </summary>
        [SerializeField] private EventSequenceData.EventLine[] lines = System.Array.Empty<EventSequenceData.EventLine>();
        [SerializeField] private EventSequenceData.OverlayTimelineClip[] overlayTimelineClips = System.Array.Empty<EventSequenceData.OverlayTimelineClip>();

        [Header("Template")]
        [SerializeField] private GameObject gameOverlayTemplatePrefab;
        [SerializeField] private GameObject portraitFullTemplatePrefab;
        [SerializeField] private Transform templateRoot;
        [SerializeField] private bool loadTemplateOnAwake = true;
        /// <summary>
        /// When this is false and an instance already exists, LoadTemplateInstance keeps the old
        /// instance and creates nothing.
        /// </summary>
        [SerializeField] private bool destroyPreviousTemplate = true;

        [Header("Editor Preview")]
        [SerializeField] private bool editorPreviewEnabled = true;
        [SerializeField, Min(0)] private int editorPreviewLineIndex;
        [SerializeField] private bool editorPreviewAccumulateFromStart = true;
        [SerializeField, Range(0f, 1f)] private float editorPreviewLineTimeNormalized = 1f;
        [SerializeField] private Transform editorPreviewRoot;
        [SerializeField] private bool editorPreviewUseGameOverlayBounds = true;
        /// <summary>
        /// The fallback preview rectangle in world units, used when
        /// editorPreviewUseGameOverlayBounds is off or no EventSceneController is found.
        /// </summary>
        [SerializeField] private Vector2 editorPreviewAreaCenter = Vector2.zero;
        [SerializeField] private Vector2 editorPreviewAreaSize = new Vector2(12f, 10f);

        /// <summary>
        /// Set only by LoadTemplateInstance and cleared only by DestroyTemplateInstance, so at most
        /// one tracked instance exists at a time.
        /// </summary>
        private GameObject activeTemplateInstance;

        public string EventId => eventId;
        public string DisplayName => displayName;
        public EventSequenceData.EventCategory Category => category;
        public string ConditionLabel => conditionLabel;
        public string EventSummary => eventSummary;
        public EventTriggerTiming TriggerTiming => triggerTiming;
        public bool FirstRunOnly => firstRunOnly;
        public int MinLoopCount => minLoopCount;
        public float MinBossDamageRate => minBossDamageRate;
        public int MinReachedPhase => minReachedPhase;
        public bool RequireRunFailed => requireRunFailed;
        public bool RequireStageClear => requireStageClear;
        public bool OverrideNextScene => overrideNextScene;
        public FlowSceneId NextScene => nextScene;
        public string NextSceneName => nextSceneName;
        public FlowSceneId FallbackNextScene => fallbackNextScene;
        public EventSequenceData.PresentationMode PresentationMode => presentationMode;
        public Sprite LeftPortrait => leftPortrait;
        public Sprite RightPortrait => rightPortrait;
        public float DefaultLineDurationSeconds => defaultLineDurationSeconds;
        public int DefaultMessageFontSize => defaultMessageFontSize;
        public int DefaultChoiceFontSize => defaultChoiceFontSize;
        public bool AutoBuildOverlayTimelineFromLines => autoBuildOverlayTimelineFromLines;
        public EventSequenceData.EventLine[] Lines => lines;
        public EventSequenceData.OverlayTimelineClip[] OverlayTimelineClips => overlayTimelineClips;
        public GameObject ActiveTemplateInstance => activeTemplateInstance;
        public int EditorPreviewLineIndex => editorPreviewLineIndex;
        public float EditorPreviewLineTimeNormalized => editorPreviewLineTimeNormalized;
        public bool EditorPreviewEnabled => editorPreviewEnabled;
        public bool EditorPreviewAccumulateFromStart => editorPreviewAccumulateFromStart;
        public Vector2 EditorPreviewAreaCenter => editorPreviewAreaCenter;
        public Vector2 EditorPreviewAreaSize => editorPreviewAreaSize;
        public bool EditorPreviewUseGameOverlayBounds => editorPreviewUseGameOverlayBounds;

        /// <summary>
        /// The configured area is written first and is replaced only when overlay bounds are
        /// enabled and a controller exists. FindFirstObjectByType searches the scene on every call,
        /// so each coordinate conversion below repeats that search.
        /// </summary>
        public void GetResolvedEditorPreviewArea(out Vector2 center, out Vector2 size)
        {
            center = editorPreviewAreaCenter;
            size = editorPreviewAreaSize;

            if (!editorPreviewUseGameOverlayBounds)
            {
                return;
            }

            EventSceneController controller = FindFirstObjectByType<EventSceneController>();

            if (controller == null)
            {
                return;
            }

            Rect rect = controller.GetGameOverlayPlayAreaWorldRect();
            center = rect.center;
            size = rect.size;
        }

        /// <summary>
        /// Normalized (0,0) is the top-left corner and (1,1) the bottom-right, so y grows downward.
        /// With center (0,0) and size (12,10), left is -6 and top is 5, and (0.5,0.25) maps to (0,
        /// 2.5, 0). Inputs are clamped first, so values outside 0..1 land on the edge.
        /// </summary>
        public Vector3 EditorPreviewNormalizedToWorld(Vector2 normalized)
        {
            float x = Mathf.Clamp01(normalized.x);
            float y = Mathf.Clamp01(normalized.y);
            GetResolvedEditorPreviewArea(out Vector2 center, out Vector2 size);
            float left = center.x - size.x * 0.5f;
            float top = center.y + size.y * 0.5f;

            return new Vector3(
                left + size.x * x,
                top - size.y * y,
                0f
            );
        }

        /// <summary>
        /// Inverse of EditorPreviewNormalizedToWorld: with the same 12 by 10 area, world (0, 2.5)
        /// gives (0.5, 0.25). Y is interpolated from top toward top minus height so it grows
        /// downward, and Max(0.001f) keeps the range from collapsing when a size is zero.
        /// </summary>
        public Vector2 EditorPreviewWorldToNormalized(Vector3 worldPosition)
        {
            GetResolvedEditorPreviewArea(out Vector2 center, out Vector2 size);
            float left = center.x - size.x * 0.5f;
            float top = center.y + size.y * 0.5f;

            float x = Mathf.InverseLerp(left, left + Mathf.Max(0.001f, size.x), worldPosition.x);
            float y = Mathf.InverseLerp(top, top - Mathf.Max(0.001f, size.y), worldPosition.y);

            return new Vector2(Mathf.Clamp01(x), Mathf.Clamp01(y));
        }

        /// <summary>
        /// Because of ExecuteAlways this also runs when the scene opens in the editor, not only
        /// when play mode starts.
        /// </summary>
        private void Awake()
        {
            if (loadTemplateOnAwake)
            {
                LoadTemplateInstance();
            }
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        private void OnValidate()
        {
        }

        /// <summary>
        /// Changes only the stored mode; an existing template instance is not swapped, so
        /// LoadTemplateInstance must be called again to get the prefab that matches the new mode.
        /// </summary>
        public void SetPresentationMode(EventSequenceData.PresentationMode mode)
        {
            presentationMode = mode;
        }

        public bool TryCreateSceneLocalSequence(out EventSequenceData sequence, out FlowSceneId resolvedNextScene)
        {
            sequence = null;
            // The next scene is resolved before the line check, so the caller gets a scene even
            // when the method returns false with a null sequence.
            resolvedNextScene = overrideNextScene ? nextScene : fallbackNextScene;

            if (lines == null || lines.Length == 0)
            {
                return false;
            }

            sequence = ScriptableObject.CreateInstance<EventSequenceData>();
            // HideAndDontSave keeps the runtime asset out of the hierarchy and out of saved data,
            // and Unity does not unload such objects by itself, so whoever holds the sequence must
            // destroy it explicitly.
            sequence.hideFlags = HideFlags.HideAndDontSave;
            sequence.ConfigureForRuntime(
                eventId,
                displayName,
                category,
                conditionLabel,
                eventSummary,
                presentationMode,
                defaultLineDurationSeconds,
                defaultMessageFontSize,
                defaultChoiceFontSize,
                autoBuildOverlayTimelineFromLines,
                CloneLines(lines),
                CloneTimelineClips(overlayTimelineClips),
                leftPortrait,
                rightPortrait,
                overrideNextScene,
                nextScene,
                nextSceneName);
            return true;
        }

        public void LoadTemplateInstance()
        {
            // The instance goes under templateRoot when one is assigned, otherwise under this
            // object's own transform.
            Transform parent = templateRoot != null ? templateRoot : transform;
            GameObject templatePrefab = SelectTemplatePrefab();
            if (templatePrefab == null || parent == null)
            {
                return;
            }

            if (destroyPreviousTemplate)
            {
                DestroyTemplateInstance();
            }
            else if (activeTemplateInstance != null)
            {
                return;
            }

            // Passing false for worldPositionStays keeps the prefab's local position, rotation and
            // scale relative to the parent.
            activeTemplateInstance = Instantiate(templatePrefab, parent, false);
            activeTemplateInstance.name = templatePrefab.name + "_RuntimeTemplate";

            // In edit mode DontSaveInEditor keeps the instance from being written into the scene
            // file, and the copied background sprites are hidden so they do not cover the scene
            // view.
            if (!Application.isPlaying)
            {
                activeTemplateInstance.hideFlags = HideFlags.DontSaveInEditor;
                HideTemplatePreviewBackgrounds(activeTemplateInstance.transform);
            }
        }

        public void DestroyTemplateInstance()
        {
            if (activeTemplateInstance == null)
            {
                return;
            }

            // Destroy is deferred and meant for play mode; edit mode requires DestroyImmediate to
            // remove the object at once.
            if (Application.isPlaying)
            {
                Destroy(activeTemplateInstance);
            }
            else
            {
                DestroyImmediate(activeTemplateInstance);
            }

            activeTemplateInstance = null;
        }

        private GameObject SelectTemplatePrefab()
        {
            return presentationMode == EventSequenceData.PresentationMode.PortraitFull
                ? portraitFullTemplatePrefab
                : gameOverlayTemplatePrefab;
        }

        /// <summary>
        /// Transform.Find with a name that has no slash looks only at direct children of root; a
        /// child that is missing, or that has no SpriteRenderer, is skipped.
        /// </summary>
        private static void HideTemplatePreviewBackgrounds(Transform root)
        {
            if (root == null)
            {
                return;
            }

            DisableTemplateRenderer(root, "PlayAreaBackground_Copy");
            DisableTemplateRenderer(root, "BackfillBackground_Copy");
        }

        private static void DisableTemplateRenderer(Transform root, string childName)
        {
            Transform child = root.Find(childName);
            if (child == null)
            {
                return;
            }

            SpriteRenderer renderer = child.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Each line gets its own actions array, and each action that has choices gets its own
        /// choices array; fields are assigned onto result[i] one by one. A line with null or empty
        /// actions gets an empty array, and an action with null or empty choices keeps the value
        /// copied from the source action.
        /// </summary>
        private static EventSequenceData.EventLine[] CloneLines(EventSequenceData.EventLine[] source)
        {
            if (source == null || source.Length == 0)
            {
                return System.Array.Empty<EventSequenceData.EventLine>();
            }

            EventSequenceData.EventLine[] result = new EventSequenceData.EventLine[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                EventSequenceData.EventLine line = source[i];
                result[i].speakerName = line.speakerName;
                result[i].localizedSpeakerName = line.localizedSpeakerName;
                result[i].message = line.message;
                result[i].localizedMessage = line.localizedMessage;
                result[i].side = line.side;
                result[i].durationSeconds = line.durationSeconds;
                if (line.actions != null && line.actions.Length > 0)
                {
                    result[i].actions = new EventSequenceData.LineAction[line.actions.Length];
                    for (int actionIndex = 0; actionIndex < line.actions.Length; actionIndex++)
                    {
                        result[i].actions[actionIndex] = line.actions[actionIndex];
                        if (line.actions[actionIndex].choices != null && line.actions[actionIndex].choices.Length > 0)
                        {
                            result[i].actions[actionIndex].choices = new EventSequenceData.LineChoice[line.actions[actionIndex].choices.Length];
                            for (int choiceIndex = 0; choiceIndex < line.actions[actionIndex].choices.Length; choiceIndex++)
                            {
                                result[i].actions[actionIndex].choices[choiceIndex] = line.actions[actionIndex].choices[choiceIndex];
                            }
                        }
                    }
                }
                else
                {
                    result[i].actions = System.Array.Empty<EventSequenceData.LineAction>();
                }
            }

            return result;
        }

        /// <summary>
        /// The clip array is new, but each element is assigned directly with no deeper copying.
        /// </summary>
        private static EventSequenceData.OverlayTimelineClip[] CloneTimelineClips(EventSequenceData.OverlayTimelineClip[] source)
        {
            if (source == null || source.Length == 0)
            {
                return System.Array.Empty<EventSequenceData.OverlayTimelineClip>();
            }

            EventSequenceData.OverlayTimelineClip[] result = new EventSequenceData.OverlayTimelineClip[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                result[i] = source[i];
            }

            return result;
        }
    }
}
