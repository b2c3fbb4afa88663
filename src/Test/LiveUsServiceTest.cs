/*
 * Checks whether the LiveUs push service can be used from this terminal, as one item of a service
 * test that returns a distinct code, from 301 to 307, for each failing step. Execute first asks
 * the server through CheckIsPublicNetwork which kind of network it is on and stores the answer in
 * _serverNetWork. On a public network it runs TestLivePush, which gets a room sign from the
 * server, starts a pusher made by the injected creator and waits for its state callback. Otherwise
 * CheckLiveServiceUrlAvailable stores a test URL in _liveUsServiceUrl, which the cross-platform
 * terminal's CheckPushData then probes. Each step reads fields that an earlier step set, so the
 * steps only work in the order Execute uses.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using vCloud.Server.ServerProtocol.Live;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Initializers;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Push.Configuration;
using Alsaren.vCloud.Common.Terminal.Upgraders;
using Alsaren.IUS.Common.Network;

namespace Alsaren.vCloud.Common.Terminal.Test
{
    public class LiveUsServiceTest : VCloudTestItem
    {
        object pushLocker;

        private string _liveUsServiceUrl;
        private ServerNetWork _serverNetWork;
        /// <summary>
        /// UpdateLiveState writes this field when the pusher reports a state, TestLivePush polls
        /// it, and the finally block of TestLivePush resets it.
        /// </summary>
        private LiveStates updateLiveState;
        /// <summary>
        /// The creator takes the numeric room id, the terminal id, the user sign, the resolution,
        /// the data source type and a state callback, and it returns the pusher that TestLivePush
        /// starts and stops.
        /// </summary>
        private Func<UInt32, String, String, ResolutionMode, PushDataSourceType, Action<LiveStates>, IPusher> _rtcPushCreator;
        private static readonly string LiveUsServiceTestError1 = "LiveUsServiceTestError1";
        private static readonly string LiveUsServiceTestError2 = "LiveUsServiceTestError2";
        private static readonly string LiveUsServiceTestError3 = "LiveUsServiceTestError3";
        /// <summary>
        /// 智能推送是否可用
        /// </summary>
        public bool IsEnable
        {
            get
            {
                // The flag is read from VCloudServiceTest on every access, so a change to it takes
                // effect on the next Execute.
                return VCloudServiceTest.EnableLiveUsService;
            }
        }

        public LiveUsServiceTest(VCloudServiceTest vCloudServiceTest, Func<UInt32, String, String, ResolutionMode, PushDataSourceType, Action<LiveStates>, IPusher> pushCreator)
          : base("LiveUsService", vCloudServiceTest)
        {
            _rtcPushCreator = pushCreator;
        }

        public override VCloudServiceTestResult Execute()
        {
            // When the service is disabled, the item reports CanSkipped with code 301 and runs no
            // network request.
            if (!IsEnable)
            {
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.CanSkipped, LiveUsServiceTestError1, "(301)");
            }

            // 检测网络类型
            var checkIsPublicNetworkStatus = this.TimeoutExecute(CheckIsPublicNetwork, 5000);
            // Only a timeout stops here. A Failed status falls through with _serverNetWork
            // unchanged, which then selects the branch below.
            if (checkIsPublicNetworkStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, VCloudTestItem.TimeoutError, "(302)");
            }

            // Only a public network gets a real push attempt; every other value of _serverNetWork
            // takes the URL lookup and CheckPushData path.
            if (_serverNetWork == ServerNetWork.PublicNetwork)
            {
                // 测试推送
                var checkPushDataStatus = this.TimeoutExecute(TestLivePush, 10000);
                // The push test gets 10000 ms, twice the limit of the lookups, because it waits
                // for the server reply and then up to about two seconds for the pusher state.
                if (checkPushDataStatus == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, VCloudTestItem.TimeoutError, "(303)");
                }
                if (checkPushDataStatus == VCloudSubItemTestStatus.Failed)
                {
                    return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, LiveUsServiceTestError2, "(304)");
                }
            }
            else
            {
                // 测试地址
                var checkHostsAvailableStatus = this.TimeoutExecute(CheckLiveServiceUrlAvailable, 5000);
                if (checkHostsAvailableStatus == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, VCloudTestItem.TimeoutError, "(305)");
                }

                if (checkHostsAvailableStatus == VCloudSubItemTestStatus.Failed)
                {
                    return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, LiveUsServiceTestError2, "(306)");
                }

                // 连通性测试
                var checkPushDataStatus = this.TimeoutExecute(CrossPlatformHelper.Instance.CrossPlatformTerminal.CheckPushData, _liveUsServiceUrl, 10000);
                // The probe is given _liveUsServiceUrl, which CheckLiveServiceUrlAvailable has
                // just filled, with a 10000 ms limit.
                if (checkPushDataStatus == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, VCloudTestItem.TimeoutError, "(307)");
                }

                if (checkPushDataStatus == VCloudSubItemTestStatus.Failed)
                {
                    if (String.IsNullOrEmpty(_liveUsServiceUrl))
                    {
                        Logger.WriteLineError("No live US service URL");
                    }
                    var uri = new Uri(_liveUsServiceUrl);
                    // Uri.Port gives the scheme's default port when the URL names none, and -1
                    // only when the scheme has no default, which is the case that falls back to
                    // DefaultPushPort. The port number then goes into the result in place of a
                    // code string.
                    int port = uri.Port;
                    if (port <= 0)
                    {
                        port = DefaultCrossPlatformTerminal.DefaultPushPort;
                    }
                    return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestFailed, LiveUsServiceTestError3, port);
                }
            }
            // This result is reached when all the steps on the chosen branch succeed.
            return new VCloudServiceTestResult(this.Id, VCloudTestItemStatus.TestDone);
        }

        VCloudSubItemTestStatus TestLivePush()
        {
            IPusher pusher = null;
            // The state is set before the pusher starts, so the wait loop below can tell when the
            // callback has reported any other state.
            updateLiveState = LiveStates.PushInitianlizeStarted;
            try
            {
                Logger.WriteLineInfo("LiveUsServiceTest -TestLivePush begin");
                // The lock is taken on the shared configuration singleton, so this test never runs
                // alongside other code that locks the same object. A push already in progress
                // counts as success without a second pusher being started.
                lock (CombineSmartPushConfiguration.Instance)
                {
                    Logger.WriteLineInfo("LiveUsServiceTest - TestLivePush start");

                    if (CombineSmartPushConfiguration.Instance.PushStatus == LivePushStatus.Pushing)
                    {
                        Logger.WriteLineInfo("LiveUsServiceTest -  VCloudSubItemTestStatus.Successful");
                        return VCloudSubItemTestStatus.Successful;
                    }

                    var testPushLogPath = "D:\\vinnologs";

                    var terminalName = this.VCloudServiceTest.TerminalName;

                    var userSign = string.Empty;

                    var leaf = VCloudServiceTest.GetvCloudLeaf();


                    // A fresh GUID serves both as the room id sent to the server and as the
                    // terminal id, so each run asks the server for a new room.
                    var roomId = Guid.NewGuid().ToString();

                    var terminalId = roomId;

                    var pushConfiguration = TestLivePushConfiguration.Instance;

                    pushConfiguration.Initianlize(testPushLogPath);


                    using (var msg = MessagePool.GetMessage<GetLiveRoomSignRequest>())
                    {
                        msg.RoomId = terminalId;
                        // The server gets up to 10000 ms to answer, and a null converted result is
                        // reported as a failure in the else branch.
                        var result = GetLiveRoomSignResult.Convert(leaf.Send(msg, 10000));

                        if (result != null)
                        {
                            userSign = result.UserSign;

                            pushConfiguration.AppId = result.AppId;

                            var integerRoomId = result.IntegerRoomId;

                            // The configuration's RoomId takes the server's integer room id, while
                            // TerminalId keeps the GUID string.
                            pushConfiguration.RoomId = (UInt32)integerRoomId;

                            pushConfiguration.TerminalId = roomId;

                            pushConfiguration.UserSign = userSign;

                            CombineSmartPushConfiguration.Instance.IsPushOnce = true;

                            // UpdateLiveState is passed as the callback, so every state the pusher
                            // reports lands in updateLiveState.
                            pusher = _rtcPushCreator((UInt32)integerRoomId, terminalId, userSign, pushConfiguration.Resolution,
                            pushConfiguration.PushDataSourceType, UpdateLiveState);

                            pusher.Start(TestLivePushConfiguration.Instance);

                            var index = 0;

                            // The loop waits at most 10 times 200 ms, about two seconds, for the
                            // state to leave PushInitianlizeStarted, and the pusher is stopped
                            // afterwards either way.
                            while (updateLiveState == LiveStates.PushInitianlizeStarted && index < 10)
                            {
                                index ++;
                                Thread.Sleep(200);
                            }
                            pusher.Stop();

                            // Only PushUserQuited counts as success, and any other state,
                            // including the starting state if nothing was reported, is a failure.
                            // The check runs after Stop, so it reads whatever the callback had set
                            // by then.
                            if (updateLiveState == LiveStates.PushUserQuited)
                            {
                                Logger.WriteLineInfo(string.Format("LiveUsServiceTest: TestLivePush  Successful, LiveState:{0}", updateLiveState));
                                return VCloudSubItemTestStatus.Successful;
                            }

                            Logger.WriteLineWarn(string.Format("LiveUsServiceTest: TestLivePush  failed, LiveState:{0}", updateLiveState));
                            return VCloudSubItemTestStatus.Failed;
                        }
                        else
                        {
                            Logger.WriteLineWarn("LiveUsServiceTest: TestLivePush convert message failed");
                            return VCloudSubItemTestStatus.Failed;
                        }
                    }
                }
            }

            catch (System.Exception ex)
            {
                Logger.WriteLineError(string.Format("LiveUsServiceTest: TestLivePush  failed，ex:{0}", ex));
                return VCloudSubItemTestStatus.Failed;
            }
            finally
            {
                // The state is reset here so the next run starts from PushInitianlizeStarted even
                // after an exception or an early return.
                pusher = null;
                updateLiveState = LiveStates.PushInitianlizeStarted;
            }
        }

        VCloudSubItemTestStatus CheckLiveServiceUrlAvailable()
        {
            // The URL is cleared first, so a failed lookup never leaves the URL from an earlier
            // run for Execute to pass to CheckPushData.
            _liveUsServiceUrl = String.Empty;
            string url = string.Empty;
            var leaf = VCloudServiceTest.GetvCloudLeaf();
            using (var msg = MessagePool.GetMessage<GetLiveServiceTestUrlRequest>())
            {
                msg.TerminalName = this.VCloudServiceTest.TerminalName;
                var message = leaf.Send(msg, 10000);

                GetLiveServiceTestUrlResult result = GetLiveServiceTestUrlResult.Convert(message);
                if (result != null)
                {
                    url = result.LiveServiceUrl;
                }
                // A null result and an empty URL both count as failure, and _liveUsServiceUrl then
                // stays empty.
                if (string.IsNullOrEmpty(url))
                {
                    return VCloudSubItemTestStatus.Failed;
                }
                _liveUsServiceUrl = url;
            }
            return VCloudSubItemTestStatus.Successful;
        }
        VCloudSubItemTestStatus CheckIsPublicNetwork()
        {
            var leaf = this.VCloudServiceTest.GetvCloudLeaf();
            using (var msg = MessagePool.GetMessage<TerminalConnectionTestRequest1>())
            {
                msg.TerminalName = this.VCloudServiceTest.TerminalName;
                var message = leaf.Send(msg, 10000);

                TerminalConnectionTestResult1 result = TerminalConnectionTestResult1.Convert(message);
                if (result != null)
                {
                    // This is the value Execute reads to choose between the push test and the URL
                    // probe; a null result leaves the field as it was and reports Failed.
                    _serverNetWork = result.ServerNetWork;
                    return VCloudSubItemTestStatus.Successful;
                }
            }
            return VCloudSubItemTestStatus.Failed;
        }
        /// <summary>
        /// The pusher calls this with each new state, and the value it stores is what TestLivePush
        /// polls and then checks.
        /// </summary>
        private void UpdateLiveState(LiveStates liveState)
        {
            updateLiveState = liveState;
        }
    }
}
