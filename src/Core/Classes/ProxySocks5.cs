/*
 * SOCKS5 connector: RFC 1928 CONNECT by IPv4 address or by name, with RFC 1929 username/password
 * authentication when credentials are given. It fills ProxyServer's Prepare/Parse hooks, so it
 * serves both the gate's relay and CheckProxy.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    internal class ProxySocks5 : ProxyServer
    {
        const byte SOCKS_VERSION   = 5;
        const byte METHOD_NONE     = 0;
        const byte METHOD_USERPASS = 2;

        string sUsername;
        string sPassword;

        public ProxySocks5(string ip, int port, uint reserve) : base(ip, port, reserve)
        {
            type = PROXY_TYPE.PROXY_SOCKS5;
        }

        public ProxySocks5(string ip, int port, uint reserve, string user, string pass) : this(ip, port, reserve)
        {
            sUsername = user;
            sPassword = pass;
        }

        bool bIsAuthGiven
        {
            get { return !string.IsNullOrEmpty(sUsername); }
        }

        /// <summary>
        /// Offers "no authentication", and username/password too when credentials are given.
        /// </summary>
        protected override void PrepareHelloRequest(ProxySocket prfSocket)
        {
            byte[] hello = bIsAuthGiven ? new byte[] { SOCKS_VERSION, 2, METHOD_NONE, METHOD_USERPASS }
                                        : new byte[] { SOCKS_VERSION, 1, METHOD_NONE };

            Buffer.BlockCopy(hello, 0, prfSocket.clientBuffer, 0, hello.Length);
            prfSocket.nClientDataLen = (uint)hello.Length;
        }

        protected override void ParseHelloAnswer(ProxySocket prfSocket)
        {
            if (prfSocket.nServerDataLen < 2 || prfSocket.serverBuffer[0] != SOCKS_VERSION)
                prfSocket.Refuse("Proxy does not answer as SOCKS5.", PROXY_CHECK_RESULT.RESULT_VERSION_ERR);

            byte method = prfSocket.serverBuffer[1];
            if (method != METHOD_NONE && !(method == METHOD_USERPASS && bIsAuthGiven))
                prfSocket.Refuse("Proxy accepts none of the offered authentication methods.", PROXY_CHECK_RESULT.RESULT_AUTH_NEEDED);
        }

        /// <summary>
        /// The method the proxy chose is still in serverBuffer[1] from the hello answer; only
        /// username/password needs this step.
        /// </summary>
        protected override void PrepareAuthRequest(ProxySocket prfSocket)
        {
            prfSocket.nClientDataLen = 0;
            if (prfSocket.serverBuffer[1] != METHOD_USERPASS)
                return;

            byte[] user = Encoding.UTF8.GetBytes(sUsername);
            byte[] pass = Encoding.UTF8.GetBytes(sPassword ?? string.Empty);
            byte[] buf = prfSocket.clientBuffer;
            int len = 0;

            buf[len++] = 1;
            buf[len++] = (byte)user.Length;
            Buffer.BlockCopy(user, 0, buf, len, user.Length);
            len += user.Length;
            buf[len++] = (byte)pass.Length;
            Buffer.BlockCopy(pass, 0, buf, len, pass.Length);
            len += pass.Length;

            prfSocket.nClientDataLen = (uint)len;
        }

        protected override void ParseAuthAnswer(ProxySocket prfSocket)
        {
            if (prfSocket.nServerDataLen < 2 || prfSocket.serverBuffer[1] != 0)
                prfSocket.Refuse("Proxy refused the username or password.", PROXY_CHECK_RESULT.RESULT_AUTH_FAILED);
        }

        /// <summary>
        /// CONNECT to an IPv4 address, or to a name that the proxy resolves.
        /// </summary>
        protected override void PrepareConnectRequest(ProxySocket prfSocket)
        {
            byte[] buf = prfSocket.clientBuffer;
            int len = 0;
            IPAddress address;

            buf[len++] = SOCKS_VERSION;
            buf[len++] = 1;     // CONNECT
            buf[len++] = 0;

            if (IPAddress.TryParse(prfSocket.targetAddress, out address) && address.AddressFamily == AddressFamily.InterNetwork)
            {
                buf[len++] = 1;
                Buffer.BlockCopy(address.GetAddressBytes(), 0, buf, len, 4);
                len += 4;
            }
            else
            {
                byte[] name = Encoding.ASCII.GetBytes(prfSocket.targetAddress);
                buf[len++] = 3;
                buf[len++] = (byte)name.Length;
                Buffer.BlockCopy(name, 0, buf, len, name.Length);
                len += name.Length;
            }

            buf[len++] = (byte)(prfSocket.targetPort >> 8);
            buf[len++] = (byte)prfSocket.targetPort;

            prfSocket.nClientDataLen = (uint)len;
        }

        protected override void ParseRequestAnswerForChecker(ProxySocket prfSocket)
        {
            CheckRequestAnswer(prfSocket);
        }

        protected override void ParseRequestAnswer(ProfileSocket prfSocket)
        {
            CheckRequestAnswer(prfSocket);
            // VER REP RSV ATYP, the bound address (IPv4, IPv6 or a name with its length) and port
            byte atyp = prfSocket.serverBuffer[3];
            prfSocket.DropReply(6 + (atyp == 1 ? 4 : atyp == 4 ? 16 : 1 + prfSocket.serverBuffer[4]));
            OnProxyConnected(prfSocket);
        }

        void CheckRequestAnswer(ProxySocket prfSocket)
        {
            if (prfSocket.nServerDataLen < 2 || prfSocket.serverBuffer[0] != SOCKS_VERSION)
                prfSocket.Refuse("Proxy does not answer as SOCKS5.", PROXY_CHECK_RESULT.RESULT_VERSION_ERR);

            if (prfSocket.serverBuffer[1] != (byte)SOCKS5_RESULTS.RESULT_OK)
                prfSocket.Refuse("Proxy refused the connection: " + (SOCKS5_RESULTS)prfSocket.serverBuffer[1], PROXY_CHECK_RESULT.RESULT_SERVER_ERR);
        }
    }
}
