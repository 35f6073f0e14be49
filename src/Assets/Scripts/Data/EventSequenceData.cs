/*
 * A ScriptableObject that defines one scripted event: its identity and category, how it is shown,
 * its ordered dialogue lines with per-line actions, optional overlay timeline clips, and an
 * optional override for the scene that follows. The asset can be authored in the inspector, or
 * filled in at runtime through ConfigureForRuntime, which replaces every authored field except the
 * localized display name. Text fields pair a plain string with a LocalizedText, and the Resolve
 * helpers return the string for the current language or fall back to the plain string. The nested
 * enums list the allowed categories, speaker sides, action types, visual areas, motion kinds, path
 * kinds and easings.
 */
using System;
using UnityEngine;
using Game.Systems;

namespace Game.Data
{
    [CreateAssetMenu(fileName = "EventSequenceData", menuName = "Game/Event Sequence Data")]
    public sealed class EventSequenceData : ScriptableObject
    {
        public enum EventCategory
        {
            LoopIntro,
            Defeat,
            Clear,
            Recollection
        }

        public enum PresentationMode
        {
            GameOverlay,
            PortraitFull
        }

        public enum SpeakerSide
        {
            Center,
            Left,
            Right
        }

        public enum LineActionType
        {
            None,
            SetLeftPortrait,
            SetRightPortrait,
            SpawnOverlaySprite,
            ClearOverlaySprites,
            PlayScreenFlash,
            SetAreaBackgroundSprite,
            ShowChoices,
            RegisterOverlayCollision,
            PlayEffectAndSfx,
            ShowTelop,
            ShowNarrationPanel,
            ScrollAreaBackground
        }

        public enum LineVisualArea
        {
            PlayArea,
            PortraitArea,
            FullScreen
        }

        public enum OverlayMotionType
        {
            None,
            Float,
            Pulse,
            Rotate
        }

        public enum OverlayPathType
        {
            Linear,
            QuadraticBezier
        }

        public enum OverlayTimelineEasing
        {
            Linear,
            EaseIn,
            EaseOut,
            EaseInOut,
            SmoothStep
        }

        [Header("Identity")]
        [SerializeField] private string sequenceId = "event_opening_001";
        [SerializeField] private string displayName = "Opening";
        [SerializeField] private LocalizedText localizedDisplayName;
        [SerializeField] private EventCategory category = EventCategory.LoopIntro;
        /// <summary>
        /// A plain text label, such as the default "LoopCount == 0"; this class only stores it and
        /// never evaluates it.
        /// </summary>
        [SerializeField] private string conditionLabel = "LoopCount == 0";
        [SerializeField] private string eventSummary = "Opening event";

        [Header("Visuals")]
        [SerializeField] private PresentationMode presentationMode = PresentationMode.GameOverlay;
        [SerializeField] private Sprite leftPortrait;
        [SerializeField] private Sprite rightPortrait;
        /// <summary>
        /// Font sizes are clamped to zero or more.
        /// </summary>
        [SerializeField, Min(0)] private int defaultMessageFontSize = 0;
        [SerializeField, Min(0)] private int defaultChoiceFontSize = 0;

        [Header("Script")]
        [SerializeField, Min(0.01f)] private float defaultLineDurationSeconds = 1f;
        [SerializeField] private bool autoBuildOverlayTimelineFromLines = true;
        [SerializeField] private EventLine[] lines = Array.Empty<EventLine>();
        [SerializeField] private OverlayTimelineClip[] overlayTimelineClips = Array.Empty<OverlayTimelineClip>();

        [Header("Flow")]
        [SerializeField] private bool overrideNextScene = false;
        [SerializeField] private FlowSceneId nextScene = FlowSceneId.Game;
        [SerializeField] private string nextSceneName = string.Empty;

        public string SequenceId => sequenceId;
        public string DisplayName => displayName;
        /// <summary>
        /// localizedDisplayName is not set by ConfigureForRuntime, so a runtime-configured asset
        /// still resolves through any localized names already stored, with the new displayName only
        /// as the fallback.
        /// </summary>
        public string ResolvedDisplayName => localizedDisplayName.Resolve(displayName);
        public EventCategory Category => category;
        public string ConditionLabel => conditionLabel;
        public string EventSummary => eventSummary;

        public PresentationMode Mode => presentationMode;
        public Sprite LeftPortrait => leftPortrait;
        public Sprite RightPortrait => rightPortrait;
        public float DefaultLineDurationSeconds => defaultLineDurationSeconds;
        public int DefaultMessageFontSize => defaultMessageFontSize;
        public int DefaultChoiceFontSize => defaultChoiceFontSize;
        public bool AutoBuildOverlayTimelineFromLines => autoBuildOverlayTimelineFromLines;
        /// <summary>
        /// Both array properties return the stored arrays themselves, so changes made through them
        /// change the asset's data.
        /// </summary>
        public EventLine[] Lines => lines;
        public OverlayTimelineClip[] OverlayTimelineClips => overlayTimelineClips;

        public bool OverrideNextScene => overrideNextScene;
        public FlowSceneId NextScene => nextScene;
        public string NextSceneName => nextSceneName;

        /// <summary>
        /// Overwrites the asset's settings in one call so an event can be built from code. Numbers
        /// are clamped to the inspector's minimums, and null arrays or a null scene name become
        /// empty values, so readers never see null there. For example, a defaultLineDuration of 0
        /// is stored as 0.01 and a messageFontSize of -3 is stored as 0.
        /// </summary>
        public void ConfigureForRuntime(
            string id,
            string name,
            EventCategory eventCategory,
            string condition,
            string summary,
            PresentationMode mode,
            float defaultLineDuration,
            int messageFontSize,
            int choiceFontSize,
            bool autoBuildLineTimeline,
            EventLine[] scriptLines,
            OverlayTimelineClip[] timelineClips,
            Sprite left,
            Sprite right,
            bool shouldOverrideNext,
            FlowSceneId overrideScene,
            string overrideSceneName)
        {
            sequenceId = id;
            displayName = name;
            category = eventCategory;
            conditionLabel = condition;
            eventSummary = summary;
            presentationMode = mode;
            defaultLineDurationSeconds = Mathf.Max(0.01f, defaultLineDuration);
            defaultMessageFontSize = Mathf.Max(0, messageFontSize);
            defaultChoiceFontSize = Mathf.Max(0, choiceFontSize);
            autoBuildOverlayTimelineFromLines = autoBuildLineTimeline;
            // Null becomes an empty array, so code that reads Lines.Length or loops over the lines
            // needs no null check.
            lines = scriptLines ?? Array.Empty<EventLine>();
            overlayTimelineClips = timelineClips ?? Array.Empty<OverlayTimelineClip>();
            leftPortrait = left;
            rightPortrait = right;
            // nextScene and nextSceneName are stored whatever the flag's value; the flag only
            // records whether the override is meant to apply.
            overrideNextScene = shouldOverrideNext;
            nextScene = overrideScene;
            nextSceneName = overrideSceneName ?? string.Empty;
        }

        /// <summary>
        /// One selectable option inside a ShowChoices-style action; ResolveLabel applies the same
        /// language fallback used elsewhere in this file.
        /// </summary>
        [Serializable]
        public struct LineChoice
        {
            public string label;
            public LocalizedText localizedLabel;

            /// <summary>
            /// Min keeps the index non-negative in the inspector only; nothing here checks it
            /// against the length of lines.
            /// </summary>
            [Min(0)]
            public int targetLineIndex;

            public SfxCueId sfxCue;

            public string ResolveLabel()
            {
                return localizedLabel.Resolve(label);
            }
        }

        /// <summary>
        /// One flat serializable struct holds the settings for every action type. Nothing in it
        /// links a field to actionType, so each field keeps its value whichever type is chosen. Its
        /// Min attributes, like the others here, limit inspector input only.
        /// </summary>
        [Serializable]
        public struct LineAction
        {
            public LineActionType actionType;

            [TextArea(1, 4)]
            public string text;
            public LocalizedText localizedText;
            [Min(0)]
            public int textFontSize;
            public Sprite sprite;
            public bool playPortraitAnimation;
            public string actorId;
            public Vector2 normalizedPosition;
            public Vector2 normalizedSize;
            public OverlayMotionType motionType;
            public float motionSpeed;
            public Vector2 motionAmplitude;
            public float durationSeconds;
            public Color tint;
            public LineVisualArea targetArea;
            public bool fitToTargetArea;
            public bool lineTransitionHoldCurrentLine;
            public OverlayTimelineEasing lineTransitionEasing;
            public OverlayPathType lineTransitionPathType;
            public Vector2 lineTransitionPathControl;
            public LineChoice[] choices;
            /// <summary>
            /// A plain integer with no range limit or check in this struct.
            /// </summary>
            public int actionIndex;
            [Min(0f)]
            public float transitionDurationSeconds;
            public bool snapToEndOnLineExit;
            public string collisionActorIdA;
            public string collisionActorIdB;
            [Min(0f)]
            public float collisionRadiusA;
            [Min(0f)]
            public float collisionRadiusB;
            public bool collisionRemoveActorA;
            public bool collisionRemoveActorB;
            public bool collisionTriggerOnce;
            public SfxCueId collisionSfxCue;
            public Sprite collisionEffectSprite;
            [Min(0f)]
            public float collisionEffectDurationSeconds;
            public SfxCueId effectSfxCue;
            public SfxPlaybackSpec effectSfx;
            public Color panelTint;

            public string ResolveText()
            {
                return localizedText.Resolve(text);
            }
        }

        /// <summary>
        /// A single dialogue line: speaker, message, which side the speaker stands on, an optional
        /// duration and the actions tied to this line. The Resolve methods return the localized
        /// text for the current language, falling back to the plain strings.
        /// </summary>
        [Serializable]
        public struct EventLine
        {
            public string speakerName;
            public LocalizedText localizedSpeakerName;
            [TextArea(2, 6)]
            public string message;
            public LocalizedText localizedMessage;
            public SpeakerSide side;
            /// <summary>
            /// Min(0) allows a zero duration here; this struct gives it no special meaning beyond
            /// storing it.
            /// </summary>
            [Min(0f)]
            public float durationSeconds;
            /// <summary>
            /// Unlike the top-level arrays, this array has no empty default, so a line built in
            /// code can hold null.
            /// </summary>
            public LineAction[] actions;

            public string ResolveSpeakerName()
            {
                return localizedSpeakerName.Resolve(speakerName);
            }

            public string ResolveMessage()
            {
                return localizedMessage.Resolve(message);
            }
        }

        /// <summary>
        /// An animation span for one overlay actor, running from a start line plus offset to an end
        /// line plus offset. The animatePosition, animateSize and animateAlpha flags each turn on
        /// their own from/to pair. The enabled flag and every value here are stored as authored,
        /// with no checks in this struct.
        /// </summary>
        [Serializable]
        public struct OverlayTimelineClip
        {
            public bool enabled;
            public string actorId;
            [Min(0)]
            public int startLineIndex;
            [Min(0)]
            public int endLineIndex;
            [Min(0f)]
            public float startOffsetSeconds;
            [Min(0f)]
            public float endOffsetSeconds;
            public bool animatePosition;
            public Vector2 fromNormalizedPosition;
            public Vector2 toNormalizedPosition;
            public bool animateSize;
            public Vector2 fromNormalizedSize;
            public Vector2 toNormalizedSize;
            public bool animateAlpha;
            [Range(0f, 1f)]
            public float fromAlpha;
            [Range(0f, 1f)]
            public float toAlpha;
            /// <summary>
            /// Easing and path kind reuse the same enums as a line action's transition settings.
            /// </summary>
            public OverlayTimelineEasing easing;
            public OverlayPathType pathType;
            public Vector2 pathControlPoint;
        }
    }
}
