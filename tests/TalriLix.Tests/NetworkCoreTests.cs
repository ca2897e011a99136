/*
 * Network core: the profile gate, the SOCKS connectors' checks, HttpParser, InetWorker and
 * AsyncResult. The fixture starts Debian's microsocks (SOCKS5, plain and with a password) and
 * danted (SOCKS4) on free loopback ports, an echo target and the service stand-in on port 80 (the check page);
 * its static helpers (free port, echo target, a client through a gate, microsocks) serve every test class.
 */
using System;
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
using Xunit;
using static TalriLix.Tests.NetFixture;

namespace TalriLix.Tests
{
    public sealed class NetFixture : IDisposable
    {
        public readonly int Socks5Port = FreePort(), Socks5AuthPort = FreePort(), Socks4Port = FreePort();
        public readonly TcpListener Target = Echo("127.0.0.1");
        readonly ServiceStubFixture checkPage;
        readonly Process[] servers;
        readonly string danteConf = Path.Combine(Path.GetTempPath(), "talrilix-danted-" + Guid.NewGuid() + ".conf");

        public NetFixture()
        {
            // microsocks goes out from 127.0.0.2, so the echo shows that a connection came through it.
            File.WriteAllText(danteConf, "logoutput: /dev/null\ninternal: 127.0.0.1 port = " + Socks4Port +
                "\nexternal: 127.0.0.1\nclientmethod: none\nsocksmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n" +
                "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\n");
            servers = new[] { Microsocks(Socks5Port), Microsocks(Socks5AuthPort, "-u user -P secret"), Process.Start("danted", "-f " + danteConf) };
            checkPage = new ServiceStubFixture(80);
            Assert.True(SpinWait.SpinUntil(() => Listens(Socks4Port), 10000));
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static bool Listens(int port)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// A loopback target that greets each client with the client's address and '|' as soon as it
        /// connects (so the greeting may come in the same read as the proxy's reply), then sends back
        /// what it reads next and closes.
        /// </summary>
        internal static TcpListener Echo(string address)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(address), 0);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                    Task.Run(() =>
                    {
                        using (c)
                        try
                        {
                            NetworkStream s = c.GetStream();
                            s.Write(Encoding.ASCII.GetBytes(((IPEndPoint)c.Client.RemoteEndPoint).Address + "|"));
                            byte[] buf = new byte[256];
                            s.Write(buf, 0, s.Read(buf, 0, buf.Length));
                        }
                        catch (Exception) { }
                    });
                }
            });
            return listener;
        }

        /// <summary>
        /// SOCKS5 (or SOCKS4) CONNECT through the gate, then "ping"; the echo target's answer, or null
        /// when the gate refuses.
        /// </summary>
        internal static string ThroughGate(int gatePort, string ip, int port, bool bIsSocks4 = false)
        {
            byte[] address = IPAddress.Parse(ip).GetAddressBytes(), portBytes = { (byte)(port >> 8), (byte)port };
            byte[] request = bIsSocks4 ? new byte[] { 4, 1 }.Concat(portBytes).Concat(address).Concat(new byte[] { 0 }).ToArray()
                : new byte[] { 5, 1, 0, 5, 1, 0, 1 }.Concat(address).Concat(portBytes).ToArray();
            using (TcpClient c = new TcpClient("127.0.0.1", gatePort))
            {
                c.ReceiveTimeout = 10000;
                NetworkStream s = c.GetStream();
                s.Write(request, 0, request.Length);
                byte[] reply = new byte[bIsSocks4 ? 8 : 12];
                for (int n = 0, r = 1; n < reply.Length && r > 0; n += r) r = s.Read(reply, n, reply.Length - n);
                if (reply[bIsSocks4 ? 1 : 3] != (bIsSocks4 ? 90 : 0)) return null;
                s.Write(Encoding.ASCII.GetBytes("ping"));
                return new StreamReader(s).ReadToEnd();
            }
        }

        /// <summary>
        /// Debian's microsocks on the loopback port, going out from outAddress; args such as "-u user -P secret".
        /// </summary>
        internal static Process Microsocks(int port, string args = "", string outAddress = "127.0.0.2")
        {
            Process p = Process.Start("microsocks", "-i 127.0.0.1 -p " + port + " -b " + outAddress + " " + args);
            Assert.True(SpinWait.SpinUntil(() => Listens(port), 10000));
            return p;
        }

        public void Dispose()
        {
            foreach (Process p in servers) { p.Kill(true); p.WaitForExit(5000); }
            Target.Stop();
            checkPage.Dispose();
            File.Delete(danteConf);
        }
    }

    public class NetworkCoreTests : IClassFixture<NetFixture>
    {
        readonly NetFixture f;

        public NetworkCoreTests(NetFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void Gate_RelaysThroughProxy_Directly_AndBlocks()
        {
            int port = ((IPEndPoint)f.Target.LocalEndpoint).Port;
            DNSDistributor dns = new DNSDistributor();
            ProfileGate gate = new ProfileGate(NetFixture.FreePort(), ref dns, "test");
            gate.StartServer();
            try
            {
                gate.Proxy = new ProxySocks5("127.0.0.1", f.Socks5Port, 0);
                Assert.Equal("127.0.0.2|ping", ThroughGate(gate.GetServerPort, "127.0.0.1", port));
                Assert.True(SpinWait.SpinUntil(() => gate.Statistics.SendedInPeriod == 4 && gate.Statistics.ReceivedInPeriod == 14, 5000));

                gate.Proxy = null;
                Assert.Equal("127.0.0.1|ping", ThroughGate(gate.GetServerPort, "127.0.0.1", port, true));

                gate.IsBlockNoProxyConnections = true;
                Assert.Null(ThroughGate(gate.GetServerPort, "127.0.0.1", port));
            }
            finally
            {
                gate.StopServer();
            }
        }

        [Fact]
        public void Gate_SlowClient_GetsEveryByteBeforeTheClose()
        {
            byte[] file = new byte[32 << 20];
            new Random(1).NextBytes(file);
            TcpListener target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            ManualResetEventSlim sent = new ManualResetEventSlim();
            Task.Run(() => { using (TcpClient c = target.AcceptTcpClient()) c.GetStream().Write(file, 0, file.Length); sent.Set(); });
            int port = ((IPEndPoint)target.LocalEndpoint).Port;
            DNSDistributor dns = new DNSDistributor();
            ProfileGate gate = new ProfileGate(NetFixture.FreePort(), ref dns, "test");
            gate.StartServer();
            try
            {
                gate.Proxy = new ProxySocks5("127.0.0.1", f.Socks5Port, 0);
                using (TcpClient c = new TcpClient("127.0.0.1", gate.GetServerPort))
                {
                    NetworkStream s = c.GetStream();
                    s.Write(new byte[] { 5, 1, 0, 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port });
                    s.ReadExactly(new byte[12]);
                    sent.Wait(3000);        // the client reads nothing until the target has sent all, or gives up waiting
                    MemoryStream got = new MemoryStream();
                    s.CopyTo(got);
                    Assert.True(got.ToArray().AsSpan().SequenceEqual(file));
                }
                Assert.True(gate.Statistics.ReceivedInPeriod <= file.Length);
            }
            finally
            {
                gate.StopServer();
                target.Stop();
            }
        }

        /// <summary>
        /// A proxy that closes after the hello (0), the auth request (1) or the connect request (2):
        /// the gate hears of it once, and never as connected.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void Gate_ProxyClosingInTheHandshake_IsReportedOnce(int step)
        {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task.Run(() =>
            {
                using (TcpClient c = proxy.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    byte[] buf = new byte[256];
                    s.Read(buf, 0, buf.Length);
                    if (step == 0) return;
                    s.Write(new byte[] { 5, (byte)(step == 1 ? 2 : 0) });
                    s.Read(buf, 0, buf.Length);
                }
            });
            DNSDistributor dns = new DNSDistributor();
            ProfileGate gate = new ProfileGate(NetFixture.FreePort(), ref dns, "test");
            gate.StartServer();
            ProxySocks5 socks = new ProxySocks5("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port, 0, "user", "secret");
            gate.Proxy = socks;
            int calls = 0;
            ProfileGate.ProxyEventConnectFailed failed = socks.OnProxyConnectFailed;
            ProfileGate.ProxyEventConnectionClosed closed = socks.OnProxyConnectionClosed;
            ProfileGate.ProxyEventConnected connected = socks.OnProxyConnected;
            socks.OnProxyConnectFailed = prf => { Interlocked.Increment(ref calls); failed(prf); };
            socks.OnProxyConnectionClosed = prf => { Interlocked.Increment(ref calls); closed(prf); };
            socks.OnProxyConnected = prf => { calls += 100; connected(prf); };
            try
            {
                Assert.Null(ThroughGate(gate.GetServerPort, "127.0.0.1", 1));
                Thread.Sleep(300);
                Assert.Equal(1, calls);
            }
            finally
            {
                gate.StopServer();
                proxy.Stop();
            }
        }

        static (string content, int ping, PROXY_CHECK_RESULT result) Check(ProxyServer proxy)
        {
            var done = new TaskCompletionSource<(string, int, PROXY_CHECK_RESULT)>();
            proxy.OnProxyReady = (cb, content, ping) => done.SetResult((content, ping, PROXY_CHECK_RESULT.RESULT_OK));
            proxy.OnCheckFail = (cb, msg, result) => done.SetResult((msg, -1, result));
            proxy.CheckProxy(null);
            Assert.True(done.Task.Wait(30000));
            return done.Task.Result;
        }

        /// <summary>
        /// The stand-in's check page answers the caller's address and its place from the data file.
        /// </summary>
        const string FromLocalhost = "ResultOK#127.0.0.1#localhost#US#New York#New York#-5", FromAddress2 = "ResultOK#127.0.0.2#127.0.0.2#DE#Berlin#Berlin#1";

        [Fact]
        public void Socks5Check_ReturnsCheckPage_OrTheFailure()
        {
            var plain = Check(new ProxySocks5("127.0.0.1", f.Socks5Port, 0));
            Assert.Equal((FromAddress2, PROXY_CHECK_RESULT.RESULT_OK), (plain.content, plain.result));
            Assert.True(plain.ping >= 0);

            Assert.Equal(FromAddress2, Check(new ProxySocks5("127.0.0.1", f.Socks5AuthPort, 0, "user", "secret")).content);
            Assert.Equal(PROXY_CHECK_RESULT.RESULT_AUTH_FAILED, Check(new ProxySocks5("127.0.0.1", f.Socks5AuthPort, 0, "user", "wrong")).result);
            Assert.Equal(PROXY_CHECK_RESULT.RESULT_TIMEOUT, Check(new ProxySocks5("127.0.0.1", NetFixture.FreePort(), 0)).result);
        }

        [Fact]
        public void Socks4Check_ReturnsCheckPage()
        {
            Assert.Equal(FromLocalhost, Check(new ProxySocks4("127.0.0.1", f.Socks4Port, 0)).content);
        }

        [Fact]
        public void InetWorker_GetPost_AndFailure()
        {
            int port = NetFixture.FreePort();
            string host = "127.0.0.1:" + port;
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://" + host + "/");
            http.Start();
            Task.Run(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext ctx = http.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    if (ctx.Request.RawUrl == "/missing") ctx.Response.StatusCode = 404;
                    byte[] answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " " + body + "\nResultOK#ü");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);     // chunked: no length is set
                    ctx.Response.Close();
                }
            });
            try
            {
                Func<string, string, InetWorker.HTTP_QUERY_TYPE, string> query = (path, q, type) =>
                {
                    var done = new TaskCompletionSource<string>();
                    StringBuilder lines = new StringBuilder();
                    InetWorker w = new InetWorker(d => done.SetResult(lines + "ok:" + d), (e, d) => done.SetResult("fail:" + e + ":" + d), (l, d) => lines.Append(l + "|"), "data");
                    w.HttpQuery(host, host, path, q, type);
                    Assert.True(done.Task.Wait(30000));
                    return done.Task.Result;
                };

                Assert.Equal("GET /dnbl/own?1.2.3.4 |ResultOK#ü|ok:data", query("/dnbl/own", "1.2.3.4", InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_GET));
                Assert.Equal("POST /login u=a&p=b|ResultOK#ü|ok:data", query("/login", "u=a&p=b", InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST));
                Assert.Equal("fail:Service answered: 404 Not Found:data", query("/missing", "", InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_GET));
            }
            finally
            {
                http.Stop();
            }
        }

        [Theory]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nhe\r\n3;ext=1\r\nllo\r\n0\r\n\r\n")]
        public void HttpParser_ReadsPlainAndChunkedAnswers(string raw)
        {
            HttpParser http = new HttpParser(raw);
            Assert.Equal(HttpParser.HTTP_RESPONSE_CODE.HTTP_OK, http.nResponseCode);
            Assert.Equal("OK", http.sResponseDescription);
            Assert.Single(http.headers);
            Assert.Equal("hello", http.sContentData);
        }

        [Fact]
        public void AsyncResult_WaitsForSuccess_Error_OrTimeout()
        {
            AsyncResult r = new AsyncResult();
            ThreadPool.QueueUserWorkItem(_ => r.Success());
            Assert.True(r.Wait(10));

            r.Reset();
            ThreadPool.QueueUserWorkItem(_ => r.Error("bad"));
            Assert.False(r.Wait(10));
            Assert.Equal("bad", r.ErrorDescription);

            r.Reset();
            Assert.False(r.Wait(1));
            Assert.Equal("Timeout occured.", r.ErrorDescription);
        }
    }
}
