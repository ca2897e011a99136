/*
 * Internal four-way result with implicit values 0 to 3; Inclusion is the default.
 */
namespace BrireNex.Core.Types
{
    internal enum RangeInterconnection
    {
        Inclusion,
        Content,
        Intersection,
        None
    }
}
