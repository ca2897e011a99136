/*
 * A profile's gate: a SOCKS5 / SOCKS4(a) server on 127.0.0.1 at the profile's port (no
 * authentication, CONNECT only). Each client's target is reached through the upstream ProxyServer
 * installed in the gate; it is reached directly when IsDirectTarget says so, or when no proxy is
 * installed or the gate is paused, unless the gate blocks connections without a proxy (then the
 * client is refused). Data is relayed both ways until either side closes. Bytes are counted in the
 * gate's NetStatistics; connects and failures go to Logger.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public class ProfileGate
    {
        public delegate void ProxyEventClientDataSended(ProfileSocket prfSocket);
        public delegate void ProxyEventConnectionClosed(ProfileSocket prfSocket);
        public delegate void ProxyEventConnected(ProfileSocket prfSocket);
        public delegate void ProxyEventConnectFailed(ProfileSocket prfSocket);
        public delegate void ProxyEventDied();
        public delegate void ProxyEventReady(object callbackObject, string sContent, int nResponseTime);
        public delegate void ProxyEventCheckFailed(object callbackObject, string sMessage, PROXY_CHECK_RESULT result);

        const int HANDSHAKE_TIMEOUT_MS = 30000;

        int nServerPort;
        string sProfileName;
        DNSDistributor dnsHost;
        Socket listener;
        ProxyServer proxy;
        /// <summary>
        /// ProxyServer's relay with no proxy in between, for direct connections.
        /// </summary>
        ProxyServer directRelay;
        List<ProfileSocket> connections = new List<ProfileSocket>();
        int nConnectionCounter;
        NetStatistics statistics = new NetStatistics();

        /// <summary>
        /// Raised when the installed proxy dies (too many failed connects in a row).
        /// </summary>
        public event EventHandler ProxyDied;

        public ProfileGate(int port, ref DNSDistributor dns, string profileName)
        {
            nServerPort = port;
            dnsHost = dns;
            sProfileName = profileName;
            directRelay = new ProxyServer(IPAddress.Loopback.ToString(), 0, 0);
            WireProxy(directRelay);
        }

        public int GetServerPort
        {
            get { return nServerPort; }
        }

        /// <summary>
        /// Bytes of all the gate's connections (flushed by the profile).
        /// </summary>
        public NetStatistics Statistics
        {
            get { return statistics; }
        }

        public bool IsBlockNoProxyConnections { get; set; }

        /// <summary>
        /// True: target names go to the proxy unresolved; false: the gate resolves them first.
        /// </summary>
        public bool IsOverrideDns { get; set; }

        /// <summary>
        /// A paused gate sends nothing through the proxy.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// (target as the client gave it, port) gives true for a target to reach directly.
        /// </summary>
        public Func<string, int, bool> IsDirectTarget { get; set; }

        /// <summary>
        /// Upstream proxy for new connections, null for none; open connections keep theirs.
        /// </summary>
        internal ProxyServer Proxy
        {
            get { return proxy; }
            set
            {
                if (value != null) WireProxy(value);
                proxy = value;
            }
        }

        void WireProxy(ProxyServer p)
        {
            p.OnProxyConnected = OnProxyConnected;
            p.OnProxyConnectFailed = OnProxyConnectFailed;
            p.OnProxyConnectionClosed = prf => CloseConnection(prf);
            p.OnClientDataSended = OnClientDataSended;
            p.OnProxyDied = () => { if (proxy == p) OnProxyDied(); };
        }

        void OnProxyDied()
        {
            EventHandler handler = ProxyDied;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Throws when the port cannot be taken.
        /// </summary>
        public void StartServer()
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                sock.Bind(new IPEndPoint(IPAddress.Loopback, nServerPort));
                sock.Listen(100);
            }
            catch (Exception ex)
            {
                sock.Close();
                throw new Exception("Gate port {0} is not available: {1}".FormatFor(nServerPort, ex.Message));
            }

            listener = sock;
            sock.BeginAccept(new AsyncCallback(OnAccept), sock);
        }

        public void StopServer()
        {
            Socket sock = listener;
            listener = null;
            if (sock != null) sock.Close();

            List<ProfileSocket> open;
            lock (connections)
            {
                open = new List<ProfileSocket>(connections);
            }
            foreach (ProfileSocket prf in open)
                CloseConnection(prf);
        }

        void OnAccept(IAsyncResult ar)
        {
            Socket sock = ar.AsyncState as Socket;
            Socket client = null;

            try { client = sock.EndAccept(ar); }
            catch (Exception) { }

            try { sock.BeginAccept(new AsyncCallback(OnAccept), sock); }
            catch (Exception) { }      // the listener is closed

            if (client == null) return;

            ProxySocket.ApplyCommonSettingsOnSocket(client);
            ProfileSocket prf = new ProfileSocket();
            prf.localSocket = client;
            prf.statistics = statistics;
            prf.connectionID = (uint)Interlocked.Increment(ref nConnectionCounter);
            prf.sockHandleInt = client.Handle.ToInt64();

            lock (connections)
            {
                connections.Add(prf);
            }
            prf.PushToThread(ClientHandshake);
        }

        /// <summary>
        /// Reads the client's SOCKS5 or SOCKS4(a) CONNECT request, then opens the target.
        /// </summary>
        void ClientHandshake(object o)
        {
            ProfileSocket prf = o as ProfileSocket;
            Socket sock = prf.localSocket;

            try
            {
                sock.ReceiveTimeout = HANDSHAKE_TIMEOUT_MS;
                byte[] head = ReadExact(sock, 2);
                int nCommand;

                prf.nClientSocksVersion = head[0];
                if (head[0] == 5)
                {
                    ReadExact(sock, head[1]);       // offered methods: the gate asks for none
                    sock.Send(new byte[] { 5, 0 });

                    byte[] request = ReadExact(sock, 4);
                    nCommand = request[1];
                    if (request[3] == 1)
                        prf.targetAddress = new IPAddress(ReadExact(sock, 4)).ToString();
                    else if (request[3] == 3)
                        prf.targetAddress = Encoding.ASCII.GetString(ReadExact(sock, ReadExact(sock, 1)[0]));
                    else
                        throw new Exception("address type {0} is not supported".FormatFor(request[3]));

                    byte[] port = ReadExact(sock, 2);
                    prf.targetPort = port[0] << 8 | port[1];
                }
                else if (head[0] == 4)
                {
                    nCommand = head[1];
                    byte[] request = ReadExact(sock, 6);
                    prf.targetPort = request[0] << 8 | request[1];
                    prf.targetAddress = new IPAddress(new byte[] { request[2], request[3], request[4], request[5] }).ToString();
                    ReadString(sock);               // user id
                    if (request[2] == 0 && request[3] == 0 && request[4] == 0 && request[5] != 0)
                        prf.targetAddress = ReadString(sock);
                }
                else
                    throw new Exception("the client does not speak SOCKS");

                if (nCommand != 1)
                    throw new Exception("command {0} is not supported".FormatFor(nCommand));

                OpenTarget(prf);
            }
            catch (Exception ex)
            {
                if (CloseConnection(prf))
                    LogConnection(prf, "failed: " + ex.Message);
            }
        }

        void OpenTarget(ProfileSocket prf)
        {
            ProxyServer upstream = proxy;
            bool bIsDirect = IsDirectTarget != null && IsDirectTarget(prf.targetAddress, prf.targetPort);

            if (!bIsDirect && (upstream == null || IsPaused))
            {
                if (IsBlockNoProxyConnections)
                    throw new Exception("blocked, no proxy to go through");
                bIsDirect = true;
            }

            if (bIsDirect)
            {
                prf.server = directRelay;
                prf.remoteSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ProxySocket.ApplyCommonSettingsOnSocket(prf.remoteSocket);
                prf.remoteSocket.Connect(IPAddress.Parse(dnsHost.Resolve(prf.targetAddress)), prf.targetPort);
                OnProxyConnected(prf);
                return;
            }

            if (!IsOverrideDns)
                prf.targetAddress = dnsHost.Resolve(prf.targetAddress);

            prf.server = upstream;
            lock (prf)
            {
                if (prf.sockState == ProfileSocket.SOCKET_STATE.SOCKET_STATE_CLOSING) return;
                prf.sockState = ProfileSocket.SOCKET_STATE.SOCKET_STATE_OPEN_PROXY_CONNECTION;
            }
            upstream.OpenConnection(prf);
        }

        void OnProxyConnected(ProfileSocket prf)
        {
            lock (prf)
            {
                if (prf.sockState == ProfileSocket.SOCKET_STATE.SOCKET_STATE_CLOSING)
                {
                    prf.remoteSocket.Close();
                    return;
                }
                prf.sockState = ProfileSocket.SOCKET_STATE.SOCKET_STATE_CONNECTED;
            }

            try
            {
                SendReply(prf, true);
                // what the target sent with the proxy's reply goes first
                if (prf.nServerDataLen > 0)
                {
                    prf.statistics.UpdateReceived(prf.nServerDataLen);
                    prf.localSocket.Send(prf.serverBuffer, (int)prf.nServerDataLen, SocketFlags.None);
                }
                LogConnection(prf, prf.server == directRelay ? "opened directly" : "opened through the proxy");
                prf.server.ActivateBothConnection(prf);
                prf.localSocket.BeginReceive(prf.clientBuffer, 0, prf.clientBuffer.Length, SocketFlags.None, new AsyncCallback(OnDataFromClient), prf);
            }
            catch (Exception)
            {
                prf.server.ClientConnectionBroken(prf);
            }
        }

        void OnProxyConnectFailed(ProfileSocket prf)
        {
            if (CloseConnection(prf))
                LogConnection(prf, "failed: " + (prf.refusal != null ? prf.refusal.Message + " (" + prf.refusal.CheckResult + ")" : "proxy is not reachable"));
        }

        void OnDataFromClient(IAsyncResult ar)
        {
            ProfileSocket prf = ar.AsyncState as ProfileSocket;

            try
            {
                int nResult = prf.localSocket.EndReceive(ar);
                if (nResult <= 0)
                    throw new Exception("Client closed the connection.");

                prf.nClientDataLen = (uint)nResult;
                prf.server.SendDataToProxy(prf);
            }
            catch (Exception)
            {
                prf.server.ClientConnectionBroken(prf);
            }
        }

        /// <summary>
        /// The client buffer is free again: count it and read the next piece.
        /// </summary>
        void OnClientDataSended(ProfileSocket prf)
        {
            prf.statistics.UpdateSended(prf.nClientDataLen);

            try
            {
                prf.localSocket.BeginReceive(prf.clientBuffer, 0, prf.clientBuffer.Length, SocketFlags.None, new AsyncCallback(OnDataFromClient), prf);
            }
            catch (Exception)
            {
                prf.server.ClientConnectionBroken(prf);
            }
        }

        /// <summary>
        /// Closes both sides once; a client not yet answered is refused first. Returns false when
        /// the connection was already closing.
        /// </summary>
        bool CloseConnection(ProfileSocket prf)
        {
            ProfileSocket.SOCKET_STATE previous;
            lock (prf)
            {
                previous = prf.sockState;
                if (previous == ProfileSocket.SOCKET_STATE.SOCKET_STATE_CLOSING) return false;
                prf.sockState = ProfileSocket.SOCKET_STATE.SOCKET_STATE_CLOSING;
            }

            try
            {
                if (previous != ProfileSocket.SOCKET_STATE.SOCKET_STATE_CONNECTED) SendReply(prf, false);
                prf.localSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }

            prf.localSocket.Close();
            if (prf.remoteSocket != null) prf.remoteSocket.Close();

            lock (connections)
            {
                connections.Remove(prf);
            }
            return true;
        }

        static void SendReply(ProfileSocket prf, bool bIsGranted)
        {
            if (prf.nClientSocksVersion == 5)
                prf.localSocket.Send(new byte[] { 5, (byte)(bIsGranted ? 0 : 1), 0, 1, 0, 0, 0, 0, 0, 0 });
            else if (prf.nClientSocksVersion == 4)
                prf.localSocket.Send(new byte[] { 0, (byte)(bIsGranted ? SOCKS4_RESULTS.RESULT_OK : SOCKS4_RESULTS.RESULT_REQEST_FAILED), 0, 0, 0, 0, 0, 0 });
        }

        void LogConnection(ProfileSocket prf, string sWhat)
        {
            Logger.OnUserLogMessage(this, "[GATE {0}:{1}] Connection {2} to {3}:{4} {5}".FormatFor(
                sProfileName, nServerPort, prf.connectionID, prf.targetAddress, prf.targetPort, sWhat));
        }

        static byte[] ReadExact(Socket sock, int nCount)
        {
            byte[] data = new byte[nCount];
            for (int nRead = 0; nRead < nCount; )
            {
                int n = sock.Receive(data, nRead, nCount - nRead, SocketFlags.None);
                if (n <= 0) throw new Exception("the client closed the connection");
                nRead += n;
            }
            return data;
        }

        /// <summary>
        /// A zero-terminated string of SOCKS4 (user id, SOCKS4a name).
        /// </summary>
        static string ReadString(Socket sock)
        {
            StringBuilder sb = new StringBuilder();
            for (byte b = ReadExact(sock, 1)[0]; b != 0; b = ReadExact(sock, 1)[0])
                sb.Append((char)b);
            return sb.ToString();
        }
    }
}
