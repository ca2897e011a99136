/*
 * Byte-backed proxy kinds numbered from 1, with 8 and 9 left unassigned.
 */
namespace BrireNex.Core.Types
{
    public enum PROXY_TYPE : byte
    {
        PROXY_UNKNOWN = 1,
        PROXY_HTTPS = 2,
        PROXY_HTTP = 3,
        PROXY_SOCKS4 = 4,
        PROXY_SOCKS5 = 5,
        PROXY_BACKCONNECT = 6,
        PROXY_ESCORT = 7,
        PROXY_DEVICE = 10
    }
}
