/*
 * Exception that pairs a failure message with the PROXY_CHECK_RESULT code the proxy check reports
 * through its fail callback.
 */
using System;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public class ProxyCheckException : Exception
    {
        public PROXY_CHECK_RESULT CheckResult = PROXY_CHECK_RESULT.RESULT_OK;

        public ProxyCheckException(String message, PROXY_CHECK_RESULT result) : base(message)
        {
            CheckResult = result;
        }
    }
}
