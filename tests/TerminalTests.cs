/*
 * Tests the terminal client's session lifecycle against a TestServer: login with automatic account
 * creation, login failures, registration through a register terminal, organization search and
 * change, live video flags, resolution reports, paged device log upload, log off, reconnection and
 * replacement by a second login. Each test builds a terminal through server.Builder with a name
 * and optional password, organization and features. It then checks terminal.Status against the
 * account record that FindTerminal returns. Asynchronous outcomes are polled with Until and a
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.vCloud.Common.Terminal.DeviceLogs;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Teaching;
using Alsaren.vCloud.Common.Terminal.Upgraders;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Push.Configuration;
using Xunit;
using static Alsaren.vCloud.Common.Terminal.Tests.TestServer;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void ConnectRegistersAnUnknownAccountAndLogsIn()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").AddFeature(TerminalFeatureType.Remedical).AddFeature(TerminalFeatureType.Upgrade).Connect())
            {
                // No registration comes before this Connect, so finding the account shows that
                // Connect created it, with ids matching the terminal's.
                var account = server.Server.FindTerminal("device-001");
                Assert.Equal(TerminalStatus.Logon, terminal.Status);
                Assert.Equal(account.Id, terminal.Id);
                Assert.Equal(account.UniqueId, terminal.UniqueId);
                Assert.Equal("Riverside Hospital", terminal.GetOrganizationName());
                Assert.NotNull(terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical));
                Assert.NotNull(terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade));
                // GetFeature gives null when the interface does not match the feature type, or
                // when the feature was not added.
                Assert.Null(terminal.GetFeature<IRemedical>(TerminalFeatureType.Upgrade));
                Assert.Null(terminal.GetFeature<ITeaching>(TerminalFeatureType.Teaching));
            }
        }

        /// <summary>
        /// device-001 is registered first, so a wrong password gives WrongPassword. device-002 is
        /// unknown: with no organization it gives OrganizationMissing, with an unknown one
        /// LoginFailed, and as user defined WrongAccount.
        /// </summary>
        [Theory]
        [InlineData("device-001", "wrong", "Riverside Hospital", false, TerminalStatus.WrongPassword)]
        [InlineData("device-002", "secret", null, false, TerminalStatus.OrganizationMissing)]
        [InlineData("device-002", "secret", "Nowhere Clinic", false, TerminalStatus.LoginFailed)]
        [InlineData("device-002", "secret", "Riverside Hospital", true, TerminalStatus.WrongAccount)]
        public void ConnectReportsWhyItCannotLogIn(string name, string password, string organization, bool userDefined, TerminalStatus expected)
        {
            using (var server = new TestServer())
            {
                using (var registrar = server.Builder("registrar").BuildRegisterTerminal())
                {
                    Assert.True(registrar.Register("device-001", "secret", "Riverside Hospital", "M1"));
                }

                using (var terminal = server.Builder(name, password, organization).UseIsUserDefined(userDefined).Connect())
                {
                    Assert.Equal(expected, terminal.Status);
                    // IsTerminalOrganizationMissging is true only in the OrganizationMissing case.
                    Assert.Equal(expected == TerminalStatus.OrganizationMissing, terminal.IsTerminalOrganizationMissging());
                    // None of the failing logins leaves a device-002 account on the server.
                    Assert.Null(server.Server.FindTerminal("device-002"));
                }
            }
        }

        [Fact]
        public void RegisteredAccountsLogInThroughBuildAndNewBuild()
        {
            using (var server = new TestServer())
            {
                using (var registrar = server.Builder("registrar").BuildRegisterTerminal())
                {
                    Assert.Equal(RegisterType.Success, registrar.BoxRegister("device-001", "secret", "Hillside Clinic", "M1"));
                    // BoxRegister of a name already taken returns Failed; Register with an unknown
                    // organization returns false.
                    Assert.Equal(RegisterType.Failed, registrar.BoxRegister("device-001", "other", "Hillside Clinic", "M1"));
                    Assert.False(registrar.Register("device-002", "secret", "Nowhere Clinic", "M1"));
                }

                using (var terminal = server.Builder("device-001").Build())
                {
                    Assert.Equal(TerminalStatus.Logon, terminal.Status);
                    Assert.Equal(server.Server.FindTerminal("device-001").Id, terminal.Id);
                }

                using (var terminal = server.Builder("device-001").NewBuild())
                {
                    Assert.Equal(TerminalStatus.Logon, terminal.Status);
                    Assert.Equal("Hillside Clinic", terminal.GetOrganizationName());
                }

                // For an unregistered name, NewBuild ends in OrganizationMissing.
                using (var terminal = server.Builder("device-003").NewBuild())
                {
                    Assert.Equal(TerminalStatus.OrganizationMissing, terminal.Status);
                }
            }
        }

        [Fact]
        public void OrganizationsAreFoundChangedAndCreated()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").Connect())
            {
                // Matching is by case-insensitive substring: "side" finds three organizations and
                // "CLINIC" finds one.
                Assert.Equal(new[] { "Riverside Hospital", "Hillside Clinic", "Lakeside Medical Center" }, terminal.GetOrganizations("side"));
                Assert.Equal(new[] { "Hillside Clinic" }, terminal.GetOrganizations("CLINIC"));
                // Moving to an existing organization works with the create flag false.
                Assert.True(terminal.UpdatelTerminalOrganizationName("device-001", "Lakeside Medical Center", false));
                Assert.Equal("Lakeside Medical Center", terminal.GetOrganizationName());
                // A new organization name or an unknown terminal fails while the flag is false;
                // with the flag true the new organization is created and can then be found by
                // search.
                Assert.False(terminal.UpdatelTerminalOrganizationName("device-001", "Harbor Clinic", false));
                Assert.False(terminal.UpdatelTerminalOrganizationName("device-009", "Hillside Clinic", false));
                Assert.True(terminal.UpdatelTerminalOrganizationName("device-001", "Harbor Clinic", true));
                Assert.Equal("Harbor Clinic", terminal.GetOrganizationName());
                Assert.Equal(new[] { "Harbor Clinic" }, terminal.GetOrganizations("harbor"));
            }
        }

        [Fact]
        public void UpdateTerminalLiveVieoEnabledSetsTheServersFlags()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").Connect())
            {
                var account = server.Server.FindTerminal("device-001");
                // The first argument sets TerminalLiveEnabled and the second CameraLiveEnabled on
                // the server account.
                Assert.True(terminal.UpdateTerminalLiveVieoEnabled(false, true));
                Assert.False(account.TerminalLiveEnabled);
                Assert.True(account.CameraLiveEnabled);
            }
        }

        [Fact]
        public void NotifyResolutionsToServerSendsTheSizes()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").Connect())
            {
                terminal.NotifyResolutionsToServer(new DeviceResolutions { TerminalWidth = 1280, TerminalHeight = 720, CameraWidth = 640, CameraHeight = 480 });

                // The sizes reach the server as an UpdateTerminalRelatedInfoRequest2 that carries
                // the terminal name.
                var info = Assert.IsType<UpdateTerminalRelatedInfoRequest2>(server.Server.FindTerminal("device-001").RelatedInfo);
                Assert.Equal("device-001", info.TerminalName);
                Assert.Equal(new[] { 1280, 720, 640, 480 }, new[] { info.TerminalWidth, info.TerminalHeight, info.CameraWidth, info.CameraHeight });
            }
        }

        [Fact]
        public void DeviceLogsAreUploadedInPagesAndGiveTheLastTimes()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").Connect())
            {
                var start = new DateTime(2025, 3, 1, 8, 0, 0);
                var logs = new List<IDeviceLogInfo>();
                for (var i = 0; i < 250; i++)
                {
                    // Types cycle by i mod 3: 249 mod 3 = 0 makes index 249 the last TurnOn, and
                    // 247 mod 3 = 1 makes index 247 the last TurnOff.
                    var type = i % 3 == 0 ? DeviceLogType.TurnOn : i % 3 == 1 ? DeviceLogType.TurnOff : DeviceLogType.Malfunction;
                    logs.Add(new DeviceLogInfo { DeviceLogType = type, LogTime = start.AddMinutes(i), LogContent = "log " + i });
                }

                logs.Add(new DeviceExamLogInfo { PatientId = "patient-01", ExamId = "exam-01", StartTime = start.AddHours(9), EndTime = start.AddHours(10), LogContent = "exam 1" });
                // The second exam log has no EndTime.
                logs.Add(new DeviceExamLogInfo { PatientId = "patient-02", ExamId = "exam-02", StartTime = start.AddHours(11), LogContent = "exam 2" });

                terminal.UploadDeviceLogs(logs);

                var account = server.Server.FindTerminal("device-001");
                // The 252 input logs reach the server in three requests.
                Assert.Equal(3, account.LogRequests);
                var stored = account.Logs;
                // An exam log with an EndTime is stored as two entries and one without it as one
                // entry, so 252 inputs become 253 stored logs, each with its own id.
                Assert.Equal(Enumerable.Range(0, 250).Select(i => "log " + i).Concat(new[] { "exam 1", "exam 1", "exam 2" }), stored.Select(l => l.LogContent));
                Assert.Equal(253, stored.Select(l => l.DeviceLogId).Distinct().Count());
                var exams = stored.Skip(250).ToList();
                // Exam entries are stored with type 3 at StartTime and type 4 at EndTime: exam 1
                // gives 3 and 4, and exam 2 gives only 3.
                Assert.Equal(new[] { "3", "4", "3" }, exams.Select(l => l.DeviceLogType.ToString()));
                Assert.Equal(new[] { start.AddHours(9), start.AddHours(10), start.AddHours(11) }, exams.Select(l => l.DeviceLogTime));
                Assert.Equal(new[] { "exam-01", "exam-01", "exam-02" }, exams.Select(l => l.ExamId));

                var last = terminal.GetLastLogTimeFromServer();
                // LastLogTime is the latest stored time, the start of exam 2 at hour 11. The
                // turn-on and turn-off times come from minutes 249 and 247.
                Assert.Equal(start.AddHours(11), last.LastLogTime);
                Assert.Equal(start.AddMinutes(249), last.LastTurnOnTime);
                Assert.Equal(start.AddMinutes(247), last.LastTurnOffTime);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LogOffAndDisConnectEndTheSession(bool disconnect)
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").AddFeature(TerminalFeatureType.Upgrade).Connect())
            {
                if (disconnect)
                {
                    terminal.DisConnect();
                }
                else
                {
                    terminal.LogOff();
                }

                Assert.Equal(TerminalStatus.Offline, terminal.Status);
                Assert.Null(server.Server.FindTerminal("device-001").SessionId);
                // Both routes end Offline, clear the server session and drop the added feature.
                Assert.Null(terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade));
            }
        }

        [Fact]
        public void ALostConnectionIsReconnectedAndLoggedInAgain()
        {
            using (var server = new TestServer())
            using (var terminal = server.Builder("device-001").UseConnectionKeeper(1).Connect())
            {
                var statuses = new List<TerminalStatus>();
                terminal.StatusChanged += (s, e) => { lock (statuses) statuses.Add(terminal.Status); };
                var session = server.Server.FindTerminal("device-001").SessionId;

                // Drop ends the connection from the server side while the terminal still holds its
                // session.
                server.Server.Drop("device-001");

                Assert.True(Until(() => { lock (statuses) return statuses.LastOrDefault() == TerminalStatus.Logon; }, 15000));
                lock (statuses)
                {
                    // After the drop the status runs Offline, Online, Reconnecting, Logoning and
                    // Logon, in that order.
                    Assert.Equal(new[] { TerminalStatus.Offline, TerminalStatus.Online, TerminalStatus.Reconnecting, TerminalStatus.Logoning, TerminalStatus.Logon }, statuses);
                }

                var account = server.Server.FindTerminal("device-001");
                // A new session id shows that a fresh login took place instead of the old session
                // being kept.
                Assert.NotEqual(session, account.SessionId);
                Assert.True(account.Connection.Connected);
            }
        }

        [Fact]
        public void ASecondLoginOfTheAccountReplacesTheFirst()
        {
            using (var server = new TestServer())
            using (var first = server.Builder("device-001").Connect())
            using (var second = server.Builder("device-001").Connect())
            {
                Assert.Equal(TerminalStatus.Logon, second.Status);
                // The first terminal learns of the replacement asynchronously, so its status is
                // polled for up to 5000 ms, while the second stays logged on.
                Assert.True(Until(() => first.Status == TerminalStatus.ReplacedNotification, 5000));
                Assert.Equal(TerminalStatus.Logon, second.Status);
            }
        }
    }
}
