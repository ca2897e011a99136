/*
 * Byte reply codes from the SOCKS5 protocol's reply field, where 0 is success.
 */
namespace BrireNex.Core.Types
{
    public enum SOCKS5_RESULTS : byte
    {
        RESULT_OK = 0,
        /// <summary>
        /// Values 1 to 8 are the protocol's failure codes and keep their wire numbers, so a
        /// received byte can be cast directly.
        /// </summary>
        RESULT_SERVER_ERROR = 1,
        RESULT_RULES_REFUSED = 2,
        RESULT_NET_DOWN = 3,
        RESULT_HOST_DOWN = 4,
        RESULT_CONNECTION_REFUSED = 5,
        RESULT_TTL_EXPIRED = 6,
        RESULT_COMMAND_NOT_SUPPORTED = 7,
        RESULT_ADDRESS_NOT_SUPPORTED = 8
    }
}
