/*
 * The main model's jobs below the window: obtaining an own proxy and a service proxy into a
 * profile (then a relay through its gate), the newest list load filling the tree, blocking a
 * proxy, sign-out, and the automatic change's choice for each politic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrireNex;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Models;
using BrireNex.Properties;
using BrireNex.SSCCore.Classes;
using BrireNex.ViewModels;
using Xunit;

namespace TalriLix.Tests
{
    [Collection("ProxyRecordStorage")]
    public class MainViewModelTests
    {
        static readonly MainViewModel model = new MainViewModel();

        static ProfileUiBundle NewBundle(string name)
        {
            Profile p = ProfileStorage.DefaultInstance().BuildProfileWithDefaults();
            p.Name = name;
            p.GatePort = NetFixture.FreePort();
            ProfileStorage.DefaultInstance().AddProfile(p);
            return model.ProfileBundles.Single(b => b.Profile == p);
        }

        /// <summary>
        /// The records in the tree, read under its lock, as the loads change it on their own threads.
        /// </summary>
        static List<ProxyRecordBase> TreeRecords()
        {
            List<Country> tree = ProxyRecordStorage.DefaultInstance().Countries;
            lock (tree)
            {
                return tree.SelectMany(c => c.Items).SelectMany(r => r.Items).ToList();
            }
        }

        [Fact]
        public void Obtain_OwnAndServiceProxies_IntoProfile_ThenGateRelaysThroughThem()
        {
            int socksPort = NetFixture.FreePort();
            Process socks = NetFixture.Microsocks(socksPort);
            TcpListener target = NetFixture.Echo("127.0.0.3");
            int targetPort = ((IPEndPoint)target.LocalEndpoint).Port;
            string data = Path.GetTempFileName();
            File.WriteAllText(data, File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServiceStubFixture.Dll), "service-data.json")).Replace("\"redirectPort\": 1080", "\"redirectPort\": " + socksPort));
            ServiceStubFixture stub = new ServiceStubFixture(NetFixture.FreePort(), data);
            ProfileUiBundle own = NewBundle("Own"), service = NewBundle("Service");
            try
            {
                model.doUiObtainCore(own, new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = socksPort, Type = PROXY_TYPE.PROXY_SOCKS5 }, false);
                Assert.Equal("127.0.0.2|ping", NetFixture.ThroughGate(own.Profile.GatePort, "127.0.0.3", targetPort));

                CommonStorage.sServiceDomain = CommonStorage.sServiceHostname = stub.Address;
                model.Credentials.Login = "alice";
                model.Credentials.Password = "alice-pass";
                model.Login();
                ProxyRecordBase record = null;
                Assert.True(SpinWait.SpinUntil(() => (record = TreeRecords().FirstOrDefault(r => r.Id == 101)) != null, 15000));

                model.doUiObtainCore(service, record, false);
                Assert.True(SpinWait.SpinUntil(() => service.Profile.ProxyRecord == record, 15000));
                Assert.Equal("203.0.113.11", record.IPAddress);
                Assert.Equal("127.0.0.2|ping", NetFixture.ThroughGate(service.Profile.GatePort, "127.0.0.3", targetPort));
            }
            finally
            {
                ProfileStorage.DefaultInstance().RemoveProfile(own.Profile);
                ProfileStorage.DefaultInstance().RemoveProfile(service.Profile);
                stub.Dispose();
                target.Stop();
                socks.Kill();
                socks.WaitForExit(5000);
                File.Delete(data);
            }
        }

        [Fact]
        public void ProfileFilter_RefiltersTheCards_AndClearingShowsAll()
        {
            Profile harbor = NewBundle("Harbor").Profile, ridge = NewBundle("Ridge").Profile;
            AppCard[] cards =
            {
                new AppCard { Owner = harbor, AppName = "quillwriter" }, new AppCard { Owner = harbor, AppName = "tidemap" },
                new AppCard { Owner = ridge, AppName = "tidecalc" }, new AppCard { Owner = ridge, AppName = "owlmail" },
            };
            Func<string> shown = () => string.Join(",", model.ProfileBundles.Where(b => b.Profile == harbor || b.Profile == ridge)
                .SelectMany(b => b.Applications).Select(a => a.Application.AppName).OrderBy(n => n));
            try
            {
                foreach (AppCard card in cards)
                {
                    card.AppPath = "/opt/" + card.AppName;
                    AppStorage.DefaultInstance().AddApplication(card, true);
                }
                model.ProfileFilterText = "tide";
                Assert.Equal("tidecalc,tidemap", shown());
                model.ProfileFilterText = "zzz-no-such-app";
                Assert.Equal(string.Empty, shown());
                model.ProfileFilterText = string.Empty;
                Assert.Equal("owlmail,quillwriter,tidecalc,tidemap", shown());
            }
            finally
            {
                model.ProfileFilterText = string.Empty;
                foreach (AppCard card in cards)
                {
                    AppStorage.DefaultInstance().RemoveApplication(card);
                }
                ProfileStorage.DefaultInstance().RemoveProfile(harbor);
                ProfileStorage.DefaultInstance().RemoveProfile(ridge);
            }
        }

        /// <summary>
        /// Relays one service query to the stand-in, when the test says so.
        /// </summary>
        static void Forward(TcpClient client, int port)
        {
            using (client)
            using (TcpClient service = new TcpClient("127.0.0.1", port))
            {
                Task.Run(() => { try { client.GetStream().CopyTo(service.GetStream()); } catch (Exception) { } });
                service.GetStream().CopyTo(client.GetStream());
            }
        }

        [Fact]
        public void LoadList_TheNewestLoadFillsTheTree_ThenBlockAndSignOut()
        {
            ServiceStubFixture stub = new ServiceStubFixture();
            TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            Func<string> ids = () => string.Join(",", TreeRecords().Where(p => !(p is ProxyRecordOwn)).Select(p => p.Id).OrderBy(i => i));
            try
            {
                CommonStorage.sServiceDomain = CommonStorage.sServiceHostname = stub.Address;
                model.Credentials.Login = "alice";
                model.Credentials.Password = "alice-pass";
                ProxyRecordStorage.DefaultInstance().ClearServiceRecords();
                model.Login();
                Assert.True(SpinWait.SpinUntil(() => ids() == "101,102,103,201,202,301", 15000));

                // the older load's answer comes after the newer one's
                CommonStorage.sServiceDomain = "127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port;
                Settings.Default.TypeLoadCountries = 1;
                Settings.Default.SelectedCountries = "FR,";
                model.LoadList();
                TcpClient older = relay.AcceptTcpClient();
                Settings.Default.SelectedCountries = "DE,";
                model.LoadList();
                Forward(relay.AcceptTcpClient(), stub.Port);
                Assert.True(SpinWait.SpinUntil(() => ids() == "201,202", 10000));
                Forward(older, stub.Port);
                Assert.False(SpinWait.SpinUntil(() => ids() != "201,202", 2000));

                // the block's answer is held back until no other query comes; the reload follows it
                model.BlockProxy.Execute(TreeRecords().Single(p => p.Id == 201 && !(p is ProxyRecordOwn)));
                TcpClient block = null;
                while (SpinWait.SpinUntil(() => relay.Pending(), 1000))
                {
                    TcpClient query = relay.AcceptTcpClient();
                    byte[] head = new byte[20];
                    query.Client.Receive(head, SocketFlags.Peek);
                    if (Encoding.ASCII.GetString(head).Contains(CommonStorage.sServiceBlocked))
                    {
                        block = query;
                    }
                    else
                    {
                        Forward(query, stub.Port);
                    }
                }
                Forward(block, stub.Port);
                if (SpinWait.SpinUntil(() => relay.Pending(), 5000))
                {
                    Forward(relay.AcceptTcpClient(), stub.Port);
                }
                Assert.True(SpinWait.SpinUntil(() => ids() == "202", 10000));

                model.Logout.Execute(null);
                Assert.False(model.UserInfo.IsAccountActive);
            }
            finally
            {
                Settings.Default.TypeLoadCountries = 0;
                Settings.Default.SelectedCountries = string.Empty;
                relay.Stop();
                stub.Dispose();
            }
        }

        [Fact]
        public void AutochangeChoice_FollowsThePolitic()
        {
            ProxyRecordStorage tree = ProxyRecordStorage.DefaultInstance();
            tree.ClearServiceRecords();
            ProxyRecordBase current = tree.AddServiceRecord("1#external#10.0.0.1#a#DE#Bavaria#Munich#50#01:00:00#0");
            ProxyRecordBase sameCity = tree.AddServiceRecord("2#external#10.0.0.2#b#DE#Bavaria#Munich#50#00:10:00#0");
            ProxyRecordBase sameRegion = tree.AddServiceRecord("3#external#10.0.0.3#c#DE#Bavaria#Nuremberg#50#00:20:00#0");
            ProxyRecordBase sameCountry = tree.AddServiceRecord("4#external#10.0.0.4#d#DE#Berlin#Berlin#50#00:30:00#0");
            tree.AddServiceRecord("5#external#10.0.0.5#e#IT#Lazio#Rome#50#00:40:00#0");
            // the longest uptime goes first, then the higher ping
            ProxyRecordBase anywhere = tree.AddServiceRecord("6#external#10.0.0.6#f#FR#Ile-de-France#Paris#90#00:40:00#0");
            try
            {
                Assert.Null(tree.FindAutochangeProxy(current, AutochangePolitics.None));
                Assert.Same(anywhere, tree.FindAutochangeProxy(current, AutochangePolitics.Anybody));
                Assert.Same(sameCountry, tree.FindAutochangeProxy(current, AutochangePolitics.SameCountry));
                Assert.Same(sameRegion, tree.FindAutochangeProxy(current, AutochangePolitics.SameRegion));
                Assert.Same(sameCity, tree.FindAutochangeProxy(current, AutochangePolitics.SameCity));
                Assert.Null(tree.FindAutochangeProxy(anywhere, AutochangePolitics.SameCountry));
            }
            finally
            {
                tree.ClearServiceRecords();
            }
        }
    }
}
