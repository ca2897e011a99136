/*
 * Byte reply codes from the SOCKS4 protocol, where 90 grants a request and 91 rejects it.
 */
namespace BrireNex.Core.Types
{
    public enum SOCKS4_RESULTS : byte
    {
        RESULT_OK = 90,
        RESULT_REQEST_FAILED = 91
    }
}
