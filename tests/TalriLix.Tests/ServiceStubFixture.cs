/*
 * Starts the service stand-in (stubs/ServiceStub, built through the test project's reference) on a
 * free loopback port, or on a given one, and stops it at the end. Any test class can share it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TalriLix.Tests
{
    public sealed class ServiceStubFixture : IDisposable
    {
        internal static readonly string Dll = typeof(ServiceStubFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ServiceStub").Value;

        public readonly int Port;
        readonly Process process;

        public ServiceStubFixture() : this(NetFixture.FreePort())
        {
        }

        /// <summary>
        /// Waits up to 30 s for the port: another test run may hold it (port 80) for a while. Not
        /// public: xunit wants one public constructor in a fixture. dataFile: another data file.
        /// </summary>
        internal ServiceStubFixture(int port, string dataFile = null)
        {
            Port = port;
            for (DateTime end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
            {
                process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + Dll + "\" " + port + (dataFile == null ? "" : " \"" + dataFile + "\""))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                Task<string> line = process.StandardOutput.ReadLineAsync();
                Assert.True(line.Wait(30000), "the service stand-in did not start");
                if (line.Result == "listening on " + port) return;
                process.WaitForExit(5000);
                Assert.True(DateTime.Now < end, "the service stand-in could not listen on " + port);
            }
        }

        /// <summary>
        /// "127.0.0.1:port", for CommonStorage.sServiceDomain and sServiceHostname.
        /// </summary>
        public string Address
        {
            get { return "127.0.0.1:" + Port; }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit(5000);
        }
    }
}
