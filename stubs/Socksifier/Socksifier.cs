/*
 * Stand-in for the Windows socksification component, which injects into an application and turns
 * its connections to the profile's gate. It cannot be had, so this plain stand-in only starts the
 * application with the gate as its SOCKS proxy in its environment (ALL_PROXY); an Ignore command
 * starts it plainly. Language and GmtOffset are not applied. Compiled into src (it takes the
 * program's ProcessCommand).
 */
using System.Diagnostics;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    public static class Socksifier
    {
        /// <summary>
        /// Starts command.ProcessInfo.Path and fills command.ProcessInfo.Id.
        /// </summary>
        public static Process Launch(ProcessCommand command)
        {
            ProcessStartInfo start = new ProcessStartInfo(command.ProcessInfo.Path) { UseShellExecute = false };
            if (command.Command == ProcessingCommand.Socksificate)
            {
                start.Environment["ALL_PROXY"] = "socks5h://127.0.0.1:" + command.GatePort;
            }

            Process process = Process.Start(start);
            command.ProcessInfo.Id = process.Id;
            return process;
        }
    }
}
