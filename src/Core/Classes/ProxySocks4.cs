/*
 * SOCKS4 connector: CONNECT to an IPv4 address, or SOCKS4a to a name that the proxy resolves.
 * SOCKS4 has no hello and no authentication, so only the connect hooks of ProxyServer do work.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    internal class ProxySocks4 : ProxyServer
    {
        public ProxySocks4(string ip, int port, uint reserve) : base(ip, port, reserve)
        {
            type = PROXY_TYPE.PROXY_SOCKS4;
        }

        protected override void PrepareHelloRequest(ProxySocket prfSocket)
        {
            prfSocket.nClientDataLen = 0;
        }

        protected override void PrepareAuthRequest(ProxySocket prfSocket)
        {
            prfSocket.nClientDataLen = 0;
        }

        /// <summary>
        /// Version, CONNECT, port, address, empty user id; a name goes after the invalid address
        /// 0.0.0.1 (SOCKS4a).
        /// </summary>
        protected override void PrepareConnectRequest(ProxySocket prfSocket)
        {
            byte[] buf = prfSocket.clientBuffer;
            IPAddress address;
            bool bIsName = !(IPAddress.TryParse(prfSocket.targetAddress, out address) && address.AddressFamily == AddressFamily.InterNetwork);
            byte[] ip = bIsName ? new byte[] { 0, 0, 0, 1 } : address.GetAddressBytes();
            int len = 0;

            buf[len++] = 4;
            buf[len++] = 1;     // CONNECT
            buf[len++] = (byte)(prfSocket.targetPort >> 8);
            buf[len++] = (byte)prfSocket.targetPort;
            Buffer.BlockCopy(ip, 0, buf, len, 4);
            len += 4;
            buf[len++] = 0;     // user id

            if (bIsName)
            {
                byte[] name = Encoding.ASCII.GetBytes(prfSocket.targetAddress);
                Buffer.BlockCopy(name, 0, buf, len, name.Length);
                len += name.Length;
                buf[len++] = 0;
            }

            prfSocket.nClientDataLen = (uint)len;
        }

        protected override void ParseRequestAnswerForChecker(ProxySocket prfSocket)
        {
            CheckRequestAnswer(prfSocket);
        }

        protected override void ParseRequestAnswer(ProfileSocket prfSocket)
        {
            CheckRequestAnswer(prfSocket);
            prfSocket.DropReply(8);
            OnProxyConnected(prfSocket);
        }

        void CheckRequestAnswer(ProxySocket prfSocket)
        {
            if (prfSocket.nServerDataLen < 8 || prfSocket.serverBuffer[0] != 0)
                prfSocket.Refuse("Proxy does not answer as SOCKS4.", PROXY_CHECK_RESULT.RESULT_VERSION_ERR);

            if (prfSocket.serverBuffer[1] != (byte)SOCKS4_RESULTS.RESULT_OK)
                prfSocket.Refuse("Proxy refused the connection: " + prfSocket.serverBuffer[1], PROXY_CHECK_RESULT.RESULT_SERVER_ERR);
        }
    }
}
