/*
 * One connection of a profile's gate: the local client's socket beside the proxy side, its state,
 * the connector relaying it and the statistics its bytes are counted in.
 */
using System;
using System.Net.Sockets;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public class ProfileSocket : ProxySocket
    {
        public enum SOCKET_STATE
        {
            /// <summary>
            /// The local client is still negotiating with the gate.
            /// </summary>
            SOCKET_STATE_NEW,
            /// <summary>
            /// The handshake with the proxy runs; sends are not client data.
            /// </summary>
            SOCKET_STATE_OPEN_PROXY_CONNECTION,
            SOCKET_STATE_CONNECTED,
            SOCKET_STATE_CLOSING
        }

        public Socket        localSocket;
        public SOCKET_STATE  sockState = SOCKET_STATE.SOCKET_STATE_NEW;
        public NetStatistics statistics;
        public uint          connectionID;
        public long          sockHandleInt;

        /// <summary>
        /// SOCKS version the local client spoke (4 or 5), for the gate's answer.
        /// </summary>
        public byte          nClientSocksVersion;

        /// <summary>
        /// Connector that relays this connection (the gate's proxy, or its direct relay).
        /// </summary>
        internal ProxyServer server;
    }
}
