/*
 * Carries messages meant for the user (a profile's, an application's or a gate's) to the
 * statistics log, and writes each to the program's log file too.
 */
using System;
using BrireNex.SSCCore.Types;

namespace BrireNex.Core.Classes
{
    public static class Logger
    {
        public static event EventHandler<MessageEventArgs> UserLogMessage;

        /// <summary>
        /// sender is the Profile, AppCard or ProfileGate the message is about.
        /// </summary>
        public static void OnUserLogMessage(object sender, string message)
        {
            message.ToLog();
            EventHandler<MessageEventArgs> handler = UserLogMessage;
            if (handler == null) return;
            try
            {
                handler(sender, new MessageEventArgs { Message = message });
            }
            catch (Exception ex)
            {
                // like the log file, the user's log must never break the caller
                "User log message not shown: {0}".ToLog(ex.Message);
            }
        }
    }
}
