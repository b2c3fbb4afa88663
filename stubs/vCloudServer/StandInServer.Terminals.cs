// Stands in for the vCloud server: terminal accounts, logins, organizations, terminal info and device logs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Client.Share;
using Alsaren.vCloud.Protocol.Messages.Common;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Terminal.Login;

namespace vCloudServer
{
    public class TerminalAccount
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public string Model { get; set; }

        public string Organization { get; set; }

        public string UniqueId { get; set; }

        public bool TerminalLiveEnabled { get; set; }

        public bool CameraLiveEnabled { get; set; }

        public string SessionId { get; set; }

        public LeafConnection Connection { get; set; }

        public DateTime LastHeartbeat { get; set; }

        /// <summary>
        /// The last terminal info request (2, 3 or 4) the terminal sent.
        /// </summary>
        public Message RelatedInfo { get; set; }

        public List<DeviceLogMessage> Logs { get; } = new List<DeviceLogMessage>();

        /// <summary>
        /// How many device log requests brought the logs.
        /// </summary>
        public int LogRequests { get; set; }
    }

    public partial class StandInServer
    {
        // The numbers of the terminal library's DeviceLogType for power-on and power-off.
        private const int TurnOnLogType = 0;
        private const int TurnOffLogType = 1;

        private readonly List<TerminalAccount> _terminals = new List<TerminalAccount>();

        /// <summary>
        /// The storage type that logins report.
        /// </summary>
        public StorageType StorageType { get; set; }

        /// <summary>
        /// The report images of a patient; the Remedical part fills it from the patient's exam
        /// records.
        /// </summary>
        private Func<string, List<byte[]>> _reportImagesOf = patientId => new List<byte[]>();

        public TerminalAccount FindTerminal(string name)
        {
            lock (Sync)
            {
                return _terminals.FirstOrDefault(t => t.Name == name);
            }
        }

        private TerminalAccount FindTerminalById(string id)
        {
            return _terminals.FirstOrDefault(t => t.Id == id);
        }

        private string FindOrganization(string name)
        {
            return Data.Organizations.FirstOrDefault(o => string.Equals(o, name, StringComparison.OrdinalIgnoreCase));
        }

        private void RegisterTerminals()
        {
            On<AddTerminalAccountRequest>((connection, req) =>
            {
                var organization = FindOrganization(req.OrganizationName);
                if (organization == null)
                {
                    return Error($"Organization {req.OrganizationName} does not exist.");
                }

                if (string.IsNullOrEmpty(req.TerminalName) || _terminals.Any(t => t.Name == req.TerminalName))
                {
                    return Error($"Terminal {req.TerminalName} exists.");
                }

                _terminals.Add(new TerminalAccount
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = req.TerminalName,
                    Password = req.TerminalPassword,
                    Model = req.TerminalModel,
                    Organization = organization,
                    UniqueId = Guid.NewGuid().ToString("N"),
                    TerminalLiveEnabled = req.IsLive,
                    CameraLiveEnabled = req.IsLive
                });
                return CCR.OK;
            });

            On<NewTerminalLoginRequest4>((connection, req) =>
            {
                var status = Login(connection, req.Name, req.Password, out var account);
                return new NewTerminalLoginResult4
                {
                    Status = status,
                    AccountId = account?.Id,
                    AccountSessionId = account?.SessionId,
                    TerminalUniqueId = account?.UniqueId,
                    StorageType = StorageType
                };
            });

            On<TerminalLoginRequest>((connection, req) =>
            {
                var status = Login(connection, req.Name, req.Password, out var account);
                return new LoginResult { Status = status, AccountId = account?.Id, AccountSessionId = account?.SessionId };
            });

            On<TerminalLogoffRequest>((connection, req) => Logoff(connection, req.Name, req.Password));
            On<NewTerminalLogoffRequest>((connection, req) => Logoff(connection, req.Name, req.Password));

            On<HeartRateRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.SessionId == req.SessionId);
                if (account == null)
                {
                    return Error("Unknown session.");
                }

                account.LastHeartbeat = DateTime.Now;
                return CCR.OK;
            });

            On<StopPushStreamResult>((connection, req) => FindTerminalById(req.TerminalId) == null ? Error("Unknown terminal.") : CCR.OK);

            On<FindOrganizationByKeyWordRequest>((connection, req) => new FindOrganizationInfosResult
            {
                OrganizationInfos = Data.Organizations
                    .Where(o => string.IsNullOrEmpty(req.KeyWord) || o.IndexOf(req.KeyWord, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(o => new OrganizationInfo { Name = o }).ToList()
            });

            On<FindTerminalByNameRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.Name == req.TerminalName);
                return new FindTerminalByNameResult
                {
                    Termianl = account == null ? null : new TerminalInfo { TerminalName = account.Name, OrganizationName = account.Organization }
                };
            });

            On<UpdateTerminalOrganizationNameRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.Name == req.TerminalName);
                if (account == null)
                {
                    return Error($"Terminal {req.TerminalName} does not exist.");
                }

                var organization = FindOrganization(req.OrganizationName);
                if (organization == null)
                {
                    if (!req.IsCreateNewOrganization || string.IsNullOrWhiteSpace(req.OrganizationName))
                    {
                        return Error($"Organization {req.OrganizationName} does not exist.");
                    }

                    organization = req.OrganizationName;
                    Data.Organizations.Add(organization);
                }

                account.Organization = organization;
                return CCR.OK;
            });

            On<ChangeTerminalLiveEnabledRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.Name == req.TerminalName);
                if (account == null)
                {
                    return Error($"Terminal {req.TerminalName} does not exist.");
                }

                account.TerminalLiveEnabled = req.TerminalLiveEnabled;
                account.CameraLiveEnabled = req.CameraLiveEnabled;
                return CCR.OK;
            });

            On<UpdateTerminalRelatedInfoRequest2>((connection, req) => KeepRelatedInfo(req.TerminalName, req));
            On<UpdateTerminalRelatedInfoRequest3>((connection, req) => KeepRelatedInfo(req.TerminalName, req));
            On<UpdateTerminalRelatedInfoRequest4>((connection, req) => KeepRelatedInfo(req.TerminalName, req));

            On<CreateDeviceLogsRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.Name == req.TerminalName);
                if (account != null)
                {
                    account.Logs.AddRange(req.DeviceLogs ?? new List<DeviceLogMessage>());
                    account.LogRequests++;
                }

                return new CreateDeviceLogsResult { IsSuccess = account != null };
            });

            On<GetDeviceLastLogTimeRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.Name == req.TerminalName);
                if (account == null)
                {
                    return Error($"Terminal {req.TerminalName} does not exist.");
                }

                return new GetDeviceLastLogTimeResult
                {
                    LastLogTime = account.Logs.Select(l => l.DeviceLogTime).DefaultIfEmpty().Max(),
                    LastTurnOnTime = account.Logs.Where(l => LogType(l) == TurnOnLogType).Select(l => l.DeviceLogTime).DefaultIfEmpty().Max(),
                    LastTurnOffTime = account.Logs.Where(l => LogType(l) == TurnOffLogType).Select(l => l.DeviceLogTime).DefaultIfEmpty().Max()
                };
            });

            On<GetShareReportImageByPatientIdRequest>((connection, req) => new GetShareReportImageByPatientIdResult
            {
                ReportImages = _reportImagesOf(req.PatientId).Select(b => (IBuffer)new ByteBuffer(b)).ToList()
            });

            Command("drop <terminal>", args => Drop(args.FirstOrDefault()));
        }

        /// <summary>
        /// Closes the terminal's connection from the server side, as a lost network would.
        /// </summary>
        public void Drop(string terminalName)
        {
            LeafConnection connection;
            lock (Sync)
            {
                connection = _terminals.FirstOrDefault(t => t.Name == terminalName)?.Connection;
            }

            if (connection == null)
            {
                throw new InvalidOperationException($"Terminal {terminalName} is not connected.");
            }

            connection.Close();
        }

        /// <summary>
        /// Checks name and password; a success replaces an earlier connection of the account,
        /// which is told so.
        /// </summary>
        private LoginStatus Login(LeafConnection connection, string name, string password, out TerminalAccount account)
        {
            account = _terminals.FirstOrDefault(t => t.Name == name);
            if (account == null)
            {
                return LoginStatus.AccountNotExist;
            }

            if (account.Password != password)
            {
                account = null;
                return LoginStatus.WrongPassword;
            }

            if (account.Connection != null && account.Connection != connection && account.Connection.Connected)
            {
                account.Connection.Notify(new ConnectionReplacedNotification());
            }

            account.Connection = connection;
            account.SessionId = Guid.NewGuid().ToString("N");
            connection.State = account;
            return LoginStatus.Success;
        }

        private Message Logoff(LeafConnection connection, string name, string password)
        {
            var account = _terminals.FirstOrDefault(t => t.Name == name);
            if (account == null || account.Password != password)
            {
                return Error("Wrong account or password.");
            }

            if (account.Connection == connection)
            {
                account.Connection = null;
                account.SessionId = null;
            }

            return new LogoffResult { Status = LogoffStatus.Success };
        }

        private Message KeepRelatedInfo(string terminalName, Message request)
        {
            var account = _terminals.FirstOrDefault(t => t.Name == terminalName);
            if (account == null)
            {
                return Error($"Terminal {terminalName} does not exist.");
            }

            account.RelatedInfo = request;
            return CCR.OK;
        }

        private void OnDisconnected(LeafConnection connection)
        {
            lock (Sync)
            {
                foreach (var account in _terminals.Where(t => t.Connection == connection))
                {
                    account.Connection = null;
                }
            }
        }

        private static int LogType(DeviceLogMessage log)
        {
            return log.DeviceLogType is JsonElement e && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : Convert.ToInt32(log.DeviceLogType);
        }
    }
}
