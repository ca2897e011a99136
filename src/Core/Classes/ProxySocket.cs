/*
 * One connection as the proxy connectors see it: the socket to the proxy (or target), the target,
 * and the two buffers with their filled lengths (client data going out, server data coming in).
 */
using System;
using System.Net.Sockets;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public class ProxySocket
    {
        public const int BUFFER_SIZE = 65536;

        public Socket remoteSocket;
        public string targetAddress;
        public int    targetPort;

        public byte[] clientBuffer = new byte[BUFFER_SIZE];
        public uint   nClientDataLen;
        public byte[] serverBuffer = new byte[BUFFER_SIZE];
        public uint   nServerDataLen;

        /// <summary>
        /// Set by a connector before it throws on a refused handshake, so the relay (which only
        /// learns that the connect failed) can still tell why.
        /// </summary>
        public ProxyCheckException refusal;

        /// <summary>
        /// Records why the proxy refused the handshake and throws it.
        /// </summary>
        public void Refuse(string message, PROXY_CHECK_RESULT result)
        {
            refusal = new ProxyCheckException(message, result);
            throw refusal;
        }

        /// <summary>
        /// Drops the proxy's reply of nReplyLen bytes from serverBuffer: what the target sent in the
        /// same read stays at the start of the buffer for the client.
        /// </summary>
        public void DropReply(int nReplyLen)
        {
            int nRest = Math.Max(0, (int)nServerDataLen - nReplyLen);
            Buffer.BlockCopy(serverBuffer, nReplyLen, serverBuffer, 0, nRest);
            nServerDataLen = (uint)nRest;
        }

        /// <summary>
        /// Settings every proxy and relay socket gets: no Nagle delay and TCP keep-alive.
        /// </summary>
        public static void ApplyCommonSettingsOnSocket(Socket sock)
        {
            sock.NoDelay = true;
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }
    }
}
