/*
 * Exercises the after-sales terminal feature against an in-process test server. Each test connects
 * a terminal named Name with only the AfterSales feature. It then drives commands from the server
 * side or calls feature methods, and checks the events raised, the requests the server recorded
 * and the files moved. Deliveries are asynchronous, so results are awaited with TestServer.Until;
 * where a condition must stay false, 300 is passed as an extra argument. Settings that transfers
 * depend on, such as StorageType, are set on the server before the first transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;
using Alsaren.vCloud.Common.Terminal.Test;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.AfterSales;
using Xunit;
using static Alsaren.vCloud.Common.Terminal.Tests.TestServer;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class AfterSalesTests
    {
        /// <summary>
        /// Used both to connect and to address every server-side command and request lookup, so the
        /// terminal and the server calls stay matched.
        /// </summary>
        private const string Name = "device-as";

        /// <summary>
        /// Each test disposes the returned terminal through its using block.
        /// </summary>
        private static IvCloudTerminal Connect(TestServer server)
        {
            return server.Builder(Name).AddFeature(TerminalFeatureType.AfterSales).Connect();
        }

        private static IAfterSales Feature(IvCloudTerminal terminal)
        {
            return terminal.GetFeature<IAfterSales>(TerminalFeatureType.AfterSales);
        }

        /// <summary>
        /// Writes size pseudo-random bytes into the server's working folder and returns the full
        /// path. Random is seeded with the size, so two calls with the same size write identical
        /// content.
        /// </summary>
        private static string WriteFile(TestServer server, string name, int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            var path = Path.Combine(server.WorkingFolder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void ServerCommandsRaiseTheirEventsWithTheValuesSent()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var afterSales = Feature(terminal);
                var seen = new List<string>();
                // The handlers may run on another thread while Until polls from the test thread,
                // so every access to seen takes its lock.
                afterSales.MasterChanged += (s, e) => { lock (seen) seen.Add($"master {e.UserId} {e.UserName}"); };
                afterSales.PushPatchEvent += (s, e) => { lock (seen) seen.Add($"patch {e.FileToken} {e.PatchName}"); };
                afterSales.GetLogEvent += (s, e) => { lock (seen) seen.Add($"log {e.StartTime:s} {e.EndTime:s}"); };
                afterSales.ExcuteApiEvent += (s, e) => { lock (seen) seen.Add($"api {e.Path} {e.Args} {e.Loops}"); };
                afterSales.RunScriptEvent += (s, e) => { lock (seen) seen.Add($"script {e.FileToken} {e.ScriptName} {e.ScriptVersion} " + string.Join(",", e.Parameters.Select(p => $"{p.Name}:{p.TypeName}={p.Value}"))); };

                // One command per event; the expected list below depends on the events being
                // raised in the order the commands are sent.
                server.Server.ChangeMaster(Name, "engineer-7", "Kim");
                server.Server.PushPatch(Name, "token-1", "patch 2.1");
                server.Server.RequestLog(Name, new DateTime(2024, 5, 1, 8, 0, 0), new DateTime(2024, 5, 2, 9, 30, 0));
                server.Server.ExcuteApi(Name, "/probe/temperature", "{\"unit\":\"C\"}", 3);
                // This goes through the server's text command parser. Each name:type=value
                // argument becomes one parameter, and the event carries the token
                // script-collect-logs and version 1.0, as the expected list shows.
                server.Server.Execute("runscript device-as collect-logs.sh days:int=3 verbose:bool=true");

                // All five events must arrive before the order is compared; otherwise Assert.Equal
                // could see a partial list.
                Assert.True(Until(() => { lock (seen) return seen.Count == 5; }));
                Assert.Equal(new[]
                {
                    "master engineer-7 Kim",
                    "patch token-1 patch 2.1",
                    "log 2024-05-01T08:00:00 2024-05-02T09:30:00",
                    "api /probe/temperature {\"unit\":\"C\"} 3",
                    "script script-collect-logs collect-logs.sh 1.0 days:int=3,verbose:bool=true"
                }, seen);

                // Once disposed the feature no longer listens.
                ((IDisposable)afterSales).Dispose();
                // After Dispose this command must raise nothing. The test passes when Until gives
                // up and returns false.
                server.Server.ChangeMaster(Name, "engineer-8", "Lee");
                Assert.False(Until(() => { lock (seen) return seen.Count > 5; }, 300));
            }
        }

        [Fact]
        public void MethodsReachTheStandInWithTheirValues()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var afterSales = Feature(terminal);
                var s = server.Server;

                // Two synchronous calls, the second with the IsSonopost flag set, then the async
                // variant waited on. The server must have recorded all three in call order.
                afterSales.UpdateTerminalInfo("1.2.3", "U50", "live,patch");
                afterSales.UpdateTerminalInfo("1.2.4", "U50", "live", true);
                afterSales.UpdateTerminalInfoAsync("1.2.5", "U60", "none").Wait();
                Assert.Equal(new[] { "1.2.3 U50 live,patch False", "1.2.4 U50 live True", "1.2.5 U60 none False" },
                    s.AfterSalesRequests<UpdateAfterSalesTerminalInfoRequest>(Name).Select(r => $"{r.SoftwareVersion} {r.Model} {r.Capability} {r.IsSonopost}"));

                // The two folders of the patch setting arrive as RemoteUpgradeFolder and
                // RemoteUpgradeExtraFolder, alongside the disabled flag.
                afterSales.SetRemoteServicStatus(false, new PushPatchSetting("/patches/base", "/patches/extra"));
                var status = s.AfterSalesRequests<SetRemoteServiceStatusRequest>(Name).Single();
                Assert.Equal("False /patches/base /patches/extra", $"{status.RemoteService} {status.RemoteUpgradeFolder} {status.RemoteUpgradeExtraFolder}");

                afterSales.UpdateTerminalApi("{\"temperature\":36}", true);
                var api = s.AfterSalesRequests<UpdateTerminalApiRequest>(Name).Single();
                Assert.Equal("{\"temperature\":36} True", $"{api.Content} {api.Fail}");

                afterSales.UpdateAfterSalesInfo("engineer-7", "Kim");
                var info = s.AfterSalesRequests<UpdateAfterSalesInfoRequest>(Name).Single();
                Assert.Equal("engineer-7 Kim", $"{info.UserId} {info.UserName}");

                afterSales.ForceDisconnect();
                Assert.Single(s.AfterSalesRequests<ForceDisconnectAfterSalesRequest>(Name));

                // Only a cancel that needs the server reaches it.
                afterSales.CancelTask(false);
                // Exactly one CancelAfterSalesTaskRequest is expected, and it comes from this call
                // with true.
                afterSales.CancelTask(true);
                Assert.Single(s.AfterSalesRequests<CancelAfterSalesTaskRequest>(Name));

                // The first script in the server's data is fetched by its name and version and
                // compared as UTF-8 text. An unknown version yields null rather than an exception.
                var script = s.Data.Scripts[0];
                Assert.Equal(script.Content, Encoding.UTF8.GetString(afterSales.GetScriptFileData(script.Name, script.Version)));
                Assert.Null(afterSales.GetScriptFileData(script.Name, "9.9"));

                // SendMessage returns the raw reply. ResultMessage.Convert gives access to the
                // description the server sets for a script it does not have.
                var reply = ResultMessage.Convert(afterSales.SendMessage(new GetScriptFileDataRequest { ScriptName = "none.sh", ScriptVersion = "1" }));
                Assert.Equal("Script none.sh 1 does not exist.", reply.Description);
            }
        }

        [Fact]
        public void FilesRoundTripThroughTheObjectStoreWithProgress()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                // Set before any transfer, so the upload and every download below use the same
                // storage type.
                server.Server.StorageType = StorageType.UFile;
                var afterSales = Feature(terminal);
                var events = new List<ProcessInfo>();
                // The list is cleared between transfers so that each group of assertions sees only
                // the events of its own transfer.
                afterSales.ProcessChanged += (s, e) => events.Add(e);

                // At 300000 bytes, the download is expected to report at least one Progressing
                // event with a Percent strictly between 0 and 1.
                var source = WriteFile(server, "image.bin", 300000);
                var token = afterSales.UploadFile(source);
                Assert.False(string.IsNullOrEmpty(token));
                Assert.Equal(ProgressStatus.Finished, events.Last().Status);

                events.Clear();
                var progress = new List<double>();
                var target = Path.Combine(server.WorkingFolder, "down", "image.bin");
                // The callback receives fractions of the whole file, and its last value must be
                // exactly 1.0.
                afterSales.GetFile(token, target, p => progress.Add(p));
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
                Assert.Equal(1.0, progress.Last());
                Assert.Contains(events, e => e.Status == ProgressStatus.Progressing && e.Percent > 0 && e.Percent < 1);
                Assert.Equal(ProgressStatus.Finished, events.Last().Status);
                Assert.All(events, e => Assert.Equal(DetailType.File, e.DetailType));

                // The log upload tells the server the token of the file it stored.
                events.Clear();
                var log = WriteFile(server, "device.log", 5000);
                // The log upload stores the file first, then sends an UploadAfterSalesLogRequest
                // with the file name and token. Its progress events are tagged DetailType.Log
                // rather than File.
                afterSales.UplaodLogFiles(log);
                var logRequest = server.Server.AfterSalesRequests<UploadAfterSalesLogRequest>(Name).Single();
                Assert.Equal("device.log", logRequest.FileName);
                Assert.All(events, e => Assert.Equal(DetailType.Log, e.DetailType));

                // A file a patch command named downloads as a patch.
                var patched = false;
                afterSales.PushPatchEvent += (s, e) => patched = true;
                // Pushing the log's token as a patch makes the next GetFile for that token report
                // DetailType.Patch.
                server.Server.PushPatch(Name, logRequest.FileToken, "logs as patch");
                // The event must be handled before the download starts, or the token would not yet
                // be tied to the patch.
                Assert.True(Until(() => patched));
                events.Clear();
                var logCopy = Path.Combine(server.WorkingFolder, "down", "device.log");
                afterSales.GetFile(logRequest.FileToken, logCopy);
                Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(logCopy));
                Assert.Equal(ProgressStatus.Finished, events.Last().Status);
                Assert.All(events, e => Assert.Equal(DetailType.Patch, e.DetailType));
            }
        }

        [Fact]
        public void CommandsFailWhileRemoteServiceIsDisabled()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var afterSales = Feature(terminal);
                var patches = new List<string>();
                var failures = new List<string>();
                var masters = 0;
                afterSales.PushPatchEvent += (s, e) => { lock (patches) patches.Add(e.FileToken); };
                afterSales.CommandFailed += (s, e) => { lock (failures) failures.Add(e); };
                // MasterChanged is counted with Interlocked because it fires off the test thread.
                // It is sent after the refused patch, so once it arrives the patch failure should
                // already be recorded.
                afterSales.MasterChanged += (s, e) => Interlocked.Increment(ref masters);

                // With remote service off, the patch command is refused with a CommandFailed of
                // RemoteServiceDisabled, while ChangeMaster is still delivered.
                afterSales.SetRemoteServicStatus(false, null);
                server.Server.PushPatch(Name, "refused", "p1");
                server.Server.ChangeMaster(Name, "engineer-7", "Kim");
                Assert.True(Until(() => Volatile.Read(ref masters) == 1));
                Assert.Equal(new[] { "RemoteServiceDisabled" }, failures);

                // Turning the service back on lets the next patch through, and no further failure
                // is added.
                afterSales.SetRemoteServicStatus(true, null);
                server.Server.PushPatch(Name, "accepted", "p2");
                Assert.True(Until(() => { lock (patches) return patches.Count > 0; }));
                Assert.Equal(new[] { "accepted" }, patches);
                Assert.Single(failures);
            }
        }

        [Fact]
        public void CancelCommandCancelsTheRunningTransfer()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                server.Server.StorageType = StorageType.UFile;
                var afterSales = Feature(terminal);
                // The 2000000-byte file gives the later download enough progress events for a
                // cancel to land before it finishes.
                var token = afterSales.UploadFile(WriteFile(server, "big.bin", 2000000));
                var cancel = new CancellationTokenSource();
                var statuses = new List<ProgressStatus>();
                var failed = false;
                afterSales.CommandFailed += (s, e) => failed = true;
                // On the first progress event the handler asks the server to cancel, then blocks
                // until the caller's token source is signalled. This way the transfer meets the
                // cancellation before it can reach Finished.
                afterSales.ProcessChanged += (s, e) =>
                {
                    statuses.Add(e.Status);
                    if (statuses.Count == 1)
                    {
                        server.Server.CancelAfterSalesTask(Name);
                        Assert.True(Until(() => cancel.IsCancellationRequested));
                    }
                };

                var target = Path.Combine(server.WorkingFolder, "big-copy.bin");
                // The caller's source is passed in, and the server's cancel command is expected to
                // trigger it. The run ends with Canceled, never Finished, and leaves no target
                // file.
                afterSales.GetFile(token, target, null, cancel);
                Assert.Equal(ProgressStatus.Canceled, statuses.Last());
                Assert.DoesNotContain(ProgressStatus.Finished, statuses);
                Assert.False(File.Exists(target));

                // An upload to the object store stops on the same command.
                statuses.Clear();
                cancel = new CancellationTokenSource();
                // The handler fires again because statuses was cleared back to zero. A cancelled
                // upload returns null, and CommandFailed stays silent because a cancel is not
                // reported as a failure.
                Assert.Null(afterSales.UploadFile(WriteFile(server, "big-up.bin", 2000000), null, cancel));
                Assert.Equal(ProgressStatus.Canceled, statuses.Last());
                Assert.DoesNotContain(ProgressStatus.Finished, statuses);
                Assert.False(failed);
            }
        }

        [Fact]
        public void FailedTransfersReportFailedAndCommandFailed()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                server.Server.StorageType = StorageType.UFile;
                var afterSales = Feature(terminal);
                var statuses = new List<ProgressStatus>();
                var failures = new List<string>();
                // Progressing events are dropped so that only the final status of each transfer is
                // compared.
                afterSales.ProcessChanged += (s, e) => { if (e.Status != ProgressStatus.Progressing) statuses.Add(e.Status); };
                afterSales.CommandFailed += (s, e) => failures.Add(e);

                var missing = Path.Combine(server.WorkingFolder, "missing.log");
                // Three failing transfers: a download for an unknown token, an upload of a missing
                // file, and a log upload of the same missing file. Each must end Failed and raise
                // FileTransferFailed.
                afterSales.GetFile("no-such-token", Path.Combine(server.WorkingFolder, "x.bin"));
                Assert.Null(afterSales.UploadFile(missing));
                afterSales.UplaodLogFiles(missing);

                Assert.Equal(new[] { ProgressStatus.Failed, ProgressStatus.Failed, ProgressStatus.Failed }, statuses);
                Assert.Equal(3, failures.Count(f => f == "FileTransferFailed"));
                // A log upload that fails at the file stage never sends its request to the server.
                Assert.Empty(server.Server.AfterSalesRequests<UploadAfterSalesLogRequest>(Name));
            }
        }

        [Fact]
        public void CheckPushDataConnectsToTheUrlsHostAndPort()
        {
            // CheckPushData is called on the cross-platform hook directly, with no test server. It
            // should report Successful only when something accepts a TCP connection at the URL's
            // host and port.
            var hook = CrossPlatformHelper.Instance.CrossPlatformTerminal;
            // Port 0 lets the operating system choose a free port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Equal(VCloudSubItemTestStatus.Successful, hook.CheckPushData($"rtmp://localhost:{port}/live"));
            listener.Stop();
            // After Stop nothing listens on that port, so the same URL now reports Failed.
            Assert.Equal(VCloudSubItemTestStatus.Failed, hook.CheckPushData($"rtmp://localhost:{port}/live"));

            // A URL without a port is tried on 1935; when something else holds 1935 that case
            // cannot be set up here.
            var push = new TcpListener(IPAddress.Loopback, 1935);
            try
            {
                push.Start();
            }
            catch (SocketException)
            {
                // Returning here lets the test pass without checking the default-port case.
                return;
            }
            try
            {
                Assert.Equal(VCloudSubItemTestStatus.Successful, hook.CheckPushData("rtmp://localhost/live"));
            }
            finally
            {
                // Releases the port even when the assertion throws.
                push.Stop();
            }
        }
    }
}
