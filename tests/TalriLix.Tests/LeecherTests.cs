// Leecher: the sites' storage and the plain page parser against a local page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BrireNex.Models;
using BrireNex.SSCCore.Classes;
using BrireNex.SSCCore.LeecherParsers;
using BrireNex.SSCCore.Types;
using Xunit;

namespace TalriLix.Tests
{
    public class LeecherTests
    {
        [Fact]
        public void StorageSavesLoadsAndRemoves()
        {
            var stg = LeecherStorage.DefaultInstance();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "/leecher.xml");
            int updates = 0;
            EventHandler onUpdate = (s, e) => updates++;
            stg.Clear();
            stg.AddItem(new LeecherItem { URL = "http://a/", ParserUnid = "plain-page", LastCheck = "never", LastCount = "0" });
            stg.AddItem(new LeecherItem { URL = "http://b/", ParserUnid = "plain-page" });
            stg.SaveToFile(file);
            stg.Clear();
            stg.DataUpdated += onUpdate;
            try
            {
                stg.LoadFromFile(file);
                Assert.Equal(1, updates);
                Assert.Equal(new[] { "http://a/", "http://b/" }, stg.Items.ConvertAll(i => i.URL));
                Assert.Equal("never", stg.Items[0].LastCheck);

                stg.RemoveItems(new List<LeecherItem> { stg.Items[0] }, true);
                Assert.Equal(1, updates);
                stg.RemoveItems(new List<LeecherItem> { stg.Items[0] });
                Assert.Equal(2, updates);
                Assert.Empty(stg.Items);
            }
            finally
            {
                stg.DataUpdated -= onUpdate;
                Directory.Delete(Path.GetDirectoryName(file), true);
            }
        }

        [Fact]
        public void PlainPageParserFindsProxiesAndFailsOnAMissingPage()
        {
            int port = NetFixture.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Task.Run(() =>
            {
                while (http.IsListening)
                {
                    try
                    {
                        var ctx = http.GetContext();
                        byte[] body = Encoding.ASCII.GetBytes("<td>1.2.3.4:8080</td> 5.6.7.8:3128, 1.2.3.4:8080 999.1.1.1:80");
                        ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/list" ? 200 : 404;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
            try
            {
                var parser = new PlainPageParser();
                var steps = new List<CoreSettings.LeecherStatus>();
                var found = Run(parser, "http://127.0.0.1:" + port + "/list", steps);
                Assert.True(found.Item1);
                Assert.Equal(2, found.Item2.Count);
                Assert.Equal(new[] { "1.2.3.4:8080", "5.6.7.8:3128" }, found.Item2.ProxiesList);
                Assert.Contains(CoreSettings.LeecherStatus.PARSE_SUCCESS, steps);

                steps.Clear();
                var missing = Run(parser, "http://127.0.0.1:" + port + "/missing", steps);
                Assert.False(missing.Item1);
                Assert.Contains(CoreSettings.LeecherStatus.DOWNLOAD_FAIL, steps);
            }
            finally
            {
                http.Stop();
            }
        }

        static Tuple<bool, LeecherParseCallbackArgs> Run(PlainPageParser parser, string url, List<CoreSettings.LeecherStatus> steps)
        {
            var done = new TaskCompletionSource<Tuple<bool, LeecherParseCallbackArgs>>();
            parser.Parse(url, a => done.TrySetResult(Tuple.Create(true, a)), a => done.TrySetResult(Tuple.Create(false, a)),
                m => { lock (steps) steps.Add(m.Message); });
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(url, done.Task.Result.Item2.Url);
            return done.Task.Result;
        }
    }
}
