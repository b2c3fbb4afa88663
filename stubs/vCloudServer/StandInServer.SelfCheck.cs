// Stands in for the vCloud server's self-check answers: the required software version, the network kind, the live test URL, the data target URL and account checks.
using System;
using System.Linq;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using vCloud.Server.ServerProtocol.Live;

namespace vCloudServer
{
    public partial class StandInServer
    {
        /// <summary>
        /// The software version a terminal must have at least.
        /// </summary>
        public void SetRequiredSoftwareVersion(string version)
        {
            lock (Sync)
            {
                Data.Settings.RequiredSoftwareVersion = version;
            }
        }

        /// <summary>
        /// Whether the live service sits on a private network.
        /// </summary>
        public void SetPrivateNetwork(bool privateNetwork)
        {
            lock (Sync)
            {
                Data.Settings.PrivateNetwork = privateNetwork;
            }
        }

        partial void RegisterSelfCheck()
        {
            On<TerminalConnectionTestRequest>((connection, req) => new TerminalConnectionTestResult
            {
                RequriedUsVersion = Data.Settings.RequiredSoftwareVersion
            });

            On<TerminalConnectionTestRequest1>((connection, req) => new TerminalConnectionTestResult1
            {
                ServerNetWork = Data.Settings.PrivateNetwork ? ServerNetWork.PrivateNetwork : ServerNetWork.PublicNetwork
            });

            // The stand-in is also the live service and the storage server.
            On<GetLiveServiceTestUrlRequest>((connection, req) => new GetLiveServiceTestUrlResult { LiveServiceUrl = $"rtmp://{Host}:{Port}/live" });
            On<GetTerminalDataTargetUrlRequest>((connection, req) => new GetTerminalDataTargetUrlResult { ServerUrl = $"{Host}:{Port}" });

            On<AuthenticateAccountRequest>((connection, req) =>
            {
                var account = _terminals.FirstOrDefault(t => t.Name == req.Name);
                return new AuthenticateAccountResult
                {
                    Status = account == null ? AuthenticateStatus.WrongAccount
                        : account.Password != req.Password ? AuthenticateStatus.WrongPassword
                        : AuthenticateStatus.Success
                };
            });

            Command("required-version <version>   the software version the self-check requires", args => SetRequiredSoftwareVersion(args[0]));
            Command("network public|private   the network kind the self-check reports", args =>
            {
                if (!string.Equals(args[0], "public", StringComparison.OrdinalIgnoreCase) && !string.Equals(args[0], "private", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Give public or private.");
                }

                SetPrivateNetwork(string.Equals(args[0], "private", StringComparison.OrdinalIgnoreCase));
            });
        }
    }
}
