/*
 * Runs the VCloudServiceTest self-check against a StandInServer on port 9090, and also runs
 * vCloudTerminalTester and GetFasterAddressInfo. The self-check holds four items in a fixed order:
 * NetworkStatus, vCloudServerConnection, RemedicalService and LiveUsService. Execute starts from
 * the first item and stops at a failed or CanSkipped item, which leaves later items at None. Skip
 * continues past a CanSkipped item, and Retry runs every item again from the start. Each test
 * gathers TestStatusChanged reports as strings and compares them, or the items' statuses, with the
 * expected sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.vCloud.Common.Terminal.Test;
using Alsaren.vCloud.Push.Configuration;
using vCloudServer;
using Xunit;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    /// <summary>
    /// The self-check checks port 9090 itself, so these tests run the stand-in there.
    /// </summary>
    public class SelfCheckTests
    {
        /// <summary>
        /// Matches the string form of the TestDone item status as returned by Statuses.
        /// </summary>
        private const string Done = "TestDone";

        /// <summary>
        /// Initialize runs before the server starts. xUnit runs the tests of one class one after
        /// another by default, so they do not compete for port 9090.
        /// </summary>
        private static StandInServer StartOn9090()
        {
            vCloudTerminalInitializer.Initialize();
            var server = new StandInServer("localhost", 9090);
            server.Start();
            return server;
        }

        /// <summary>
        /// Each self-check gets its own temp folder. Reports read "Id Status Error Param" and are
        /// trimmed, so empty trailing fields drop out, as in "NetworkStatus TestBeginned".
        /// </summary>
        private static VCloudServiceTest NewSelfCheck(string version, List<string> reports)
        {
            var folder = Path.Combine(Path.GetTempPath(), "vcloud-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var selfCheck = new VCloudServiceTest(version, folder, null);
            selfCheck.TestStatusChanged += (sender, e) => reports.Add($"{e.TestItemId} {e.Status} {e.ErrorMessage} {e.MessageParam}".TrimEnd());
            return selfCheck;
        }

        private static string[] Statuses(VCloudServiceTest selfCheck)
        {
            return selfCheck.Items.Select(i => i.Status.ToString()).ToArray();
        }

        [Fact]
        public void ExecuteStopsAtADisabledServiceAndSkipGoesOn()
        {
            var reports = new List<string>();
            var cancel = new CancellationTokenSource();
            using (StartOn9090())
            {
                var selfCheck = NewSelfCheck("2.0.0.0", reports);
                // Account device-sc has no terminal with the Remedical feature connected, and the
                // run ends at the remedical item as CanSkipped with code 201. The live item never
                // starts.
                selfCheck.Execute(cancel, "localhost", 9090, false, true, false, null, "device-sc");

                Assert.Equal(new[]
                {
                    "NetworkStatus TestBeginned", "NetworkStatus TestDone",
                    "vCloudServerConnection TestBeginned", "vCloudServerConnection TestDone",
                    "RemedicalService TestBeginned", "RemedicalService CanSkipped RemedicalServiceTestError1 (201)"
                }, reports);
                Assert.Null(((VCloudServerConnectionTest)selfCheck.Items[1]).Leaf);

                // A device that is already pushing passes the live item without a push test.
                reports.Clear();
                // The push status lives on a shared singleton, so the finally block sets it back
                // to Stopped for the tests that follow.
                CombineSmartPushConfiguration.Instance.SetPushStatus(LivePushStatus.Pushing);
                try
                {
                    selfCheck.Skip(cancel);
                }
                finally
                {
                    CombineSmartPushConfiguration.Instance.SetPushStatus(LivePushStatus.Stopped);
                }

                Assert.Equal(new[] { "LiveUsService TestBeginned", "LiveUsService TestDone" }, reports);
                // After Skip the remedical item shows Skipped and the live item shows Done.
                Assert.Equal(new[] { Done, Done, "Skipped", Done }, Statuses(selfCheck));

                // A new run tests every item again.
                selfCheck.Execute(cancel, "localhost", 9090, false, true, false, null, "device-sc");
                // Execute resets the items: the remedical item is CanSkipped again and the live
                // item returns to None.
                Assert.Equal(new[] { Done, Done, "CanSkipped", "None" }, Statuses(selfCheck));
            }
        }

        [Fact]
        public void EveryItemIsDoneAgainstTheStandIn()
        {
            var cancel = new CancellationTokenSource();
            // The terminal logs on as device-full with the Remedical feature. That feature is what
            // lets the remedical item pass in this test.
            using (var server = StartOn9090())
            using (var terminal = new vCloudTerminalBuilder().UseServer("localhost:9090").UseAccount("device-full", "secret")
                .UseOrganization("Riverside Hospital").UseWorkingFolder(Path.Combine(Path.GetTempPath(), "vcloud-tests", Guid.NewGuid().ToString("N")))
                .SqlitePlatform(new SQLite.Net.Interop.SQLitePlatformGeneric()).AddFeature(TerminalFeatureType.Remedical).Connect())
            {
                // The remedical item signs its upload through the Remedical feature's hook.
                Assert.Equal(TerminalStatus.Logon, terminal.Status);
                var folder = Path.Combine(Path.GetTempPath(), "vcloud-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                // The last argument builds the pusher the live item uses. Here it returns a
                // FakePusher on RTC whose StopState is PushUserQuited, and that ending still
                // counts as Done.
                var selfCheck = new VCloudServiceTest("2.0.0.0", folder,
                    (roomId, terminalId, userSign, resolution, source, report) => new FakePusher(Protocol.Infrastructures.LiveProtocol.RTC, roomId, report) { StopState = Protocol.Infrastructures.LiveStates.PushUserQuited });
                selfCheck.Execute(cancel, "localhost", 9090, true, true, false, null, "device-full");
                Assert.Equal(new[] { Done, Done, Done, Done }, Statuses(selfCheck));

                // On a private network the live item checks the push URL with a TCP connection.
                server.SetPrivateNetwork(true);
                // Retry runs all four items again against the server that now reports a private
                // network.
                selfCheck.Retry(cancel);
                Assert.Equal(new[] { Done, Done, Done, Done }, Statuses(selfCheck));
            }
        }

        [Theory]
        [InlineData("2.0.0.0", "1.0.0.0", true)]
        [InlineData("2.0.0.0", "2.0.0.0", true)]
        [InlineData("2.0.0.0", "2.0.0.1", false)]
        [InlineData("not a version", "1.0.0.0", false)]
        [InlineData("2.0.0.0", "", true)]
        public void ServerConnectionItemChecksTheRequiredVersion(string current, string required, bool passes)
        {
            var reports = new List<string>();
            using (var server = StartOn9090())
            {
                server.SetRequiredSoftwareVersion(required);
                var selfCheck = NewSelfCheck(current, reports);
                // The six-argument call leaves the remaining optional parameters at their
                // defaults. With no terminal connected, a passing run stops at the remedical item.
                selfCheck.Execute(new CancellationTokenSource(), "localhost", 9090, false, false, false);

                if (passes)
                {
                    Assert.Contains("vCloudServerConnection TestDone", reports);
                    Assert.Equal(VCloudTestItemStatus.CanSkipped, selfCheck.Items[2].Status);
                }
                else
                {
                    Assert.Equal($"vCloudServerConnection TestFailed vCloudServerConnectionTestError2 {required}", reports.Last());
                    Assert.Equal(VCloudTestItemStatus.None, selfCheck.Items[2].Status);
                }
            }
        }

        [Fact]
        public void RetryRunsEveryItemAgain()
        {
            var reports = new List<string>();
            var cancel = new CancellationTokenSource();
            using (var server = StartOn9090())
            {
                // Two-part versions are compared as well: a required "3.0" is higher than the
                // current "2.0".
                server.SetRequiredSoftwareVersion("3.0");
                var selfCheck = NewSelfCheck("2.0", reports);
                selfCheck.Execute(cancel, "localhost", 9090, false, false, false);
                Assert.Equal(new[] { Done, "TestFailed", "None", "None" }, Statuses(selfCheck));

                reports.Clear();
                // Lowers the required version on the running server, so the retry can pass the
                // connection item.
                server.Execute("required-version 1.5");
                selfCheck.Retry(cancel);
                // Retry starts over at the first item, not at the one that failed.
                Assert.Equal("NetworkStatus TestBeginned", reports.First());
                Assert.Equal(new[] { Done, Done, "CanSkipped", "None" }, Statuses(selfCheck));

                reports.Clear();
                selfCheck.Skip(cancel);
                // With the push status left at its default and no pusher factory, the live item
                // reports CanSkipped with code 301.
                Assert.Equal(new[] { "LiveUsService TestBeginned", "LiveUsService CanSkipped LiveUsServiceTestError1 (301)" }, reports);
            }
        }

        [Theory]
        [InlineData(false, "localhost", 9090, "NetworkStatus TestFailed NetworkStatusTestError2 (105)")]
        [InlineData(false, "no-such-host.invalid", 9090, "NetworkStatus TestFailed NetworkStatusTestError3 (103)")]
        [InlineData(true, "localhost", 0, "vCloudServerConnection TestFailed vCloudServerConnectionTestError1 {0}")]
        public void AFailingItemStopsTheRun(bool serverRuns, string host, int port, string failure)
        {
            var reports = new List<string>();
            // The using statement accepts null, so the first two cases run without any server.
            using (var server = serverRuns ? StartOn9090() : null)
            {
                // Port 0: a port where nothing listens.
                port = port == 0 ? StandInServer.FreePort() : port;
                var selfCheck = NewSelfCheck("2.0.0.0", reports);
                selfCheck.Execute(new CancellationTokenSource(), host, port, true, true, false);

                // Only the third case has a {0} placeholder, and the chosen port fills it.
                Assert.Equal(string.Format(failure, port), reports.Last());
                // The last item never runs after a failure, so it stays None.
                Assert.Equal(VCloudTestItemStatus.None, selfCheck.Items.Last().Status);
            }
        }

        [Fact]
        public async Task AServerThatNeverAnswersIsATimeout()
        {
            // Listens on 9090 but never reads or writes, so connections open and then hang.
            var silent = new TcpListener(IPAddress.Loopback, 9090);
            silent.Start();
            try
            {
                vCloudTerminalInitializer.Initialize();
                // The tester runs on another task at the same time as the self-check, and its
                // result is awaited afterwards.
                var tester = Task.Run(() => vCloudTerminalTester.Test("localhost", 9090, "device-sc", "secret"));
                var reports = new List<string>();
                NewSelfCheck("2.0.0.0", reports).Execute(new CancellationTokenSource(), "localhost", 9090, true, true, false);

                // The self-check times out at the connection item with code 001, and the tester
                // reports CanNotConnect.
                Assert.Equal("vCloudServerConnection TestFailed VCloudTestTimeoutError (001)", reports.Last());
                Assert.Equal(TerminalTestResult.CanNotConnect, await tester);
            }
            finally
            {
                // Stops the listener even when an assertion fails, so 9090 is free for the next
                // test.
                silent.Stop();
            }
        }

        [Fact]
        public void TesterTellsEachResult()
        {
            using (var server = new TestServer())
            {
                // Connects and disconnects once with this account before the tester is asked about
                // it.
                using (server.Builder("device-tt", "secret").Connect())
                {
                }

                var port = server.Server.Port;
                Assert.Equal(TerminalTestResult.Success, vCloudTerminalTester.Test("localhost", port, "device-tt", "secret"));
                Assert.Equal(TerminalTestResult.ErrorAccountOrPassword, vCloudTerminalTester.Test("localhost", port, "device-tt", "wrong"));
                Assert.Equal(TerminalTestResult.ErrorAccountOrPassword, vCloudTerminalTester.Test("localhost", port, "device-none", "secret"));

                // After the server stops, the same good credentials give CanNotConnect.
                server.Server.Stop();
                Assert.Equal(TerminalTestResult.CanNotConnect, vCloudTerminalTester.Test("localhost", port, "device-tt", "secret"));
            }
        }

        [Fact]
        public void FasterAddressIsNullWhenTheNetworkCheckHostDoesNotAnswer()
        {
            // No server is started in this test, and null is expected for this loopback entry.
            var loopback = new ConnectInfo { Host = "localhost", Port = 9090 };

            Assert.Null(vCloudTerminalBuilder.GetFasterAddressInfo(new[] { loopback }));
        }

        /// <summary>
        /// Minimal ITerminalConnectInfo with settable members; OrganizationName is left null.
        /// </summary>
        private class ConnectInfo : ITerminalConnectInfo
        {
            public string Host { get; set; }

            public int Port { get; set; }

            public string OrganizationName { get; set; }
        }
    }
}
