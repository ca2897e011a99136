using System.Linq;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using Xunit;

namespace TalriLix.Tests
{
    public class RangeTests
    {
        [Fact]
        public void IPv4RangeExpandsValidatesAndFormats()
        {
            var range = new IPv4Range("192.168.0.1", "192.168.0.4");
            Assert.Equal(new[] { "192.168.0.1", "192.168.0.2", "192.168.0.3", "192.168.0.4" },
                         range.Range.Select(a => a.ToString()));
            Assert.Equal("192.168.0.1-192.168.0.4", range.ToString());
            Assert.Equal("8.8.8.8", new IPv4Range("8.8.8.8", "8.8.8.8").ToString());

            Assert.False(new IPv4Range("10.0.0.9", "10.0.0.1").isRangeValid);
            Assert.False(new IPv4Range("::1", "::2").isRangeValid);
            Assert.ThrowsAny<System.Exception>(() => new IPv4Range("10.0.0.9", "10.0.0.1").Range);
        }

        [Fact]
        public void PortRangeListsItsPortsWithoutTheEnd()
        {
            var range = new PortRange("1000", "1005");
            Assert.Equal(5, range.Length);
            Assert.Equal(new ushort[] { 1000, 1001, 1002, 1003, 1004 }, range.GetRange());
        }

        [Fact]
        public void PortRangeComparatorTellsHowRangesMeet()
        {
            var comparator = new PortRangeComparator();
            Assert.Equal(RangeInterconnection.Inclusion, comparator.Compare(new PortRange(10, 20), new PortRange(5, 30)));
            Assert.Equal(RangeInterconnection.Content, comparator.Compare(new PortRange(5, 30), new PortRange(10, 20)));
            Assert.Equal(RangeInterconnection.Intersection, comparator.Compare(new PortRange(1, 5), new PortRange(5, 9)));
            Assert.Equal(RangeInterconnection.None, comparator.Compare(new PortRange(1, 4), new PortRange(5, 9)));
        }
    }
}
