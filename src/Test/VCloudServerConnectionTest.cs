/*
 * Tests the vCloud server connection and the US software version that the server requires. Execute
 * first runs CheckvCloudServerConnected under TimeoutExecute. That method opens a non-SSL
 * ClientLeaf to the configured host and port, sends a connection test request with the terminal
 * name and stores the required version from the reply. Only after that succeeds does
 * CheckCurrentUsMachineVersion compare the current version with it. The open Leaf is kept for
 * later items, which reach it through VCloudServiceTest.GetvCloudLeaf, until Close releases it.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Terminal;

namespace Alsaren.vCloud.Common.Terminal.Test
{
    public class VCloudServerConnectionTest : VCloudTestItem
    {
        private static readonly string vCloudServerConnectionTestError1 = "vCloudServerConnectionTestError1";
        private static readonly string vCloudServerConnectionTestError2 = "vCloudServerConnectionTestError2";
        /// <summary>
        /// Null when the version string given to VCloudServiceTest could not be parsed.
        /// </summary>
        private readonly Version _currentUsVersion;
        /// <summary>
        /// Filled by CheckvCloudServerConnected and read both by CheckCurrentUsMachineVersion and
        /// by the failure result, so the connection check must run first.
        /// </summary>
        private string _requiredUsVersion;

        public ClientLeaf Leaf { get; private set; }

        public VCloudServerConnectionTest(VCloudServiceTest vCloudServiceTest, Version currentUsVersion)
            : base("vCloudServerConnection", vCloudServiceTest)
        {
            _currentUsVersion = currentUsVersion;
        }

        public override VCloudServiceTestResult Execute()
        {
            var connectionResult = this.TimeoutExecute(CheckvCloudServerConnected);

            if (connectionResult == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(001)");
            }
            else if (connectionResult == VCloudSubItemTestStatus.Failed)
            {
                // A connection failure reports the port that was tried as the message parameter.
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, vCloudServerConnectionTestError1, VCloudServiceTest.VCloudPort);
            }

            // Check US software version
            var versionCheckResult = this.TimeoutExecute(CheckCurrentUsMachineVersion);

            if (versionCheckResult != VCloudSubItemTestStatus.Successful)
            {
                // _requiredUsVersion may still be empty when the version check timed out.
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, vCloudServerConnectionTestError2, _requiredUsVersion);
            }

            // OK
            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        /// <summary>
        /// Check whether the current US version is the required version.
        /// </summary>
        private VCloudSubItemTestStatus CheckCurrentUsMachineVersion()
        {
            Version requiredUsVersion;
            // When parsing fails, requiredUsVersion stays null. Comparing against null makes the
            // current version count as not older, so the check passes.
            if (!Version.TryParse(_requiredUsVersion, out requiredUsVersion))
            {
                Logger.WriteLineInfo("Can not parse required US software version");
            }

            // Example: current 2.3.0 against required 2.4 is older, so the check fails. Against
            // 2.3 it passes, because a missing build number counts as lower than 0.
            if (_currentUsVersion < requiredUsVersion)
            {
                return VCloudSubItemTestStatus.Failed;
            }
            return VCloudSubItemTestStatus.Successful;
        }

        private VCloudSubItemTestStatus CheckvCloudServerConnected()
        {
            // Reset at the start so that a value from an earlier run cannot be reused when this
            // run fails early.
            _requiredUsVersion = string.Empty;

            int vCloudPort = VCloudServiceTest.VCloudPort;
            string vCloudHost = VCloudServiceTest.VCloudHost;

            // Leaf is assigned before the online check. When the check succeeds, the leaf stays
            // open here and is closed later through Close.
            Leaf = new ClientLeaf(new LeafIdContext(), LeafMode.NoSSL, new TcpCreator(vCloudHost, vCloudPort));

            if (!Leaf.Online)
            {
                Leaf.Close();
                return VCloudSubItemTestStatus.Failed;
            }

            using (var message = MessagePool.GetMessage<TerminalConnectionTestRequest>())
            {
                message.TerminalName = VCloudServiceTest.TerminalName;
                var replyMsg = Leaf.Send(message);

                // A missing or unconvertible reply ends as Failed, and the Leaf stays open until
                // Close.
                if (replyMsg == null)
                {
                    return VCloudSubItemTestStatus.Failed;
                }

                var testResult = TerminalConnectionTestResult.Convert(replyMsg);
                if (testResult == null)
                {
                    return VCloudSubItemTestStatus.Failed;
                }
                _requiredUsVersion = testResult.RequriedUsVersion;
            }

            Logger.WriteLineInfo("vCloudServiceTest - Required US version is " + _requiredUsVersion);
            return VCloudSubItemTestStatus.Successful;
        }

        public void Close()
        {
            // Works before any run, when Leaf is null. Clearing it makes GetvCloudLeaf build a new
            // leaf afterwards.
            Leaf?.Close();
            Leaf = null;
        }
    }
}
