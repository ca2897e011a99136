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
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.Models;
using BrireNex.ViewModels;
using Xunit;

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

        static bool Listens(int port)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// A loopback server that greets each client with the client's address as soon as it
        /// connects, so the greeting may come in the same read as the proxy's reply.
        /// </summary>
        internal static TcpListener Echo(string address)
        {
            TcpListener l = new TcpListener(IPAddress.Parse(address), 0);
            l.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    try { using (TcpClient c = l.AcceptTcpClient()) { c.GetStream().Write(Encoding.ASCII.GetBytes(((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString())); } }
                    catch (Exception) { return; }
                }
            });
            return l;
        }

        /// <summary>
        /// SOCKS5 CONNECT through the gate; the target's greeting, or null when the gate refuses.
        /// </summary>
        internal static string ThroughGate(int gatePort, string ip, int port)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", gatePort))
            {
                c.ReceiveTimeout = 10000;
                NetworkStream s = c.GetStream();
                byte[] request = new byte[] { 5, 1, 0, 5, 1, 0, 1 }.Concat(IPAddress.Parse(ip).GetAddressBytes()).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
                s.Write(request, 0, request.Length);
                byte[] reply = new byte[12];
                for (int n = 0, r = 1; n < 12 && r > 0; n += r) r = s.Read(reply, n, 12 - n);
                if (reply[3] != 0) return null;
                return new StreamReader(s).ReadToEnd();
            }
        }

        internal static Process Microsocks(int port, string args)
        {
            Process p = Process.Start("microsocks", "-i 127.0.0.1 -p " + port + " -b 127.0.0.2 " + args);
            Assert.True(SpinWait.SpinUntil(() => Listens(port), 10000));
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
        public void NewGatePort_MovesTheGate_OrKeepsItAndRaisesErrorWhenTaken()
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
            storage.ProfileGateCreationError -= onError;
            other.Stop();

            Assert.Equal(port, p.GatePort);
            Assert.Same(p, Assert.Single(errors).profile);
            Assert.True(ProxyStorage.DefaultInstance().IsPortAvailable(taken));
            storage.RemoveProfile(p);
        }

        [Fact]
        public void DefaultRule_Sends127001Direct_OtherTargetsThroughInstalledProxy()
        {
            int plain = NetFixture.FreePort(), auth = NetFixture.FreePort();
            Process[] socks = { Microsocks(plain, ""), Microsocks(auth, "-u user -P secret") };
            TcpListener local = Echo("127.0.0.1"), other = Echo("127.0.0.3");
            Profile p = NewProfile("D");
            try
            {
                int localPort = ((IPEndPoint)local.LocalEndpoint).Port, otherPort = ((IPEndPoint)other.LocalEndpoint).Port;
                p.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = plain, Type = PROXY_TYPE.PROXY_SOCKS5 });
                Assert.True(p.IsProxyInstalled);
                Assert.Equal("127.0.0.1", ThroughGate(p.GatePort, "127.0.0.1", localPort));
                Assert.Equal("127.0.0.2", ThroughGate(p.GatePort, "127.0.0.3", otherPort));

                p.InstallProxy(new ProxyRecordOwn { IPAddress = "127.0.0.1", Port = auth, Type = PROXY_TYPE.PROXY_SOCKS5, WithAuth = true, Username = "user", Password = "secret" });
                Assert.Equal("127.0.0.2", ThroughGate(p.GatePort, "127.0.0.3", otherPort));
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
            Process[] socks = { Microsocks(portA, ""), Microsocks(portB, "-b 127.0.0.4") };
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
                Assert.Equal("127.0.0.2", launch());

                storage.MoveAppToProfile(a, b, app);
                Assert.Equal("127.0.0.4", launch());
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
                w.IsSoksifingApp = false;

                w.SaveChanges.Execute(null);

                Assert.True(p.GatePort == port && p.Name == "E1" && p.IsBlockNoProxyConnections && p.IsOverrideDns && p.IsProfilePaused);
                Assert.Equal(AutochangeCondition.ByDieAndTimerEvent, p.ProxyAutoChangeCondition);
                Assert.Equal(AutochangePolitics.SameCountry, p.ProxyAutochangePolitic);
                Assert.Equal(120, p.ProxyAutoChangeConditionValue);
            }
            finally
            {
                storage.RemoveProfile(p);
                storage.RemoveProfile(q);
            }
        }
    }
}
