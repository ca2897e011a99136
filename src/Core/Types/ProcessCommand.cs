/*
 * A plain carrier that pairs a ProcessInfo with a ProcessingCommand, along with the gate port, the
 * language text and the GMT offset that go with the command. It has no logic, and every value is
 * supplied by the code that creates it.
 */
using System;

namespace BrireNex.Core.Types
{
    public class ProcessCommand
    {
        /// <summary>
        /// Process info.
        /// </summary>
        public ProcessInfo ProcessInfo { get; set; }
        /// <summary>
        /// Process command.
        /// </summary>
        public ProcessingCommand Command { get; set; }
        /// <summary>
        /// Port for gate.
        /// </summary>
        public UInt32 GatePort { get; set; }
        /// <summary>
        /// Language of aplication.
        /// </summary>
        public string Language { get; set; }
        /// <summary>
        /// Timezone.
        /// </summary>
        public UInt16 GmtOffset { get; set; }
    }
}
