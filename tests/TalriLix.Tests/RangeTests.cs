using System.Linq;
using System.Threading.Tasks;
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

            var crossing = new IPv4Range("10.0.0.250", "10.0.1.2");
            Assert.Equal(9, crossing.Range.Length);
            Assert.Equal("10.0.1.2", crossing.Range.Last().ToString());
            Assert.Equal("10.0.0.250-10.0.1.2", crossing.ToString());
            // the whole space is more than an array holds: it throws at once instead of looping
            Assert.True(Task.Run(() => Assert.ThrowsAny<System.Exception>(() => new IPv4Range("0.0.0.0", "255.255.255.255").Range)).Wait(10000));
        }

        [Fact]
        public void PortRangeListsItsPortsWithTheEnd()
        {
            var range = new PortRange("1000", "1005");
            Assert.Equal(6, range.Length);
            Assert.Equal(new ushort[] { 1000, 1001, 1002, 1003, 1004, 1005 }, range.GetRange());
            Assert.Equal(65535, new PortRange().GetRange().Last());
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
