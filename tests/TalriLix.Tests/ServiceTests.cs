/*
 * The proxy service through ServiceWorker against the stand-in (ServiceStubFixture): sign-in, a
 * login with reserved characters, obtain of an external proxy, a refused session, DNBL, favourites
 * and block list, private statistics, abort and the server change (the main model's tests take the
 * list, an internal obtain and its session). ServiceWorker is one instance, so these tests run one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BrireNex;
using BrireNex.Core.Classes;
using BrireNex.Models;
using BrireNex.SSCCore;
using BrireNex.SSCCore.Classes;
using Xunit;

namespace TalriLix.Tests
{
    [Collection("ProxyRecordStorage")]
    public class ServiceTests : IClassFixture<ServiceStubFixture>
    {
        readonly ServiceStubFixture stub;
        readonly ServiceWorker sw = ServiceWorker.DefaultInstance();

        public ServiceTests(ServiceStubFixture fixture)
        {
            stub = fixture;
            CommonStorage.sServiceDomain = CommonStorage.sServiceHostname = stub.Address;
        }

        /// <summary>
        /// Starts a query and waits (10 s at most) for what its callback gives.
        /// </summary>
        static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(r => done.TrySetResult(r));
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        ServiceWorker.LoginQuery Login(string user = "alice", string password = "alice-pass")
        {
            return Wait<ServiceWorker.LoginQuery>(done => sw.Login(q => done(q), user, password));
        }

        ServiceWorker.ProxyObtainQuery Obtain(ProxyRecordBase record)
        {
            return Wait<ServiceWorker.ProxyObtainQuery>(done => sw.ObtainProxy(record, string.Empty, q => done(q)));
        }

        /// <summary>
        /// The proxy lines of the list of the countries, joined by '|'.
        /// </summary>
        string List(string countries)
        {
            var lines = new List<string>();
            Assert.True(Wait<ServiceWorker.ProxyListLoadQuery>(done => sw.LoadList(countries, q => done(q), (q, n) => { }, (q, l) => lines.Add(l))).bSuccess);
            return string.Join("|", lines);
        }

        [Fact]
        public void Login_FillsSessionAndLicence_OrReportsTheRefusal()
        {
            var ok = Login("bob", "bob-pass");
            Assert.True(ok.bSuccess);
            Assert.True(sw.IsLogedIn);
            Assert.Equal(sw.SessionId, CommonStorage.sAccountSessionKey);
            Assert.Equal(("2024-06-30", 1, 4, "Free", "Free"), (ok.LicenseExpired, ok.EscortDBProxiesRemained, ok.EscortDBTodayUsed, ok.License, ok.EscortDBLicense));
            Assert.Equal("http://" + stub.Address + "/start", ok.EscortShowURL);

            var refused = Login("bob", "wrong");
            Assert.False(refused.bSuccess);
            Assert.Equal("Wrong login or password", refused.error);
        }

        [Fact]
        public void Login_WithReservedCharacters_LoadsItsList()
        {
            Assert.True(Login("lena+tv&co@mail.test", "lena-pass").bSuccess);
            Assert.NotEqual(string.Empty, List("FR"));
        }

        [Fact]
        public void ObtainProxy_External()
        {
            Login();
            var outer = new ProxyRecordExternal { Id = 103 };
            var q = Obtain(outer);
            Assert.True(q.bSuccess);
            // alice starts with 20 left and none today
            Assert.Equal(("198.51.100.13", 1080, 20, 2, ProxyLastTimeUsed.Today), (outer.IPAddress, outer.SocksPort, q.SocksLeft + q.SocksTodayGeted, outer.DNBLCheck.resultIndex, outer.LastUsed));
        }

        [Fact]
        public void ObtainBackconnectSession_RefusalCarriesTheServiceMessage()
        {
            Login();
            var q = Wait<ServiceWorker.ProxyObtainSessionQuery>(done => sw.ObtainBackconnectSession(102, "127.0.0.1", 1081, r => done(r)));
            Assert.Equal((false, "Not a backconnect proxy 102"), (q.bSuccess, q.error));
        }

        [Fact]
        public void CheckInDNBL_OwnProxyThroughItsBundle_AndServiceProxy()
        {
            Login();
            var bundle = new ProxyBundle { Proxy = new ProxyRecordOwn { IPAddress = "192.0.2.7" } };
            Assert.Equal("Proxy", Wait<string>(done =>
            {
                bundle.PropertyChanged += (s, e) => done(e.PropertyName);
                bundle.CheckDNBL.Execute(null);
            }));
            Assert.Equal(2, bundle.Proxy.DNBLCheck.resultIndex);

            var paris = new ProxyRecordExternal { Id = 301 };
            Assert.True(Wait<ServiceWorker.ProxyDNBLCheckQuery>(done => sw.CheckInDNBL(paris, q => done(q))).bSuccess);
            Assert.Equal(3, paris.DNBLCheck.resultIndex);
        }

        [Fact]
        public void FavoritesAndBlocklist_ChangeTheNextList()
        {
            Login();
            var paris = new ProxyRecordExternal { Id = 301 };
            string line = "301#external#198.51.100.31#par1.fr.example.net#FR#Ile-de-France#Paris#60#08:30:00#";
            Func<string, bool> listBecomes = expected => SpinWait.SpinUntil(() => List("FR") == expected, 10000);

            sw.Favorites(paris, true);
            Assert.True(listBecomes(line + "1"));
            // own proxies have no service id and are left out
            sw.Blocklist(new List<ProxyRecordBase> { paris, new ProxyRecordOwn() }, true);
            Assert.True(listBecomes(string.Empty));
            sw.Blocklist(paris, false);
            Assert.True(listBecomes(line + "1"));
            sw.Favorites(paris, false);
            Assert.True(listBecomes(line + "0"));
        }

        [Fact]
        public void PrivateStatistics_CountsTodaysObtains()
        {
            Login();
            Assert.True(Obtain(new ProxyRecordExternal { Id = 202 }).bSuccess);

            string[] lines = Wait<string>(done => sw.PrivateStatistics(r => done(r))).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("ResultOK#1", lines[0]);
            Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd") + "#", lines[1]);
        }

        [Fact]
        public void Abort_EndsTheQueryWithItsError()
        {
            // a service that never answers
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            CommonStorage.sServiceDomain = "127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            try
            {
                var q = Wait<ServiceWorker.LoginQuery>(done => sw.Abort(sw.Login(r => done(r), "alice", "alice-pass")));
                Assert.Equal((false, "Query aborted."), (q.bSuccess, q.error));
            }
            finally
            {
                CommonStorage.sServiceDomain = stub.Address;
                silent.Stop();
            }
        }

        [Fact]
        public void ChangeServerDomain_SelectsTheServer_ForHostAndPaths()
        {
            ServerManager manager = CommonStorage.serverManager;
            Assert.Equal(new[] { "Main", "Mirror 1", "Mirror 2" }, manager.RegionServers.Select(s => s.Title));
            int changed = 0;
            manager.ServerChanged += (s, e) => changed++;
            try
            {
                CommonStorage.ChangeServerDomain("m1.service.example");
                Assert.Equal(("Mirror 1", 1, "m1.service.example", stub.Address, "127.0.0.1/check"),
                    (manager.SelectedServer.Title, changed, CommonStorage.sServiceHostname, CommonStorage.sServiceDomain, CommonStorage.GetProxyCheckUrl()));
                // the start page is on the address the request came in on, not on the server's name
                Assert.Equal("http://" + stub.Address + "/start", Login().EscortShowURL);
            }
            finally
            {
                CommonStorage.sServiceHostname = stub.Address;
            }
        }
    }
}
