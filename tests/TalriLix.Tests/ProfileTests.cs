/*
 * Profiles: save and load, gate creation errors, removal, pause, gate moves, the default rule with an
 * installed proxy, an application launched through its profile's proxy (and another's after a move),
 * autochange, CreateNewProfile and the profile editor. ProfileStorage and
 * ProxyStorage are singletons (the default gate listens on 4999), so these tests share one class
 * and run one after another; each removes the profiles it adds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Models;
using BrireNex.ViewModels;
using Xunit;
using static TalriLix.Tests.NetFixture;

namespace TalriLix.Tests
{
    [Collection("ProxyRecordStorage")]
    public class ProfileTests
    {
        readonly ProfileStorage storage = ProfileStorage.DefaultInstance();
        readonly AppStorage apps = AppStorage.DefaultInstance();

        Profile NewProfile(string name)
        {
            Profile p = storage.BuildProfileWithDefaults();
            p.Name = name;
            p.GatePort = NetFixture.FreePort();
            storage.AddProfile(p);
            return p;
        }

        [Fact]
        public void SaveThenLoad_KeepsProfilesAndApps_AndTakenPortRaisesGateCreationError()
        {
            Profile a = NewProfile("A"), b = NewProfile("B");
            a.IsOverrideDns = a.IsBlockNoProxyConnections = true;
            a.PauseProfile();
            a.ProxyAutochangePolitic = AutochangePolitics.SameCountry;
            a.ProxyAutoChangeCondition = AutochangeCondition.ByDieAndTimerEvent;
            a.ProxyAutoChangeConditionValue = 120;
            apps.AddApplication(new AppCard { Owner = a, AppName = "a", AppPath = "/opt/a", IsPaused = true }, true);
            apps.AddApplication(new AppCard { Owner = storage.DefaultProfile, AppName = "d", AppPath = "/opt/d" }, true);
            string file = Path.GetTempFileName();
            storage.SaveToFile(file);
            int portA = a.GatePort, portB = b.GatePort;
            storage.RemoveProfile(a);
            storage.RemoveProfile(b);
            apps.Clear();

            TcpListener other = new TcpListener(IPAddress.Loopback, portB);
            other.Start();
            List<ProfileEventArgs> errors = new List<ProfileEventArgs>();
            EventHandler<ProfileEventArgs> onError = (s, e) => errors.Add(e);
            storage.ProfileGateCreationError += onError;
            try
            {
                storage.LoadFromFile(file);

                Profile la = storage.Profiles.Single(p => p.Name == "A");
                Assert.Equal(portA, la.GatePort);
                Assert.True(Listens(portA));
                Assert.True(la.IsOverrideDns && la.IsBlockNoProxyConnections && la.IsProfilePaused && la.Gate.IsPaused);
                Assert.Equal(AutochangePolitics.SameCountry, la.ProxyAutochangePolitic);
                Assert.Equal(AutochangeCondition.ByDieAndTimerEvent, la.ProxyAutoChangeCondition);
                Assert.Equal(120, la.ProxyAutoChangeConditionValue);
                AppCard app = Assert.Single(la.Applications);
                Assert.True(app.AppPath == "/opt/a" && app.IsPaused);
                Assert.Equal("/opt/d", Assert.Single(storage.DefaultProfile.Applications).AppPath);
                // B keeps the default gate, its failed gate is gone; the port dialog's confirm moves it to a started gate
                Profile lb = Assert.Single(errors).profile;
                Assert.Equal("B", lb.Name);
                Assert.Same(ProxyStorage.DefaultInstance().DefaultGate, lb.Gate);
                Assert.True(ProxyStorage.DefaultInstance().IsPortAvailable(portB));
                lb.GatePort = NetFixture.FreePort();
                Assert.True(Listens(lb.GatePort));
            }
            finally
            {
                storage.ProfileGateCreationError -= onError;
                other.Stop();
                foreach (Profile p in storage.Profiles.Skip(1).ToList()) storage.RemoveProfile(p);
                apps.Clear();
                File.Delete(file);
            }
        }

        [Fact]
        public void RemoveProfile_HandsAppsToDefault_AndFreesItsPort()
        {
            Profile p = NewProfile("R");
            AppCard app = new AppCard { Owner = p, AppName = "r", AppPath = "/opt/r" };
            apps.AddApplication(app, true);
            int port = p.GatePort;

            storage.RemoveProfile(p);

            Assert.DoesNotContain(p, storage.Profiles);
            Assert.Same(storage.DefaultProfile, app.Owner);
            Assert.False(Listens(port));
            Assert.True(ProxyStorage.DefaultInstance().IsPortAvailable(port));
            apps.RemoveApplication(app);

            // a profile left on the shared default gate (its own failed) goes without stopping that gate
            ProxyStorage gates = ProxyStorage.DefaultInstance();
            Profile shared = storage.BuildProfileWithDefaults();
            storage.AddProfile(shared);
            storage.RemoveProfile(shared);
            Assert.True(Listens(gates.DefaultGate.GetServerPort));

            // clearing the gates frees their ports
            int cleared = NetFixture.FreePort();
            gates.NewGate(cleared, "C");
            gates.Clear();
            Assert.True(gates.IsPortAvailable(cleared));
        }

        [Fact]
        public void PauseAndResume_ThroughToggleProfilePausedState()
        {
            Profile p = NewProfile("P");
            List<string> states = new List<string>();
            p.PropertyChanged += (s, e) => { if (e.PropertyName == "State") states.Add(p.Prev_state + ">" + p.State); };
            ViewModelBase vm = new ViewModelBase();

            vm.ToggleProfilePausedState.Execute(p);
            Assert.True(p.IsProfilePaused && p.Gate.IsPaused);
            vm.ToggleProfilePausedState.Execute(p);
            Assert.False(p.IsProfilePaused || p.Gate.IsPaused);

            Assert.Equal(new[] { "active>processing", "processing>paused", "paused>processing", "processing>active" }, states);
            storage.RemoveProfile(p);
        }

        [Fact]
        public void NewGatePort_MovesTheGate_OrKeepsItAndRaisesErrorWhenTakenOrReserved()
        {
            Profile p = NewProfile("G");
            int old = p.GatePort, port = NetFixture.FreePort();

            p.GatePort = port;
            Assert.Equal(port, p.GatePort);
            Assert.True(Listens(port));
            Assert.False(Listens(old));
            Assert.True(ProxyStorage.DefaultInstance().IsPortAvailable(old));

            TcpListener other = new TcpListener(IPAddress.Loopback, 0);
            other.Start();
            int taken = ((IPEndPoint)other.LocalEndpoint).Port;
            List<ProfileEventArgs> errors = new List<ProfileEventArgs>();
            EventHandler<ProfileEventArgs> onError = (s, e) => errors.Add(e);
            storage.ProfileGateCreationError += onError;
            p.GatePort = taken;
            p.GatePort = ProxyStorage.DefaultInstance().DEF_GATE_PORT;     // reserved: NewGate refuses it
            storage.ProfileGateCreationError -= onError;
            other.Stop();

            Assert.Equal(port, p.GatePort);
            Assert.Equal(new[] { p, p }, errors.Select(e => e.profile));
            Assert.True(ProxyStorage.DefaultInstance().IsPortAvailable(taken));
            storage.RemoveProfile(p);
        }

        [Fact]
        public void DefaultRule_Sends127001Direct_OtherTargetsThroughInstalledProxy()
        {
            int plain = NetFixture.FreePort(), auth = NetFixture.FreePort();
            Process[] socks = { Microsocks(plain), Microsocks(auth, "-u user -P secret") };
            TcpListener local = Echo("127.0.0.1"), other = Echo("127.0.0.3");
            Profile p = NewProfile("D");
            try
            {
                int localPort = ((IPEndPoint)local.LocalEndpoint).Port, otherPort = ((IPEndPoint)other.LocalEndpoint).Port;
                p.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = plain, Type = PROXY_TYPE.PROXY_SOCKS5 });
                Assert.True(p.IsProxyInstalled);
                Assert.Equal("127.0.0.1|ping", ThroughGate(p.GatePort, "127.0.0.1", localPort));
                Assert.Equal("127.0.0.2|ping", ThroughGate(p.GatePort, "127.0.0.3", otherPort));

                p.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = auth, Type = PROXY_TYPE.PROXY_SOCKS5, WithAuth = true, Username = "user", Password = "secret" });
                Assert.Equal("127.0.0.2|ping", ThroughGate(p.GatePort, "127.0.0.3", otherPort));
            }
            finally
            {
                storage.RemoveProfile(p);
                local.Stop();
                other.Stop();
                foreach (Process s in socks) { s.Kill(); s.WaitForExit(5000); }
            }
        }

        [Fact]
        public void LaunchApp_FetchesThroughItsProfilesProxy_AndAfterAMoveThroughTheOther()
        {
            int portA = NetFixture.FreePort(), portB = NetFixture.FreePort();
            Process[] socks = { Microsocks(portA), Microsocks(portB, "", "127.0.0.4") };
            TcpListener target = Echo("127.0.0.3");
            string script = Path.GetTempFileName(), output = script + ".out";
            File.WriteAllText(script, "#!/bin/sh\ncurl -s --http0.9 http://127.0.0.3:" + ((IPEndPoint)target.LocalEndpoint).Port + "/ > " + output + ".part && mv " + output + ".part " + output + "\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Profile a = NewProfile("LA"), b = NewProfile("LB");
            AppCard app = new AppCard { Owner = a, AppName = "fetch", AppPath = script };
            Func<string> launch = () =>
            {
                File.Delete(output);
                app.LaunchApp();
                Assert.True(SpinWait.SpinUntil(() => File.Exists(output), 10000));
                return File.ReadAllText(output);
            };
            try
            {
                apps.AddApplication(app, true);
                a.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = portA, Type = PROXY_TYPE.PROXY_SOCKS5 });
                b.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = portB, Type = PROXY_TYPE.PROXY_SOCKS5 });
                Assert.StartsWith("127.0.0.2|", launch());

                storage.MoveAppToProfile(a, b, app);
                Assert.StartsWith("127.0.0.4|", launch());
            }
            finally
            {
                apps.RemoveApplication(app);
                storage.RemoveProfile(a);
                storage.RemoveProfile(b);
                target.Stop();
                foreach (Process s in socks) { s.Kill(); s.WaitForExit(5000); }
                File.Delete(script);
                File.Delete(output);
            }
        }

        [Fact]
        public void AutochangeNeeded_WhenInstalledProxyDies_AndByTimer()
        {
            Profile p = NewProfile("X");
            int raised = 0, storageRaised = 0;
            p.AutochangeNeeded += (s, e) => Interlocked.Increment(ref raised);
            EventHandler onStorage = (s, e) => { if (s == p) Interlocked.Increment(ref storageRaised); };
            storage.ProfileProxyAutochangeNeeded += onStorage;
            try
            {
                p.ProxyAutoChangeCondition = AutochangeCondition.ByDieEvent;
                p.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = NetFixture.FreePort(), Type = PROXY_TYPE.PROXY_SOCKS5 });
                for (int i = 0; i < 25; i++)
                    Assert.Null(ThroughGate(p.GatePort, "127.0.0.3", 1));
                Assert.True(SpinWait.SpinUntil(() => raised == 1, 5000));
                Assert.Equal(1, storageRaised);

                p.ProxyAutoChangeCondition = AutochangeCondition.ByDieAndTimerEvent;
                p.ProxyAutoChangeConditionValue = 1;
                Assert.True(SpinWait.SpinUntil(() => raised >= 3, 5000));
            }
            finally
            {
                p.ProxyAutoChangeCondition = AutochangeCondition.None;
                storage.ProfileProxyAutochangeNeeded -= onStorage;
                storage.RemoveProfile(p);
            }
        }

        [Fact]
        public void CreateNewProfile_AddsUniquelyNamedProfilesOnFreePortsFrom5000()
        {
            ViewModelBase vm = new ViewModelBase();
            vm.CreateNewProfile.Execute(null);
            vm.CreateNewProfile.Execute(null);

            Profile[] created = storage.Profiles.Skip(1).ToArray();
            try
            {
                Assert.Equal(2, created.Length);
                Assert.NotEqual(created[0].Name, created[1].Name);
                Assert.True(created[0].GatePort >= 5000 && created[1].GatePort > created[0].GatePort);
                Assert.True(Listens(created[0].GatePort) && Listens(created[1].GatePort));
            }
            finally
            {
                foreach (Profile p in created) storage.RemoveProfile(p);
            }
        }

        [Fact]
        public void ProfileEditor_ChecksPort_AndSaveChangesAppliesEdits()
        {
            Profile p = NewProfile("E"), q = NewProfile("E2");
            ProfileEditorProfileWrapper w = new ProfileEditorProfileWrapper { TargetProfile = p };
            try
            {
                foreach (int bad in new[] { 4000, 70000, q.GatePort })
                {
                    w.ProfilePort = bad.ToString();
                    Assert.True(w.IsPortInvalid);
                }
                w.ProfilePort = p.GatePort.ToString();
                Assert.False(w.IsPortInvalid);
                int port = NetFixture.FreePort();
                w.ProfilePort = port.ToString();
                w.TmpName = "E1";
                w.TmpIsBlockNoProxy = w.TmpIsOverrideDNS = true;
                w.SelectedConditionIndex = 2;
                w.SelectedPoliticIndex = 4;
                w.IntervalTimer = "120";
                w.IsSocksifyingApp = false;

                w.SaveChanges.Execute(null);

                Assert.True(p.GatePort == port && p.Name == "E1" && p.IsBlockNoProxyConnections && p.IsOverrideDns && p.IsProfilePaused);
                Assert.Equal(AutochangeCondition.ByDieAndTimerEvent, p.ProxyAutoChangeCondition);
                Assert.Equal(AutochangePolitics.SameCountry, p.ProxyAutochangePolitic);
                Assert.Equal(120, p.ProxyAutoChangeConditionValue);

                // edits closed without saving are dropped, also from a later save
                w.TmpName = "E9";
                w.ProfilePort = NetFixture.FreePort().ToString();
                w.TmpIsOverrideDNS = false;
                w.IntervalTimer = "300";
                w.CloseEditor.Execute(null);
                w.SaveChanges.Execute(null);
                Assert.True(w.TmpName == "E1" && p.Name == "E1" && p.GatePort == port && p.IsOverrideDns && p.ProxyAutoChangeConditionValue == 120);
            }
            finally
            {
                storage.RemoveProfile(p);
                storage.RemoveProfile(q);
            }
        }
    }
}
