/*
 * Event arguments of the service, storage, leecher and dialog events.
 */
using System;
using System.Collections.Generic;

namespace BrireNex.SSCCore.Types
{
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class ResponseReadyEventArgs : EventArgs
    {
    }

    public class ObjectEventArgs : EventArgs
    {
        public object DataObject { get; set; }
    }

    /// <summary>
    /// What a leecher parser found on a page: the page, the count and the "ip:port" proxies.
    /// </summary>
    public class LeecherParseCallbackArgs : EventArgs
    {
        public string Url { get; set; }
        public int Count { get; set; }
        public List<string> ProxiesList { get; set; }
    }

    /// <summary>
    /// A step of a leecher parser: sender is the parser.
    /// </summary>
    public class LeecherMessageCallbackArgs : EventArgs
    {
        public object sender { get; set; }
        public Classes.CoreSettings.LeecherStatus Message { get; set; }
        public string CurrentUrl { get; set; }
    }
}
