using BrireNex.Core.Interfaces;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
  class PortRangeComparator : IRangeComparator<Core.Types.PortRange>
  {
    /// <summary>
    /// Inclusion is tested first, so equal ranges give Inclusion. Example: 10-20 inside 5-30 is
    /// Inclusion, and the reverse is Content.
    /// </summary>
    public Core.Types.RangeInterconnection Compare(Core.Types.PortRange subject, Core.Types.PortRange _object)
    {
      if (subject.Start >= _object.Start && subject.End <= _object.End)
      {
        return RangeInterconnection.Inclusion;
      }
      if (_object.Start >= subject.Start && _object.End <= subject.End)
      {
        return RangeInterconnection.Content;
      }
      // Any endpoint inside the other range gives Intersection; bounds are inclusive, so 1-5 and
      // 5-9 intersect.
      if (subject.Start >= _object.Start && subject.Start <= _object.End || subject.End >= _object.Start && subject.End <= _object.End ||
          _object.Start >= subject.Start && _object.Start <= subject.End || _object.End >= subject.Start && _object.End <= subject.End 
         )
      {
        return RangeInterconnection.Intersection;
      }
      return RangeInterconnection.None;
    }
  }
}
