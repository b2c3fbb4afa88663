/*
 * Runs a fixed list of vCloud test items in order: network status, server connection, remedical
 * service and live US service. Each item reads the run's settings and the shared connection back
 * from this object. RunTest walks the list and leaves out items that are already done or skipped.
 * It raises TestStatusChanged before and after each item and stops at the first failed or
 * skippable one. Execute and Retry reset every status, while Skip marks the current item skipped
 * and continues from there.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Push.Configuration;
using Alsaren.vCloud.Protocol.Infrastructures;
using System.IO;

namespace Alsaren.vCloud.Common.Terminal.Test
{
    public class VCloudServiceTest
    {
        private readonly VCloudServerConnectionTest _cloudServerConnectionTest;
        private VCloudTestItem _currentTestItem;

        public event EventHandler<VCloudServiceTestResult> TestStatusChanged;

        /// <summary>
        /// Static, so the value set by the most recently constructed instance applies to every
        /// item. It falls back to the application base directory when no folder is given.
        /// </summary>
        internal static string WorkingFolder { get; private set; }

        public IReadOnlyList<VCloudTestItem> Items { get; }

        public bool EnableRemedicalService { get; private set; }

        public bool EnableLiveUsService { get; private set; }

        public string TerminalName { get; private set; }

        public string VCloudHost { get; private set; }

        public int VCloudPort { get; private set; }

        public bool LivePushing { get; private set; }

        public ILiveVideo LiveVideo { get; private set; }

        public VCloudServiceTest(string currentUsVersion, string workingFolder,
            Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, IPusher> pushCreator)
        {
            // Stays null when parsing fails and is passed on that way to the connection test.
            Version currentUsSWVersion = null;
            if (!Version.TryParse(currentUsVersion, out currentUsSWVersion))
            {
                Logger.WriteLineError("Can not parse current US software version");
            }

            _cloudServerConnectionTest = new VCloudServerConnectionTest(this, currentUsSWVersion);
            Items = new List<VCloudTestItem>()
            {
                new NetworkStatusTest(this),
                _cloudServerConnectionTest,
                new RemedicalServiceTest(this),
                new LiveUsServiceTest(this, pushCreator)
            };

            if (!string.IsNullOrEmpty(workingFolder))
            {
                WorkingFolder = workingFolder;
            }
            else
            {
                WorkingFolder = AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Settings are stored on the instance before the run, because the items read them back
        /// through VCloudServiceTest while they run. Every status is reset, so a new run tests all
        /// items.
        /// </summary>
        public void Execute(CancellationTokenSource cancelTokenSource, string vCloudHost, int vCloudPort, bool enableRemedicalService,
            bool enableLiveUsService, bool livePushing, ILiveVideo liveVideo = null, string terminalName = null)
        {
            VCloudHost = vCloudHost;
            VCloudPort = vCloudPort;
            EnableRemedicalService = enableRemedicalService;
            EnableLiveUsService = enableLiveUsService;
            // Null becomes empty, so the connection test request never carries a null name.
            TerminalName = terminalName ?? string.Empty;
            LivePushing = livePushing;
            LiveVideo = liveVideo;
            Logger.WriteLineInfo("vCloudServiceTest - Execute vCloud server test");
            foreach (var item in Items)
            {
                item.Status = VCloudTestItemStatus.None;
            }

            RunTest(cancelTokenSource);
        }
        
        public void Retry(CancellationTokenSource cancelTokenSource)
        {
            // The connection is closed before the rerun, so the connection item opens a fresh
            // leaf.
            _cloudServerConnectionTest.Close();

            Logger.WriteLineInfo("vCloudServiceTest - Retry vCloud server test");
            foreach (var item in Items)
            {
                item.Status = VCloudTestItemStatus.None;
            }

            RunTest(cancelTokenSource);
        }

        public void Skip(CancellationTokenSource cancelTokenSource)
        {
            _cloudServerConnectionTest.Close();
            Logger.WriteLineInfo("vCloudServiceTest - Skip current vCloud server test item");

            // Example: if the remedical item returned CanSkipped and stopped the run, Skip marks
            // it Skipped and RunTest resumes with the live US item. Earlier items marked TestDone
            // are left alone, and since the connection was just closed, later items get a new leaf
            // from GetvCloudLeaf.
            if (_currentTestItem != null)
            {
                _currentTestItem.Status = VCloudTestItemStatus.Skipped;
            }

            RunTest(cancelTokenSource);
        }

        public void Close()
        {
            _cloudServerConnectionTest.Close();
        }

        private void RunTest(CancellationTokenSource cancelTokenSource)
        {
            // Cancellation is checked before the loop and before and after each item, so once it
            // is requested no new item starts and no further status is raised.
            if (cancelTokenSource.IsCancellationRequested)
            {
                return;
            }

            foreach (var item in Items)
            {
                if (item.Status == VCloudTestItemStatus.TestDone || item.Status == VCloudTestItemStatus.Skipped)
                {
                    continue;
                }

                if (cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }
                _currentTestItem = item;
                OnTestStatusChanged(new VCloudServiceTestResult(item.Id, VCloudTestItemStatus.TestBeginned));
                VCloudServiceTestResult result = item.Execute();
                item.Status = result.Status;
                OnTestStatusChanged(result);
                if (cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }
                // Both a failure and a skippable result stop the walk with that status kept. Retry
                // then reruns everything, and Skip moves past the item.
                if (item.Status == VCloudTestItemStatus.TestFailed)
                {
                    break;
                }
                if (item.Status == VCloudTestItemStatus.CanSkipped)
                {
                    break;
                }
                if (cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }
            }

            // Reached after a full walk or a break, and releases the leaf the other items shared
            // during this run.
            _cloudServerConnectionTest.Close();
        }

        public ClientLeaf GetvCloudLeaf()
        {
            // Returns the connection item's open leaf when there is one. Otherwise it builds a new
            // non-SSL leaf from the stored host and port on each call.
            return _cloudServerConnectionTest.Leaf ?? new ClientLeaf(new LeafIdContext(), LeafMode.NoSSL,
                       new IUS.Common.Network.Tcp.TcpCreator(VCloudHost, VCloudPort));
        }

        protected virtual void OnTestStatusChanged(VCloudServiceTestResult e)
        {
            TestStatusChanged?.Invoke(this, e);
        }
    }
}
