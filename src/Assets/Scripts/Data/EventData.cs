/*
 * Event trigger timings with fixed values: None 0, AfterTitle 1, AfterResult 2.
 */
namespace Game.Data
{
    public enum EventTriggerTiming
    {
        None = 0,
        AfterTitle = 1,
        AfterResult = 2
    }
}
