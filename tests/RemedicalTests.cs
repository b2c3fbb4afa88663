/*
 * Exercises the Remedical feature of a terminal connected to a TestServer: exam records, scan data
 * creation, upload, failure handling and the scan data file format. Each test builds files in the
 * server's working folder, creates scan data through the feature and then polls with Until until
 * the background upload reaches the expected state. The checks read the result back in several
 * ways: the ScanDataChanged events, the images the server holds for a patient, the files under the
 * Remedical folders, and GetScanDatas. Reconnecting to the same TestServer shows what the feature
 * keeps on disk between starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Xunit;
using static Alsaren.vCloud.Common.Terminal.Tests.TestServer;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class RemedicalTests
    {
        /// <summary>
        /// Every connect uses the same account, so a second connect on the same server sees the
        /// first one's working folder and cached state.
        /// </summary>
        private static IvCloudTerminal Connect(TestServer server)
        {
            return server.Builder("remedical-01").AddFeature(TerminalFeatureType.Remedical).Connect();
        }

        private static IRemedical Remedical(IvCloudTerminal terminal)
        {
            return terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical);
        }

        /// <summary>
        /// The random hex GUID name keeps files from colliding within one server folder. The text
        /// content lets Images compare uploaded bytes as plain strings.
        /// </summary>
        internal static string NewFile(TestServer server, string text)
        {
            var path = Path.Combine(server.WorkingFolder, Guid.NewGuid().ToString("N") + ".jpg");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Returns false for a missing file instead of throwing, so it can be polled inside Until
        /// while the file is still being moved or written.
        /// </summary>
        internal static bool FileSays(string path, string text)
        {
            return File.Exists(path) && File.ReadAllText(path).Contains(text);
        }

        private static PatientScanInfo Patient(string id)
        {
            return new PatientScanInfo { PatientId = id, FirstName = "Ann", LastName = "Lee", IsMale = false };
        }

        /// <summary>
        /// Decodes each report image as UTF-8 and joins them with commas. No images gives an empty
        /// string, and one upload of "scan of P-1" gives "scan of P-1".
        /// </summary>
        private static string Images(IvCloudTerminal terminal, string patientId)
        {
            return string.Join(",", terminal.GetReportImagesByPatientId(patientId).Select(Encoding.UTF8.GetString));
        }

        /// <summary>
        /// The two cases cover both CreateScanData overloads: one takes a record made beforehand,
        /// the other takes only exam and work order ids.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UploadedScanFileShowsInThePatientsReportImages(bool withRecord)
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var remedical = Remedical(terminal);
                var events = new List<string>();
                // The lock is needed because the handler can run on the upload thread while the
                // test thread reads the list. Entries look like "Update:Waiting".
                remedical.ScanDataChanged += (s, e) => { lock (events) events.Add(e.ChangeType + ":" + e.ScanData.Status); };
                var path = NewFile(server, "scan of P-1");
                var data = withRecord
                    ? remedical.CreateScanData(remedical.CreateExamRecord("exam-1", "wo-1", new PatientBasicInfo { Id = "P-1" }), path, vCloudRemedicalDataType.AlsarenSingle, "liver", Patient("P-1"), UploadStatus.Idle)
                    : remedical.CreateScanData("exam-1", "wo-1", path, vCloudRemedicalDataType.AlsarenMovie, "liver", Patient("P-1"), UploadStatus.Idle);
                // The folder is captured before the upload, because the vid file leaves it once
                // the upload finishes. The folder must be empty at the end.
                var uploadFolder = Path.GetDirectoryName(data.VidFilePath);

                remedical.UploadScanData(data);

                // Waits for the last event first; only then is the full sequence compared exactly
                // and in order.
                Assert.True(Until(() => { lock (events) return events.Contains("Removed:Uploaded"); }));
                Assert.Equal(new[] { "Added:Idle", "Update:Waiting", "Update:Uploading", "Update:Uploaded", "Removed:Uploaded" }, events);
                Assert.Equal("scan of P-1", Images(terminal, "P-1"));
                // In the branch without a record, the id is filled in during the upload.
                Assert.False(string.IsNullOrEmpty(data.ExamRecordId));
                Assert.Empty(Directory.GetFiles(uploadFolder));
                Assert.Empty(remedical.GetScanDatas());
            }
        }

        [Fact]
        public void ScanDataWithoutPatientInfoGetsARecordAndIsUploaded()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var remedical = Remedical(terminal);
                // Passes an empty description and null patient info; the upload must still obtain
                // an exam record id.
                var data = remedical.CreateScanData("exam-1", "wo-1", NewFile(server, "scan"), vCloudRemedicalDataType.AlsarenSingle, "", null, UploadStatus.Idle);

                remedical.UploadScanData(data);

                Assert.True(Until(() => data.Status == UploadStatus.Uploaded));
                Assert.False(string.IsNullOrEmpty(data.ExamRecordId));
            }
        }

        [Fact]
        public void ExamRecordIsCachedAcrossRestartsUntilCleared()
        {
            using (var server = new TestServer())
            {
                string id;
                using (var terminal = Connect(server))
                {
                    var remedical = Remedical(terminal);
                    id = remedical.CreateExamRecord("exam-1", "wo-1", new PatientBasicInfo { Id = "P-1" }).Id;
                    // The same exam and work order return the cached record even when different
                    // patient info is given, while a new exam id gives a new record.
                    Assert.Equal(id, remedical.CreateExamRecord("exam-1", "wo-1", new PatientBasicInfo()).Id);
                    Assert.NotEqual(id, remedical.CreateExamRecord("exam-2", "wo-1", new PatientBasicInfo()).Id);
                    Assert.Equal(id, remedical.GetExamRecord(id, "exam-1", "wo-1").Id);
                    Assert.Null(remedical.GetExamRecord("no-such-record", "exam-1", "wo-1"));
                }

                // A fresh connect on the same server still returns the earlier id, so the cache
                // outlives the first terminal.
                using (var terminal = Connect(server))
                {
                    var remedical = Remedical(terminal);
                    Assert.Equal(id, remedical.CreateExamRecord("exam-1", "wo-1", new PatientBasicInfo()).Id);
                    remedical.ClearExamRecorderCache();
                    Assert.NotEqual(id, remedical.CreateExamRecord("exam-1", "wo-1", new PatientBasicInfo()).Id);
                }
            }
        }

        [Fact]
        public void FailuresAreDeletedOrKeptAndUnfinishedScanDataIsUploadedAtStart()
        {
            // Number of unfinished items written for the second start.
            const int Left = 15;
            using (var server = new TestServer())
            {
                string failed;
                using (var terminal = Connect(server))
                {
                    var remedical = Remedical(terminal);
                    var record = remedical.CreateExamRecord("exam-1", "wo-1", new PatientBasicInfo { Id = "P-1" });
                    var missing = remedical.CreateScanData(record, NewFile(server, "gone"), vCloudRemedicalDataType.AlsarenSingle, "", Patient("P-1"), UploadStatus.Idle);
                    // The .sd path is taken from the vid path by changing the extension. Deleting
                    // the vid leaves scan data with no file to upload.
                    var sdFile = Path.ChangeExtension(missing.VidFilePath, ".sd");
                    File.Delete(missing.VidFilePath);
                    // The server knows no record with this id, so this upload is refused and the
                    // data moves to the Failed folder under its own Id.
                    var refused = remedical.CreateScanData(new vCloudExamRecord("no-such-record", "exam-2", "wo-2"), NewFile(server, "refused"), vCloudRemedicalDataType.AlsarenSingle, "", Patient("P-2"), UploadStatus.Idle);
                    failed = Path.Combine(server.WorkingFolder, "Remedical", "Failed", refused.Id);

                    remedical.UploadScanData(missing);
                    remedical.UploadScanData(refused);

                    // Polls the .sd text until it contains "Status = Fail".
                    Assert.True(Until(() => FileSays(failed + ".sd", "Status = Fail")));
                    Assert.Equal(failed + ".vid", refused.VidFilePath);
                    // Scan data without its file ends as Deleted with its .sd file gone, so only
                    // the refused item stays listed.
                    Assert.Equal(UploadStatus.Deleted, missing.Status);
                    Assert.False(File.Exists(sdFile));
                    Assert.Equal(new[] { refused }, remedical.GetScanDatas());
                    // Items a device program left unfinished, enough that the first is on its way
                    // while the start still reads the rest; the next start clears the upload hook
                    // before it builds the feature, as every connect does.
                    for (var i = 0; i < Left; i++)
                    {
                        // Cycles the statuses: i = 0 is Idle, 1 is Waiting, 2 is Uploading, 3 is
                        // Idle again, and so on up to 14.
                        var status = new[] { UploadStatus.Idle, UploadStatus.Waiting, UploadStatus.Uploading }[i % 3];
                        var left = remedical.CreateScanData("exam-left-" + i, "wo-3", NewFile(server, "left " + i), vCloudRemedicalDataType.AlsarenSingle, "", Patient("P-left-" + i), status);
                        // Disposed here so its finalizer cannot write it into a later test's folder.
                        ((IDisposable)left).Dispose();
                    }
                }

                using (var terminal = Connect(server))
                {
                    var remedical = Remedical(terminal);
                    // At start the feature uploads every unfinished item. The wait ends when only
                    // the failed item remains listed.
                    Assert.True(Until(() => remedical.GetScanDatas().Count() == 1));
                    for (var i = 0; i < Left; i++)
                    {
                        Assert.Equal("left " + i, Images(terminal, "P-left-" + i));
                    }
                    var listed = remedical.GetScanDatas().Single();
                    Assert.Equal(UploadStatus.Fail, listed.Status);
                    Assert.Equal(failed + ".vid", listed.VidFilePath);
                    // The refused item is listed as Fail and is not retried at start, so P-2 still
                    // has no images.
                    Assert.Empty(Images(terminal, "P-2"));

                    // Forcing Waiting moves the vid file from the Failed folder into the Upload
                    // folder.
                    listed.ForceUpdateStaus(UploadStatus.Waiting);
                    Assert.Equal(Path.Combine(server.WorkingFolder, "Remedical", "Upload", listed.Id + ".vid"), listed.VidFilePath);
                    Assert.True(File.Exists(listed.VidFilePath));
                    // Delete removes both the file and the entry in the list.
                    listed.Delete();
                    Assert.False(File.Exists(listed.VidFilePath));
                    Assert.Empty(remedical.GetScanDatas());
                }
            }
        }

        [Fact]
        public void ScanDataFileRoundTripsEveryField()
        {
            // This connect adds no Remedical feature; the scan data below is built and read
            // directly with a null first argument.
            using (var server = new TestServer())
            using (server.Builder("remedical-01").Connect())
            {
                var patient = new PatientScanInfo
                {
                    PatientId = "P-1", FirstName = "Ann", LastName = "Lee", Birthday = new DateTime(1990, 5, 1), IsMale = true, Height = 170.5f, Weight = 60.25f,
                    PatientObInfo = new PatientOBScanInfo { BBT = new DateTime(2024, 1, 2), EstimateDueDate = new DateTime(2024, 9, 9), FetusNumber = 2, GestationalAge = 20, GestationalAgeOrigin = 1, AB = 0, Ectopic = "none", Gravida = 2, Para = 1, LMP = new DateTime(2023, 12, 1) },
                    PatientGynInfo = new PatientGYNScanInfo { AB = 1, Ectopic = "left", Gravida = 3, Para = 2, LMP = new DateTime(2024, 2, 3) },
                    PatientUrInfo = new PatientURScanInfo { PSA = 1.5f, PPSACoefficient = 0.25f },
                    AnimalDetail = new AnimalDetail { Species = "cat", Owner = "Bo", Breed = "tabby" }
                };
                var record = new vCloudExamRecord("record-1", "exam-1", "wo-1");
                // A Fail status places the .sd file in the Failed folder, as the next assertion
                // checks.
                using (var data = new vCloudScanData(null, record, "ID1", NewFile(server, "x"), vCloudRemedicalDataType.ThirdPartMovie, "desc", patient, UploadStatus.Fail))
                using (var loaded = vCloudScanDataSerializer.Deserialize(null, data.ScanDataFilePath))
                {
                    Assert.Equal(Path.Combine(server.WorkingFolder, "Remedical", "Failed", "ID1.sd"), data.ScanDataFilePath);
                    Assert.Equal(
                        new object[] { "ID1", "record-1", "exam-1", "wo-1", vCloudRemedicalDataType.ThirdPartMovie, "desc", UploadStatus.Fail, data.VidFilePath },
                        new object[] { loaded.Id, loaded.ExamRecordId, loaded.ExamId, loaded.WorkOrderId, loaded.DataType, loaded.Description, loaded.Status, loaded.VidFilePath });
                    // Nested patient data is compared through its JSON form, so every OB, GYN, UR
                    // and animal field must survive the round trip.
                    Assert.Equal(JsonSerializer.Serialize(patient), JsonSerializer.Serialize(loaded.PatientInfo));
                }
            }
        }
    }
}
