/*
 * Hands the route choices offered after a defeat from one scene to the next through static fields.
 * SetPending stores them, TryConsume returns them once and then clears them, and MetaHub is the
 * default next scene whenever nothing is pending.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    public static class DefeatEventSelectionRuntimeState
    {
        public struct Choice
        {
            public string RouteId;
            public string SceneName;
            public string DisplayName;
            public string ConditionLabel;
            public string EventSummary;
            public Sprite PreviewSprite;
        }

        private static Choice[] pendingChoices;
        private static FlowSceneId pendingDefaultNextScene = FlowSceneId.MetaHub;

        public static void SetPending(Choice[] choices, FlowSceneId defaultNextScene)
        {
            // Keeps the caller's array itself, so later changes to it show up when it is consumed.
            pendingChoices = choices;
            pendingDefaultNextScene = defaultNextScene;
        }

        public static bool TryConsume(out Choice[] choices, out FlowSceneId defaultNextScene)
        {
            // An empty array counts as nothing pending, the same as null.
            if (pendingChoices == null || pendingChoices.Length == 0)
            {
                choices = null;
                defaultNextScene = FlowSceneId.MetaHub;
                return false;
            }

            choices = pendingChoices;
            defaultNextScene = pendingDefaultNextScene;
            pendingChoices = null;
            pendingDefaultNextScene = FlowSceneId.MetaHub;
            return true;
        }

        public static void Clear()
        {
            pendingChoices = null;
            pendingDefaultNextScene = FlowSceneId.MetaHub;
        }
    }
}
