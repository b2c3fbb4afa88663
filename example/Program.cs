/*
 * Starts a device against a server, prints its status and organization name, logs off and prints
 * the status again. It initializes the terminal library first, gives pusher factories that build
 * DemoPusher, and then configures and connects a terminal through the builder.
 */
using System;
using System.IO;
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using SQLite.Net.Interop;

namespace Example
{
    /// <summary>
    /// A device program: logs in to the vCloud server, prints its status and organization, and
    /// logs off. Argument: the server address, localhost:9090 by default.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            vCloudTerminalInitializer.Initialize();

            // Both factories drop every argument except the state callback, so any live video
            // session gets a pusher that only reports states.
            var liveVideoInfo = new LiveVideoInfo(
                (roomId, terminalId, userSign, resolution, dataSource, reportState) => new DemoPusher(reportState),
                reportState => new DemoPusher(reportState));

            // The first argument, when one is given, replaces the default server address. The
            // using block disposes the terminal after the second status line is printed.
            using (var terminal = new vCloudTerminalBuilder()
                .UseServer(args.Length > 0 ? args[0] : "localhost:9090")
                .UseAccount("example-device", "example-password")
                .UseOrganization("Riverside Hospital")
                .UseWorkingFolder(Path.Combine(AppContext.BaseDirectory, "device-data"))
                .SqlitePlatform(new SQLitePlatformGeneric())
                .AddFeature(TerminalFeatureType.Remedical)
                .AddFeature(TerminalFeatureType.WorkOrder)
                .AddFeature(TerminalFeatureType.LiveVideo)
                .AddFeature(TerminalFeatureType.AfterSales)
                .AddFeature(TerminalFeatureType.Upgrade)
                .AddFeature(TerminalFeatureType.Teaching)
                .UseLiveVideoInfo(liveVideoInfo)
                .Connect())
            {
                Console.WriteLine($"Status: {terminal.Status}");
                Console.WriteLine($"Organization: {terminal.GetOrganizationName()}");
                // Logging off inside the block lets the next line show the status change while the
                // terminal still exists.
                terminal.LogOff();
                Console.WriteLine($"Status after log off: {terminal.Status}");
            }
        }
    }
}
