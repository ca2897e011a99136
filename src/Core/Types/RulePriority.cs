/*
 * Internal two-way priority choice; LocalHidesGlobal is zero and therefore the default.
 */
namespace BrireNex.Core.Types
{
    internal enum RulePriority
    {
        LocalHidesGlobal,
        GlobalHidesLocal
    }
}
