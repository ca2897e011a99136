using BrireNex.Core.Types;

namespace BrireNex.Core.Interfaces
{
    /// <summary>
    /// Tells how the subject range relates to the other one.
    /// </summary>
    internal interface IRangeComparator<T>
    {
        RangeInterconnection Compare(T subject, T _object);
    }
}
