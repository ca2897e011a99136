/*
 * Public parser contract: each parser gives a name, uid and description, reports through IsHandler
 * which URLs it accepts, and returns results from Parse through callbacks.
 */
using System;
using BrireNex.SSCCore.Types;

namespace BrireNex.SSCCore.LeecherParsersBase
{
    public interface ILeecherParserBase
    {
        String GetParserName();
        String GetParserUid();
        Boolean IsHandler(String url);
        /// <summary>
        /// Results arrive through the success, fail and message callbacks rather than a return
        /// value.
        /// </summary>
        void Parse(String url, Action<LeecherParseCallbackArgs> success, Action<LeecherParseCallbackArgs> fail, Action<LeecherMessageCallbackArgs> message);
        String GetParserDescription();
        Action<String> GetShowSettingsDelegate();
    }
}
