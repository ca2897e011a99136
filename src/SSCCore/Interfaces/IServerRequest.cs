/*
 * Internal request contract, run through Request or BeginRequest, that raises RequestFailed with a
 * message or ResponseReady with a response, plus Tick events.
 */
using System;
using BrireNex.SSCCore.Types;

namespace BrireNex.SSCCore.Interfaces
{
    internal interface IServerRequest
    {
        void BeginRequest();
        void Request();

        event EventHandler<MessageEventArgs> RequestFailed;
        event EventHandler<ResponseReadyEventArgs> ResponseReady;
        event EventHandler Tick;
    }
}
