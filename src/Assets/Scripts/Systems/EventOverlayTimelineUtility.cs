/*
 * Turns a list of event lines into timing data and overlay animation clips. BuildLineStartTimes
 * adds up each line's duration into running start times. ComposeClips returns either a copy of the
 * manual clips or the clips built from the lines followed by the manual ones. BuildLineDrivenClips
 * remembers the last overlay spawn of each actor and emits a transition clip when that actor
 * spawns again on a later line. EvaluatePositionOnPath then samples a clip's position for an eased
 * progress value.
 */
using System;
using System.Collections.Generic;
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    public static class EventOverlayTimelineUtility
    {
        /// <summary>
        /// Returns lines.Length + 1 entries: entry i is when line i starts and the last entry is
        /// the total length. For example, durations 2 and 0 with a fallback of 1.5 give [0, 2,
        /// 3.5]. Null or empty input gives an empty array, not [0].
        /// </summary>
        public static float[] BuildLineStartTimes(EventSequenceData.EventLine[] lines, float defaultLineDurationSeconds)
        {
            if (lines == null || lines.Length == 0)
            {
                return Array.Empty<float>();
            }

            // The fallback is clamped to at least 0.01 so every line moves time forward and start
            // times strictly increase.
            var fallbackDuration = Mathf.Max(0.01f, defaultLineDurationSeconds);
            var starts = new float[lines.Length + 1];
            var elapsed = 0f;
            starts[0] = 0f;
            for (var i = 0; i < lines.Length; i++)
            {
                // Any duration of 0.01 or less, including zero and negative values, is replaced by
                // the fallback.
                var duration = lines[i].durationSeconds > 0.01f ? lines[i].durationSeconds : fallbackDuration;
                elapsed += duration;
                starts[i + 1] = elapsed;
            }

            return starts;
        }

        public static EventSequenceData.OverlayTimelineClip[] ComposeClips(
            EventSequenceData.EventLine[] lines,
            bool autoBuildFromLines,
            EventSequenceData.OverlayTimelineClip[] manualClips)
        {
            // A null manual array is treated as empty.
            var manualCount = manualClips != null ? manualClips.Length : 0;
            if (!autoBuildFromLines)
            {
                if (manualCount <= 0)
                {
                    return Array.Empty<EventSequenceData.OverlayTimelineClip>();
                }

                // The result is a new array rather than manualClips itself, so replacing entries
                // in the result does not touch the caller's array.
                var manual = new EventSequenceData.OverlayTimelineClip[manualCount];
                for (var i = 0; i < manualCount; i++)
                {
                    manual[i] = manualClips[i];
                }

                return manual;
            }

            var autoClips = BuildLineDrivenClips(lines);
            if (autoClips.Count == 0 && manualCount <= 0)
            {
                return Array.Empty<EventSequenceData.OverlayTimelineClip>();
            }

            // Clips built from the lines come first and manual clips follow, each group keeping
            // its original order.
            var merged = new EventSequenceData.OverlayTimelineClip[autoClips.Count + manualCount];
            var cursor = 0;
            for (var i = 0; i < autoClips.Count; i++)
            {
                merged[cursor++] = autoClips[i];
            }

            for (var i = 0; i < manualCount; i++)
            {
                merged[cursor++] = manualClips[i];
            }

            return merged;
        }

        /// <summary>
        /// Uses a straight lerp unless the path is a quadratic Bezier. easedT is not clamped, so
        /// values outside 0..1 go past the endpoints. Example: from (0,0), control (1,1), to (2,0)
        /// at t = 0.5 gives 0.25·(0,0) + 0.5·(1,1) + 0.25·(2,0) = (1, 0.5).
        /// </summary>
        public static Vector2 EvaluatePositionOnPath(
            EventSequenceData.OverlayTimelineClip clip,
            float easedT)
        {
            var from = clip.fromNormalizedPosition;
            var to = clip.toNormalizedPosition;
            if (clip.pathType == EventSequenceData.OverlayPathType.QuadraticBezier)
            {
                var oneMinus = 1f - easedT;
                var control = clip.pathControlPoint;
                return oneMinus * oneMinus * from + 2f * oneMinus * easedT * control + easedT * easedT * to;
            }

            return Vector2.LerpUnclamped(from, to, easedT);
        }

        private static List<EventSequenceData.OverlayTimelineClip> BuildLineDrivenClips(
            EventSequenceData.EventLine[] lines)
        {
            var output = new List<EventSequenceData.OverlayTimelineClip>(16);
            // A transition needs an earlier line and a later line, so fewer than two lines yields
            // no clips.
            if (lines == null || lines.Length <= 1)
            {
                return output;
            }

            // Keyed by actorId and holding that actor's most recent spawn state; it is overwritten
            // as later spawns are seen.
            var lastSeenByActor = new Dictionary<string, LineOverlayState>(8);
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var line = lines[lineIndex];
                var actions = line.actions;
                if (actions == null || actions.Length == 0)
                {
                    continue;
                }

                for (var actionIndex = 0; actionIndex < actions.Length; actionIndex++)
                {
                    var action = actions[actionIndex];
                    // Only SpawnOverlaySprite actions with a non-blank actorId take part;
                    // everything else is skipped.
                    if (action.actionType != EventSequenceData.LineActionType.SpawnOverlaySprite ||
                        string.IsNullOrWhiteSpace(action.actorId))
                    {
                        continue;
                    }

                    // An alpha of 0.001 or less is read as fully opaque (1), so a default zero
                    // tint does not make the sprite fade out.
                    var currentState = new LineOverlayState
                    {
                        lineIndex = lineIndex,
                        position = action.normalizedPosition,
                        size = action.normalizedSize,
                        alpha = action.tint.a > 0.001f ? action.tint.a : 1f,
                        holdCurrentLine = action.lineTransitionHoldCurrentLine
                    };

                    // A second spawn of the same actor on the same line makes no clip, but it
                    // still replaces the stored state below.
                    if (lastSeenByActor.TryGetValue(action.actorId, out var previousState) &&
                        currentState.lineIndex > previousState.lineIndex)
                    {
                        var startLine = previousState.lineIndex + (previousState.holdCurrentLine ? 1 : 0);
                        var endLine = Mathf.Max(startLine, currentState.lineIndex - 1);
                        var autoClip = new EventSequenceData.OverlayTimelineClip
                        {
                            enabled = true,
                            actorId = action.actorId,
                            startLineIndex = startLine,
                            endLineIndex = endLine,
                            startOffsetSeconds = 0f,
                            endOffsetSeconds = 0f,
                            animatePosition = true,
                            fromNormalizedPosition = previousState.position,
                            toNormalizedPosition = currentState.position,
                            animateSize = true,
                            fromNormalizedSize = previousState.size,
                            toNormalizedSize = currentState.size,
                            animateAlpha = true,
                            fromAlpha = previousState.alpha,
                            toAlpha = currentState.alpha,
                            easing = action.lineTransitionEasing,
                            pathType = action.lineTransitionPathType,
                            pathControlPoint = action.lineTransitionPathControl
                        };
                        output.Add(autoClip);
                    }

                    // The state is stored after the clip check, so the next spawn of this actor
                    // transitions from this one.
                    lastSeenByActor[action.actorId] = currentState;
                }
            }

            return output;
        }

        /// <summary>
        /// Snapshot of one actor's last spawn: the line it was on and the values the next
        /// transition starts from.
        /// </summary>
        private struct LineOverlayState
        {
            public int lineIndex;
            public Vector2 position;
            public Vector2 size;
            public float alpha;
            public bool holdCurrentLine;
        }
    }
}
