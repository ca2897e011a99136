/*
 * Proxy check outcomes with values 1 to 9 and 16.
 */
namespace BrireNex.Core.Types
{
    public enum PROXY_CHECK_RESULT
    {
        RESULT_OK = 1,
        RESULT_TIMEOUT = 2,
        RESULT_SERVER_ERR = 3,
        RESULT_VERSION_ERR = 4,
        RESULT_SERVER_BUSY = 5,
        RESULT_SERVER_CHECK = 6,
        RESULT_SYSTEM_ERROR = 7,
        RESULT_AUTH_TIMEOUT = 8,
        RESULT_AUTH_FAILED = 9,
        /// <summary>
        /// Valued 16, so integers 10 to 15 cast to this type name no member.
        /// </summary>
        RESULT_AUTH_NEEDED = 16
    }
}
