/*
 * Internal parser contract, run through Parse or BeginParse, that reports outcome and progress
 * through events.
 */
using System;

namespace BrireNex.SSCCore.Interfaces
{
    internal interface IReceivedParser
    {
        void BeginParse();
        void Parse();

        event EventHandler ParsingFailed;
        event EventHandler ParsingSuccess;
        event EventHandler Tick;
    }
}
