namespace BrireNex.Core.Types
{
    /// <summary>
    /// When a profile asks for another proxy: never, when its proxy dies, or also every set number of seconds.
    /// </summary>
    public enum AutochangeCondition
    {
        None,
        ByDieEvent,
        ByDieAndTimerEvent
    }
}
