using System;
using System.IO;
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
            Server = new StandInServer("localhost", 0);
            Server.Start();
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

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
