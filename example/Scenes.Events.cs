// The event scenes: each of RunFlowController's route scenes holds an EventSceneDefinition whose identity and lines
// are those of its event's EventSequenceData asset (Resources/Events); "Event" plays what is handed over (recollection);
// "DefeatEventSelection" lists the defeat events RunFlowController hands over.
using Game.Controllers;
using Game.Data;
using UnityEngine;

namespace Example
{
    public static partial class Scenes
    {
        private static void RegisterEvents()
        {
            EngineLoop.RegisterScene("Event", () => EventScene(null, FlowSceneId.MetaHub));
            EngineLoop.RegisterScene("Event_loop0_trg_after_title", () => EventScene("seq_loop0_intro", FlowSceneId.Game));
            EngineLoop.RegisterScene("Event_clear_trg_after_result", () => EventScene("seq_clear", FlowSceneId.MetaHub));
            EngineLoop.RegisterScene("Event_defeat_generic_trg_after_result", () => EventScene("seq_defeat_generic", FlowSceneId.MetaHub));
            EngineLoop.RegisterScene("Event_defeat_30_trg_after_result", () => EventScene("seq_defeat_30", FlowSceneId.MetaHub));
            EngineLoop.RegisterScene("Event_defeat_60_trg_after_result", () => EventScene("seq_defeat_60", FlowSceneId.MetaHub));
            EngineLoop.RegisterScene("DefeatEventSelection", DefeatEventSelection);
        }

        /// <summary>
        /// Each event scene gets the run flow, a camera and an EventSceneController wired to that
        /// flow; with a null id, as for "Event", it stops there with no EventSceneDefinition.
        /// </summary>
        private static void EventScene(string sequenceId, FlowSceneId nextScene)
        {
            RunFlowController flow = Flow();
            MainCamera();
            Set(Root("EventSceneController").AddComponent<EventSceneController>(), "runFlowController", flow);
            if (sequenceId == null)
            {
                return;
            }

            // Loads the asset at Resources/Events/<id>, e.g. "Events/seq_clear"; a missing asset
            // gives null, and the next line then throws.
            EventSequenceData data = Resources.Load<EventSequenceData>("Events/" + sequenceId);
            EventSceneDefinition definition = Root("EventSceneDefinition").AddComponent<EventSceneDefinition>();
            // The definition's fields are copied one by one from the asset, so its id, texts and
            // lines match the EventSequenceData.
            Set(definition, "eventId", data.SequenceId);
            Set(definition, "displayName", data.DisplayName);
            Set(definition, "category", data.Category);
            Set(definition, "conditionLabel", data.ConditionLabel);
            Set(definition, "eventSummary", data.EventSummary);
            // The next scene comes from the registration, not from the asset: seq_loop0_intro
            // leads to Game, each other event registered here to MetaHub.
            Set(definition, "nextScene", nextScene);
            Set(definition, "lines", data.Lines);
        }

        private static void DefeatEventSelection()
        {
            // The defeat selection scene holds only the flow, a camera and a controller wired to
            // that flow.
            RunFlowController flow = Flow();
            MainCamera();
            Set(Root("DefeatEventSelectionController").AddComponent<DefeatEventSelectionController>(), "runFlowController", flow);
        }
    }
}
