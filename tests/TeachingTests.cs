/*
 * Tests the Teaching feature of a terminal against a TestServer: student login by a scanned unique
 * code or by name and password, capture creation, and the capture upload queue. Each test connects
 * a terminal with the Teaching feature and takes ITeaching from it. CreateCaptureData returns null
 * until a student is logged in, and captures are kept as .vid and .tcd files under
 * RemoteExamination status folders such as Failed. State changes and uploads arrive on other
 * threads, so results are polled with Until and the event lists are locked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Teaching;
using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;
using static Alsaren.vCloud.Common.Terminal.Tests.RemedicalTests;
using static Alsaren.vCloud.Common.Terminal.Tests.TestServer;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class TeachingTests
    {
        /// <summary>
        /// The default name is teaching-01; the replacement test connects a second terminal under
        /// another name.
        /// </summary>
        private static IvCloudTerminal Connect(TestServer server, string name = "teaching-01")
        {
            return server.Builder(name).AddFeature(TerminalFeatureType.Teaching).Connect();
        }

        private static ITeaching Teaching(IvCloudTerminal terminal)
        {
            return terminal.GetFeature<ITeaching>(TerminalFeatureType.Teaching);
        }

        /// <summary>
        /// Joins the UTF-8 contents of the captures the server holds for student01, in the order it
        /// lists them, so content and upload order compare as one string.
        /// </summary>
        private static string Captures(TestServer server)
        {
            return string.Join(",", server.Server.CapturesOf("student01").Select(Encoding.UTF8.GetString));
        }

        [Fact]
        public void CaptureUploadsAfterScanLoginOfTheCodeThisTerminalHolds()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var teaching = Teaching(terminal);
                var states = new List<StudentAccountState>();
                var events = new List<string>();
                teaching.StudentAccountStateChanged += (s, e) => { lock (states) states.Add(e); };
                teaching.CaptureDataChanged += (s, e) => { lock (events) events.Add(e.ChangeType + ":" + e.CaptureData.Status); };
                var oldCode = teaching.GetUniqueCode();
                // Two codes are issued. Only two state changes are expected later (wrong password,
                // then connected), so scanning the older code with valid credentials must change
                // nothing.
                var code = teaching.GetUniqueCode();

                server.Server.ScanUniqueCode(oldCode, "student01", "123456");
                Assert.Equal(LoginStatus.WrongPassword, server.Server.ScanUniqueCode(code, "student01", "wrong"));
                Assert.Equal(LoginStatus.Success, server.Server.ScanUniqueCode(code, "student01", "123456"));
                Assert.True(Until(() => { lock (states) return states.Count == 2; }));
                Assert.Equal(new[] { StudentAccountState.WrongPassword, StudentAccountState.Connected }, states);
                // StudentId takes the account id (student-01) and StudentName the login name
                // (student01).
                Assert.Equal("student-01", teaching.StudentId);
                Assert.Equal("student01", teaching.StudentName);

                var capture = teaching.CreateCaptureData(NewFile(server, "capture one"), UploadStatus.Idle);
                teaching.UploadCaptureData(capture);

                Assert.True(Until(() => { lock (events) return events.Contains("Removed:Uploaded"); }));
                // The whole life of one capture: added as Idle, then Waiting, Uploading and
                // Uploaded, then removed once uploaded.
                Assert.Equal(new[] { "Added:Idle", "Update:Waiting", "Update:Uploading", "Update:Uploaded", "Removed:Uploaded" }, events);
                Assert.Equal("capture one", Captures(server));
                // A successful upload deletes the local .vid file.
                Assert.False(File.Exists(capture.VidFilePath));
            }
        }

        [Fact]
        public void StudentLoginAndLogOffAnswerEachOutcome()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var teaching = Teaching(terminal);
                var file = NewFile(server, "capture");
                // No student is logged in yet, so no capture can be made.
                Assert.Null(teaching.CreateCaptureData(file, UploadStatus.Idle));
                Assert.Equal(StudentAccountState.WrongAccount, teaching.StudentLogin("nobody", "123456"));
                Assert.Equal(StudentAccountState.WrongPassword, teaching.StudentLogin("student01", "wrong"));
                // StudentId is null before any login, but it becomes string.Empty after a log off.
                Assert.Null(teaching.StudentId);

                Assert.Equal(StudentAccountState.Connected, teaching.StudentLogin("student01", "123456"));
                Assert.Equal("student-01", teaching.StudentId);
                // Even when logged in, a null file path gives no capture.
                Assert.Null(teaching.CreateCaptureData(null, UploadStatus.Idle));

                Assert.True(teaching.StudentLogOff());
                Assert.Equal(StudentAccountState.DisConnected, teaching.StudentState);
                Assert.Equal(string.Empty, teaching.StudentId);
                // A second log off with no student returns false and moves the state from
                // DisConnected to Unknown.
                Assert.False(teaching.StudentLogOff());
                Assert.Equal(StudentAccountState.Unknown, teaching.StudentState);
            }
        }

        [Fact]
        public void ReplacedStudentsCaptureIsRefusedAndKeptInFailed()
        {
            using (var server = new TestServer())
            using (var first = Connect(server))
            using (var second = Connect(server, "teaching-02"))
            {
                var teaching = Teaching(first);
                teaching.StudentLogin("student01", "123456");

                // Logging the same student in on a second terminal succeeds and turns the first
                // terminal's state to Replaced.
                Assert.Equal(StudentAccountState.Connected, Teaching(second).StudentLogin("student01", "123456"));
                Assert.True(Until(() => teaching.StudentState == StudentAccountState.Replaced));
                Assert.Equal(StudentAccountState.Connected, Teaching(second).StudentState);

                // The replaced terminal can still create a capture, but the server refuses its
                // upload. It is marked Fail, and its .tcd and .vid are named by the capture id
                // under RemoteExamination/Failed.
                var capture = teaching.CreateCaptureData(NewFile(server, "late capture"), UploadStatus.Idle);
                teaching.UploadCaptureData(capture);
                var failed = Path.Combine(server.WorkingFolder, "RemoteExamination", "Failed", capture.Id);
                Assert.True(Until(() => FileSays(failed + ".tcd", "UploadStatus=Fail")));
                Assert.Equal(UploadStatus.Fail, capture.Status);
                Assert.Equal(failed + ".vid", capture.VidFilePath);
                Assert.True(File.Exists(capture.VidFilePath));
                // The failed capture stays in the list instead of being removed, and the server
                // stores nothing for the student.
                Assert.Equal(new[] { capture }, teaching.GetCaptureDatas());
                Assert.Empty(Captures(server));
            }
        }

        [Fact]
        public void PendingCapturesOfTheStudentAreQueuedAgainAtLoginAndMissingFilesDeleted()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var teaching = Teaching(terminal);
                teaching.StudentLogin("student02", "abcdef");
                var other = (TeachingCaptureData)teaching.CreateCaptureData(NewFile(server, "of student02"), UploadStatus.Idle);
                // Disposing leaves the student02 capture files on disk; they must not be uploaded
                // when student01 logs in.
                other.Dispose();
                teaching.StudentLogOff();
                teaching.StudentLogin("student01", "123456");
                var pending = (TeachingCaptureData)teaching.CreateCaptureData(NewFile(server, "pending"), UploadStatus.Waiting);
                // A Waiting capture disposed without an upload call stays pending on disk and is
                // queued again at student01's next login.
                pending.Dispose();
                var missing = teaching.CreateCaptureData(NewFile(server, "missing"), UploadStatus.Idle);
                File.Delete(missing.VidFilePath);
                // Uploading a capture whose .vid is gone marks it Deleted, removes its .tcd and
                // empties the list.
                teaching.UploadCaptureData(missing);
                Assert.True(Until(() => !teaching.GetCaptureDatas().Any()));
                Assert.Equal(UploadStatus.Deleted, missing.Status);
                Assert.False(File.Exists(Path.ChangeExtension(missing.VidFilePath, ".tcd")));
                teaching.StudentLogOff();

                teaching.StudentLogin("student01", "123456");

                Assert.True(Until(() => Captures(server) == "pending"));
                // The other student's capture file is still present after student01's queue is
                // processed.
                Assert.True(File.Exists(other.VidFilePath));
            }
        }

        [Fact]
        public void LoggingInAgainLeavesQueuedCapturesToTheirUpload()
        {
            // Fifteen queued uploads keep work pending when the student logs in again.
            const int Count = 15;
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var teaching = Teaching(terminal);
                var added = new List<string>();
                teaching.CaptureDataChanged += (s, e) => { lock (added) if (e.ChangeType == ScanDataChangeType.Added) added.Add(e.CaptureData.Id); };
                teaching.StudentLogin("student01", "123456");
                var captures = Enumerable.Range(0, Count).Select(i => "capture " + i).ToArray();
                foreach (var text in captures)
                {
                    teaching.UploadCaptureData(teaching.CreateCaptureData(NewFile(server, text), UploadStatus.Idle));
                }

                // A repeated login of the connected student, made while uploads are queued, still
                // answers Connected.
                Assert.Equal(StudentAccountState.Connected, teaching.StudentLogin("student01", "123456"));

                Assert.True(Until(() => Captures(server) == string.Join(",", captures) && !teaching.GetCaptureDatas().Any()));
                Assert.Equal(Count, added.Distinct().Count());
                // Every capture arrives once and in creation order, and each id is Added exactly
                // once, so the repeated login queues nothing twice.
                Assert.Equal(Count, added.Count);
            }
        }

        [Fact]
        public void CaptureFileRoundTripsFromItsStatusFolder()
        {
            using (var server = new TestServer())
            using (server.Builder("teaching-01").Connect())
            {
                var original = NewFile(server, "x");
                // Built directly with no teaching object, id C1 and status Fail, so Dispose writes
                // C1.tcd and C1.vid into the Failed folder.
                var data = new TeachingCaptureData(null, original, "C1", "student-01", UploadStatus.Fail);
                data.Dispose();
                var tcd = Path.Combine(server.WorkingFolder, "RemoteExamination", "Failed", "C1.tcd");
                Assert.Equal(Path.ChangeExtension(tcd, ".vid"), data.VidFilePath);

                // Reading the .tcd back restores the id, user, status, original path and .vid
                // path.
                var loaded = TeachingCaptureDataSerializer.Deserialize(null, tcd);
                Assert.Equal(new object[] { "C1", "student-01", UploadStatus.Fail, original, data.VidFilePath }, new object[] { loaded.Id, loaded.UserId, loaded.Status, loaded.OrginalFilePath, loaded.VidFilePath });
                loaded.Dispose();
            }
        }
    }
}
