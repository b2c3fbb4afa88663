/*
 * Gives each test its own running server and a new working folder, and builds terminals pointed at
 * both. A test constructs TestServer, calls Builder with a device name, adds features and
 * connects; Dispose stops the server. The CollectionBehavior attribute makes the assembly's tests
 * run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Alsaren.vCloud.Common.Terminal;
using SQLite.Net.Interop;
using vCloudServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    /// <summary>
    /// The stand-in server on a free port and a fresh working folder, for one test.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public StandInServer Server { get; }

        public string WorkingFolder { get; }

        public string Url => "localhost:" + Server.Port;

        public TestServer()
        {
            vCloudTerminalInitializer.Initialize();
            // Port 0 is passed and Url reads Server.Port back, so terminals connect to whatever
            // port the started server reports.
            Server = new StandInServer("localhost", 0);
            Server.Start();
            // A new GUID in N format (32 hex digits, no dashes) keeps each instance's folder apart
            // from every other test's.
            WorkingFolder = Path.Combine(Path.GetTempPath(), "vcloud-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkingFolder);
        }

        public vCloudTerminalBuilder Builder(string name, string password = "secret", string organization = "Riverside Hospital")
        {
            return new vCloudTerminalBuilder()
                .UseServer(Url)
                .UseAccount(name, password)
                .UseOrganization(organization)
                .UseWorkingFolder(WorkingFolder)
                .SqlitePlatform(new SQLitePlatformGeneric());
        }

        /// <summary>
        /// Waits until the condition holds or the time runs out; returns whether it holds.
        /// </summary>
        public static bool Until(Func<bool> done, int timeoutMs = 8000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms, so about 400 checks at the default 8000 ms; the final call
            // re-checks, so a condition met right at the deadline still returns true.
            while (!done() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(20);
            }

            return done();
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
