// Own proxy storage (OwnProxyStorage.cs): saving the list.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BrireNex.Models;
using BrireNex.SSCCore.Classes;
using Xunit;

namespace TalriLix.Tests
{
    public class RecordsOwnStorageTests
    {
        [Fact]
        public void SaveToFileWritesTheRecordsItHolds()
        {
            var stg = OwnProxyStorage.DefaultInstance();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var saved = new ManualResetEventSlim();
            EventHandler onSaved = (s, e) => saved.Set();
            lock (stg.Proxies)
            {
                stg.Proxies.Clear();
                stg.Proxies.Add(new ProxyRecordOwn { IPAddress = "1.2.3.4", Port = 1080, Status = OwnProxyStatus.CHECKING });
                stg.Proxies.Add(new ProxyRecordOwn { IPAddress = "5.6.7.8", Port = 3128, WithAuth = true, Username = "u", Password = "p" });
            }
            stg.DataSaved += onSaved;
            try
            {
                stg.SaveToFile(file);
                Assert.True(saved.Wait(TimeSpan.FromSeconds(10)));

                var rows = XDocument.Load(file).Root.Elements("OwnProxy").ToList();
                Assert.Equal(new[] { "1.2.3.4", "5.6.7.8" }, rows.Select(r => (string)r.Attribute("Address")));
                Assert.Equal("1080", (string)rows[0].Attribute("Port"));
                Assert.Equal(((byte)OwnProxyStatus.NOT_CHECKED).ToString(), (string)rows[0].Attribute("Status"));
                Assert.Equal("u", (string)rows[1].Attribute("Username"));
            }
            finally
            {
                stg.DataSaved -= onSaved;
                lock (stg.Proxies) stg.Proxies.Clear();
                File.Delete(file);
            }
        }
    }
}
