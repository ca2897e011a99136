using BrireNex.Core.Types;
using Xunit;

namespace TalriLix.Tests
{
    public class NetStatisticsTests
    {
        [Fact]
        public void FlushTurnsAPeriodIntoSpeedsAndTotals()
        {
            var stats = new NetStatistics();
            var changed = new System.Collections.Generic.List<string>();
            stats.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            stats.UpdateStatistics(3000, 5000);
            stats.Flush();

            Assert.Contains("DownloadSpeedString", changed);
            Assert.Contains("UploadSpeedString", changed);

            Assert.Equal(1500, stats.DownloadSpeedInBytes);
            Assert.Equal(2500, stats.UploadSpeedInBytes);
            Assert.Equal(1.46, stats.DownloadSpeed);
            Assert.Equal(2.93, stats.TotalDownloaded);
            Assert.Equal(NetStatistics.DATA_AMOUNT_UNIT_KILOBYTES, stats.TotalDownloadUnit);
            Assert.Equal(0u, stats.ReceivedInPeriod);

            stats.UpdateReceived(2500000);
            stats.Flush();
            Assert.Equal(NetStatistics.DATA_AMOUNT_UNIT_MEGABYTES, stats.TotalDownloadUnit);
            Assert.Equal(2.39, stats.TotalDownloaded);
        }

        [Fact]
        public void HistoryKeepsTheLastFiftySpeeds()
        {
            var stats = new NetStatistics();
            for (uint i = 1; i <= 60; i++)
            {
                stats.UpdateReceived(i * 2);
                stats.Flush();
            }
            Assert.Equal(50, stats.DownloadNodes.Count);
            Assert.Equal(11, stats.DownloadNodes[0]);
            Assert.Equal(60, stats.DownloadNodes[49]);
        }
    }
}
