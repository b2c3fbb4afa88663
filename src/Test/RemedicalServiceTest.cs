/*
 * Checks the remedical service in two steps, each run through TimeoutExecute. First it asks the
 * vCloud server for the terminal data target URL and builds a TCP creator for it. Then it uploads
 * a small test file to the remedical storage the server describes. The connection comes from
 * VCloudServiceTest.GetvCloudLeaf, and storage info is fetched once and cached under a lock shared
 * with the finalizer.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;

namespace Alsaren.vCloud.Common.Terminal.Test
{
    public class RemedicalServiceTest : VCloudTestItem
    {
        private static readonly string RemedicalServiceTestError1 = "RemedicalServiceTestError1";
        private static readonly string RemedicalServiceTestError2 = "RemedicalServiceTestError2";
        private static readonly string RemedicalServiceTestError3 = "RemedicalServiceTestError3";

        private ITcpCreator _tcpCreator = null;
        private int _port = 0;
        private StorageInfo _terminalStorageInfo = null;
        private Object _terminalStorageInfoLocker = new Object();

        /// <summary>
        /// Reads the flag that VCloudServiceTest.Execute stores for the current run; when it is
        /// false, the whole item returns CanSkipped with code (201).
        /// </summary>
        public bool IsEnable
        {
            get { return VCloudServiceTest.EnableRemedicalService; }
        }

        public RemedicalServiceTest(VCloudServiceTest vCloudServiceTest)
            : base("RemedicalService", vCloudServiceTest)
        {

        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, so it takes the same lock that
        /// GetRemedicalStorageInfo uses before dropping the cached storage info.
        /// </summary>
        ~RemedicalServiceTest()
        {
            lock (_terminalStorageInfoLocker)
            {
                _terminalStorageInfo = null;
            }
        }

        public override VCloudServiceTestResult Execute()
        {
            if (!IsEnable)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.CanSkipped, RemedicalServiceTestError1, "(201)");
            }

            // The URL check must come first because it sets _port, which a storage failure below
            // reports as its message parameter.
            VCloudSubItemTestStatus result = this.TimeoutExecute(CheckRemedicalServiceUrl);
            if (result == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(202)");
            }
            else if (result == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, RemedicalServiceTestError2, "(203)");
            }

            result = this.TimeoutExecute(CheckRemedicalStorageServer);
            if (result == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(204)");
            }
            else if (result == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, RemedicalServiceTestError3, _port);
            }

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone);
        }

        private VCloudSubItemTestStatus CheckRemedicalStorageServer()
        {
            // The file goes into the shared working folder, and WriteAllText replaces any copy
            // left by an earlier run.
            var filePath = Path.Combine(VCloudServiceTest.WorkingFolder, "RemedicalTest");
            File.WriteAllText(filePath, "Just test for remedical storage!");

            // Success is judged only by the returned object key, so a null or empty key counts as
            // Failed.
            var objKey = UploadHelper.UploadFile(GetRemedicalStorageInfo(), filePath, "");
            if (string.IsNullOrEmpty(objKey))
            {
                return VCloudSubItemTestStatus.Failed;
            }

            return VCloudSubItemTestStatus.Successful;

        }

        VCloudSubItemTestStatus CheckRemedicalServiceUrl()
        {
            // Cleared first so that a failed check leaves no creator from an earlier run.
            _tcpCreator = null;
            string remedicalServerUrl = string.Empty;
            ClientLeaf leaf = VCloudServiceTest.GetvCloudLeaf();
            using (var msg = MessagePool.GetMessage<GetTerminalDataTargetUrlRequest>())
            {
                // A reply that does not convert to GetTerminalDataTargetUrlResult leaves the URL
                // empty, which is reported as Failed below.
                var result = GetTerminalDataTargetUrlResult.Convert(leaf.Send(msg));
                if (result != null)
                {
                    remedicalServerUrl = result.ServerUrl;
                }
            }

            if (string.IsNullOrEmpty(remedicalServerUrl))
            {
                return VCloudSubItemTestStatus.Failed;
            }

            var addrPort = remedicalServerUrl.Split(':');
            _port = 80;
            if (addrPort.Length == 2)
            {
                _port = int.Parse(addrPort[1]);
            }
            var addr = addrPort[0];

            TcpCreator tcpCreator = null;
            // Constructor errors are logged here instead of thrown, so they end as Failed without
            // reaching TimeoutExecute's handler.
            try
            {
                tcpCreator = new TcpCreator(addr, _port);
            }
            catch (Exception ex)
            {
                Logger.WriteLineInfo($"RemedicalSericeTest - TcpCreator ex:{ex}");
            }

            if (tcpCreator == null)
            {
                return VCloudSubItemTestStatus.Failed;
            }

            _tcpCreator = tcpCreator;
            return VCloudSubItemTestStatus.Successful;
        }

        private StorageInfo GetRemedicalStorageInfo()
        {
            // The lock makes concurrent callers wait, so the server is asked only once. A reply
            // that does not convert leaves the cache null, so the next call asks again.
            lock (_terminalStorageInfoLocker)
            {
                if (_terminalStorageInfo == null)
                {
                    using (var msg = MessagePool.GetMessage<GetRemedicalStorageInfoRequest>())
                    {
                        var result = GetServiceStorageInfoResult.Convert(VCloudServiceTest.GetvCloudLeaf().Send(msg));
                        if (result != null)
                        {
                            _terminalStorageInfo = new StorageInfo()
                            {
                                Url = result.StorageServerUrl,
                                StorageType = result.StorageType,
                                Config = result.Config
                            };

                            // Node mapping is set up only when new info is cached, not on every
                            // call.
                            Alsaren.vCloud.Common.Storage.ObjectStorageInfo.NodeMapping.NodeMappingInilization(
                                _terminalStorageInfo.StorageNodeItems);
                        }
                    }
                }
                return _terminalStorageInfo;
            }
        }
    }
}
