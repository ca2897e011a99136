// Proxy records: pasted proxies, countries, the country/region tree and the service list line.
using System.Linq;
using BrireNex.Classes;
using BrireNex.Models;
using BrireNex.SSCCore.Classes;
using Xunit;

namespace TalriLix.Tests
{
    [Collection("ProxyRecordStorage")]
    public class RecordsTests
    {
        static ProxyRecordStorage EmptyTree()
        {
            var tree = ProxyRecordStorage.DefaultInstance();
            lock (tree.Countries) tree.Countries.Clear();
            return tree;
        }

        [Fact]
        public void BulkAddParsesPlainAndPasswordLinesAndSkipsBadOnes()
        {
            var helper = new BulkAddProxyHelper();
            bool ready = false;
            helper.ParseDataReady += (s, e) => ready = true;

            helper.Parse("1.2.3.4:8080\r\nnot a proxy\n5.6.7.8:1080:user:pa:ss\n1.2.3:80\n9.9.9.9:99999\n");

            var list = helper.StackAddresses.ToList();
            Assert.True(ready);
            Assert.Equal(2, list.Count);
            Assert.Equal("1.2.3.4", list[0].ip);
            Assert.Equal(8080, (int)list[0].port);
            Assert.False(list[0].withAuth);
            Assert.True(list[1].withAuth);
            Assert.Equal("user", list[1].username);
            Assert.Equal("pa:ss", list[1].password);
        }

        [Fact]
        public void CountriesMapCodesAndNamesAndFallBack()
        {
            Assert.Equal("Germany", Countries.GetNameByCode("DE"));
            Assert.Equal("DE", Countries.GetCodeByName("Germany"));
            Assert.Equal("de-DE", Countries.GetCultureLanguage("DE"));
            Assert.Equal(1031, Countries.GetCultureLCID("DE"));
            Assert.False(Countries.IsCountryCodeValid("QQ"));
            Assert.Equal(Countries.GetFallbackName(), Countries.GetNameByCode("QQ"));
            Assert.Equal(Countries.GetFallbackCode(), Countries.GetCodeByName("Nowhere"));
        }

        [Fact]
        public void ReduceTreeDropsEmptyRegionsAndCountries_NotANewCountryWhoseRegionIsOnItsWay()
        {
            var tree = EmptyTree();
            var full = new Country { Name = "A", CountryCode = "AA" };
            var kept = new Region { Name = "kept", HostCountry = full };
            kept.Items.Add(new ProxyRecordInternal());
            full.Items.Add(kept);
            full.Items.Add(new Region { Name = "empty", HostCountry = full });
            var empty = new Country { Name = "B", CountryCode = "BB" };
            empty.Items.Add(new Region { Name = "empty", HostCountry = empty });
            // a country just made by GetOrCreateCountry, before its first region is added
            var arriving = new Country { Name = "C", CountryCode = "CC" };
            tree.Countries.Add(full);
            tree.Countries.Add(empty);
            tree.Countries.Add(arriving);

            tree.ReduceTree();

            Assert.Equal(new[] { full, arriving }, tree.Countries);
            Assert.Same(kept, Assert.Single(full.Items));
        }

        [Fact]
        public void OwnProxiesOfANewRegionShareIt()
        {
            EmptyTree();
            Country de = OwnProxyStorage.GetOrCreateCountry(string.Empty, "DE");
            Region saxony = OwnProxyStorage.GetOrCreateRegion(de, "Saxony");

            Assert.Same(saxony, OwnProxyStorage.GetOrCreateRegion(de, "Saxony"));
            Assert.Same(saxony, Assert.Single(de.Items));
        }

        [Fact]
        public void RandomAutochangeComparerOrdersBothWays()
        {
            var comparer = new ProxyRecordBaseAutochangeRandomComparer();
            ProxyRecordOwn x = new ProxyRecordOwn(), y = new ProxyRecordOwn();
            var results = Enumerable.Range(0, 200).Select(i => comparer.Compare(x, y)).ToList();
            Assert.Contains(-1, results);
            Assert.Contains(1, results);
        }

        [Fact]
        public void ServiceListLinesGoIntoTheTreeAndANewListReplacesThem()
        {
            var tree = EmptyTree();

            var rec = tree.AddServiceRecord("7#internal#1.2.3.4#host#de#Bavaria#Munich#120#01:02:03#1");
            Assert.IsType<ProxyRecordInternal>(rec);
            Assert.Equal(7u, rec.Id);
            Assert.Equal("host", rec.HostName);
            Assert.Equal(120, rec.Ping);
            Assert.True(rec.IsFavorite);
            Assert.Equal("Germany", rec.HostCountry.Name);
            Assert.Equal("DE", rec.CountryCode);
            Assert.Equal("Bavaria", rec.HostRegion.Name);
            Assert.Contains(rec, rec.HostRegion.Items);
            Assert.IsType<ProxyRecordInternalDevice>(tree.AddServiceRecord("8#device#5.6.7.8#h#DE#Bavaria#Munich#1#00:00:01#0"));
            var ext = tree.AddServiceRecord("9#external#9.9.9.9#h#QQ##x#1#00:00:01#0");
            Assert.IsType<ProxyRecordExternal>(ext);
            Assert.Equal(Countries.GetFallbackCode(), ext.HostCountry.CountryCode);
            Assert.Equal("N/A", ext.HostRegion.Name);
            Assert.Null(tree.AddServiceRecord("ResultOK#3"));
            Assert.Equal(2, tree.Countries.Count);
            Assert.Equal(2, rec.HostRegion.Items.Count);

            var own = new ProxyRecordOwn();
            rec.HostRegion.Items.Add(own);
            tree.ClearServiceRecords();

            Assert.Equal("Germany", Assert.Single(tree.Countries).Name);
            Assert.Same(own, Assert.Single(rec.HostRegion.Items));
        }
    }
}
