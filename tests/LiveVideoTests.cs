/*
 * Tests the live video feature of a connected terminal against the in-process server, with
 * FakePusher taking the place of the device pushers. LiveFixture resets the shared
 * CombineSmartPushConfiguration singleton and sets the server's live protocol. It then connects a
 * terminal whose LiveVideoInfo factories create FakePushers and queue them in Pushers. Tests drive
 * starts, stops, push-stream commands and camera settings from either side. They then use Wait,
 * which asserts that TestServer.Until saw its condition, to observe pushers, server account data
 * and room state that change asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Push.Configuration;
using vCloudServer;
using Xunit;
using static Alsaren.vCloud.Common.Terminal.Tests.LiveFixture;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    /// <summary>
    /// A device's pusher: it records calls and reports its states through the callback it got.
    /// </summary>
    internal sealed class FakePusher : IPusher
    {
        /// <summary>
        /// ForLive is true only when a callback was supplied.
        /// </summary>
        private readonly Action<LiveStates> _report;
        public readonly LiveProtocol Protocol;
        public readonly uint RoomId;
        /// <summary>
        /// Updated with Interlocked because the feature calls Start and Stop on its own threads
        /// while the tests read the counts.
        /// </summary>
        public int Starts, Stops;
        public bool? Mute;
        public string SpeedTest;
        /// <summary>
        /// Tests may replace this to make Stop report a state other than Stopped.
        /// </summary>
        public LiveStates StopState = LiveStates.Stopped;

        public FakePusher(LiveProtocol protocol, uint roomId, Action<LiveStates> report) => (Protocol, RoomId, _report) = (protocol, roomId, report);

        public bool ForLive => _report != null;
        /// <summary>
        /// Fixed sizes, which later reach the server as a 1280x720 terminal and a 640x480 camera.
        /// </summary>
        public int TerminalWidth => 1280;
        public int TerminalHeight => 720;
        public int CameraWidth => 640;
        public int CameraHeight => 480;
        public event EventHandler<VideoFrameData> PreviewCameraCapured;
        /// <summary>
        /// Start and Stop always return true and report Pushing or StopState through the callback.
        /// </summary>
        public bool Start(CombineSmartPushConfiguration configuration) => Report(ref Starts, LiveStates.Pushing);
        public bool Stop() => Report(ref Stops, StopState);
        /// <summary>
        /// Lets a test raise PreviewCameraCapured with a frame of its choosing.
        /// </summary>
        public void Capture(VideoFrameData frame) => PreviewCameraCapured?.Invoke(this, frame);
        public void UpdateResolution(CombineSmartPushConfiguration configuration) { }
        public void SetMute(bool isMute) => Mute = isMute;
        public void SetPreviewCamera(bool isShowPreview) { }
        /// <summary>
        /// Records the three arguments joined by '|'. The assigned string is never null, so the
        /// call always returns true.
        /// </summary>
        public bool StartSpeedTest(uint appId, string userid, string userSign) => (SpeedTest = $"{appId}|{userid}|{userSign}") != null;
        public void StopSpeedTest() { }

        private bool Report(ref int count, LiveStates state)
        {
            Interlocked.Increment(ref count);
            _report?.Invoke(state);
            return true;
        }
    }

    /// <summary>
    /// The stand-in and a logged-in terminal with the live video feature and fake pushers.
    /// </summary>
    internal sealed class LiveFixture : IDisposable
    {
        public const string Name = "live-01";
        public readonly TestServer Server = new TestServer();
        /// <summary>
        /// Holds every pusher either factory creates, in creation order. After a reconnect, older
        /// pushers stay in the queue next to the new ones.
        /// </summary>
        public readonly ConcurrentQueue<FakePusher> Pushers = new ConcurrentQueue<FakePusher>();
        public IvCloudTerminal Terminal;
        public ILiveVideo Live;

        public LiveFixture(LiveProtocol protocol = LiveProtocol.RTC)
        {
            // The push settings are one static instance; each test starts from a stopped push.
            Config.SetPushStatus(LivePushStatus.Stopped);
            Config.ShouldPushData = Config.IsPushOnce = Config.ShowPreviewImage = false;
            Config.PushUrl = Config.LiveServiceUrl = string.Empty;
            // Set before Connect, so the lives this server starts use the protocol a test asks
            // for.
            S.LiveProtocol = protocol;
            Connect();
        }

        public StandInServer S => Server.Server;
        public TerminalAccount Account => S.FindTerminal(Name);
        public LiveRoom Room => S.FindLive(Name);
        public CombineSmartPushConfiguration Config => CombineSmartPushConfiguration.Instance;

        public void Connect()
        {
            // The first factory builds RTC pushers that keep the room id. The second builds RTMP
            // pushers with room 0. Both add their pusher to Pushers before returning it.
            var info = new LiveVideoInfo(
                (room, terminal, sign, resolution, source, report) => Add(new FakePusher(LiveProtocol.RTC, room, report)),
                report => Add(new FakePusher(LiveProtocol.Rtmp, 0, report)));
            Terminal = Server.Builder(Name).AddFeature(TerminalFeatureType.LiveVideo).UseLiveVideoInfo(info).Connect();
            Live = Terminal.GetFeature<ILiveVideo>(TerminalFeatureType.LiveVideo);
        }

        // Waits for the sizes at the server, after which the report's retry check is over.
        public void EnableLive(bool camera = true)
        {
            // Screen on, at P720. Only the camera flag varies between calls.
            Live.ChangeCameraSettings(camera, "cam", "mic", false, ResolutionMode.P720, true, false);
            Wait(() => Account.RelatedInfo is UpdateTerminalRelatedInfoRequest4);
        }

        /// <summary>
        /// The most recently created pusher for a live of this protocol that has been started, or
        /// null if there is none yet.
        /// </summary>
        public FakePusher LivePusher(LiveProtocol protocol) => Pushers.LastOrDefault(p => p.ForLive && p.Protocol == protocol && p.Starts > 0);

        public static void Wait(Func<bool> condition)
        {
            Assert.True(TestServer.Until(condition));
        }

        private FakePusher Add(FakePusher pusher)
        {
            Pushers.Enqueue(pusher);
            return pusher;
        }

        public void Dispose()
        {
            Terminal?.Dispose();
            Server.Dispose();
        }
    }

    public class LiveVideoTests
    {
        [Theory]
        [InlineData(LiveProtocol.RTC)]
        [InlineData(LiveProtocol.Rtmp)]
        public void StartNoticeStartsThePusherOfItsProtocolAndCloseNoticeStopsIt(LiveProtocol protocol)
        {
            using (var f = new LiveFixture(protocol))
            {
                f.EnableLive();
                // StartLive returns the room. With RTC the pusher must receive its room id; with
                // RTMP the config takes the room's push URL.
                var room = f.S.StartLive(Name);

                // The wait also requires at least one room heartbeat before the assertions run.
                Wait(() => f.LivePusher(protocol) != null && f.S.GetLiveState(Name) == LiveStates.Pushing && f.Room.Heartbeats > 0);
                var pusher = f.LivePusher(protocol);
                Assert.Equal(protocol == LiveProtocol.RTC ? (uint)room.RoomId : 0, pusher.RoomId);
                // With RTC the config keeps the empty PushUrl that the fixture set.
                Assert.Equal(room.PushUrl, protocol == LiveProtocol.Rtmp ? f.Config.PushUrl : string.Empty);
                Assert.True(f.Live.IsPushOnce);
                Assert.Equal(protocol == LiveProtocol.RTC, f.Live.GetIsLiveRtcProtocol());

                f.S.StopLive(Name);
                // The close notice stops the same pusher exactly once, does not start it again,
                // and clears ShouldPushData.
                Wait(() => pusher.Stops == 1);
                Assert.Equal(1, pusher.Starts);
                Assert.False(f.Config.ShouldPushData);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RtcNoticesRaiseRtcLiveVideoRequestdAndJoinsReachTheServerWhateverAutoProcess(bool autoProcess)
        {
            using (var f = new LiveFixture())
            {
                var events = new BlockingCollection<RtcLiveEventArgs>();
                f.Live.RtcLiveVideoRequestd += (s, e) => events.Add(e);
                f.Live.AutoProcess = autoProcess;
                f.EnableLive();

                var room = f.S.StartLive(Name);
                // TryTake with 5000 limits each wait for a notice.
                Assert.True(events.TryTake(out var started, 5000));
                Assert.Equal((room.RoomId.ToString(), room.UserSign, LiveVideoCommandType.Start), (started.RoomId, started.UserSign, started.CommandType));
                // The join reaches the server as a subscriber whatever AutoProcess is. A pusher is
                // started only when AutoProcess is on.
                f.Live.NotifyServerJoinRoomSuccess(started.RoomId, "doctor-01", AccountType.Doctor);
                Assert.Equal(new[] { "doctor-01" }, f.Room.Subscribers);
                Assert.Equal(autoProcess, f.LivePusher(LiveProtocol.RTC) != null);

                f.S.StopLive(Name);
                Assert.True(events.TryTake(out var stopped, 5000));
                Assert.Equal((started.RoomId, started.UserSign, LiveVideoCommandType.Stop), (stopped.RoomId, stopped.UserSign, stopped.CommandType));
                // The stop notice repeats the room and signature of the start, and stops the
                // pusher only if AutoProcess had started one.
                Assert.Equal(autoProcess ? 1 : 0, f.LivePusher(LiveProtocol.RTC)?.Stops ?? 0);
            }
        }

        [Fact]
        public void ChangeCameraSettingsSetsThePushTellsTheServerAndPassesPreviewFrames()
        {
            using (var f = new LiveFixture())
            {
                var frames = new BlockingCollection<VideoFrameData>();
                f.Live.PreviewCameraCapured += (s, e) => frames.Add(e);
                f.Live.ChangeCameraSettings(true, "cam-1", "mic-1", true, ResolutionMode.P720, true, false, "SN-1");

                Assert.Equal(("cam-1", "mic-1", ResolutionMode.P720, false, true),
                    (f.Config.CameraId, f.Config.AudioDevicePath, f.Config.CameraResolution, f.Config.IsMute, f.Config.ShowPreviewImage));
                // The server's account is polled because the related info arrives asynchronously.
                // Its sizes are the fixed FakePusher values, plus the serial number passed in.
                Wait(() => f.Account.TerminalLiveEnabled && f.Account.CameraLiveEnabled && f.Account.RelatedInfo is UpdateTerminalRelatedInfoRequest4);
                var info = (UpdateTerminalRelatedInfoRequest4)f.Account.RelatedInfo;
                Assert.Equal((1280, 720, 640, 480, "SN-1"), (info.TerminalWidth, info.TerminalHeight, info.CameraWidth, info.CameraHeight, info.SerialNumber));

                // Preview without a live starts a preview-only pusher, whose frames are passed on.
                Wait(() => f.LivePusher(LiveProtocol.RTC) != null);
                var preview = f.LivePusher(LiveProtocol.RTC);
                var frame = new VideoFrameData();
                preview.Capture(frame);
                Assert.True(frames.TryTake(out var passed, 5000) && passed == frame);

                // Changing only the last flag mutes the preview pusher that already exists.
                f.Live.ChangeCameraSettings(true, "cam-1", "mic-1", true, ResolutionMode.P720, true, true);
                Assert.True(preview.Mute);
            }
        }

        [Theory]
        [InlineData(true, true, PushMode.All, PushDataSourceType.ScreenAndCammera)]
        [InlineData(false, true, PushMode.Screen, PushDataSourceType.Screen)]
        [InlineData(true, false, PushMode.Screen, PushDataSourceType.Camera)]
        [InlineData(false, false, PushMode.Screen, PushDataSourceType.Camera)]
        public void ChangeCameraSettingsTakesModeSourceMuteAndPreviewFromTheFlags(bool camera, bool screen, PushMode mode, PushDataSourceType source)
        {
            using (var f = new LiveFixture())
            {
                // Preset to Screen, so the rows show Mode changing to All only when both camera
                // and screen are on.
                f.Config.Mode = PushMode.Screen;
                f.Live.ChangeCameraSettings(camera, "cam", "mic", true, ResolutionMode.Auto, screen, false);

                Assert.Equal((mode, source, !camera, camera && screen), (f.Config.Mode, f.Config.PushDataSourceType, f.Config.IsMute, f.Config.ShowPreviewImage));
            }
        }

        [Theory]
        [InlineData(false, true, true, false, true)]
        [InlineData(true, false, true, false, true)]
        [InlineData(true, true, false, false, true)]
        [InlineData(true, true, true, true, true)]
        [InlineData(true, true, true, false, false)]
        public void ChangeCameraSettingsStopsTheLiveOnlyWhenTheLayoutOrResolutionChanges(bool cameraBefore, bool camera, bool screen, bool resolutionChanged, bool stops)
        {
            using (var f = new LiveFixture())
            {
                // Only the last row keeps pushing: same camera, screen on and no resolution
                // change. Toggling the camera, turning the screen off or a resolution change stops
                // the pusher once and sets the status back to Stopped.
                f.EnableLive(cameraBefore);
                f.S.StartLive(Name);
                Wait(() => f.LivePusher(LiveProtocol.RTC) != null && f.Config.PushStatus == LivePushStatus.Pushing);

                f.Live.ChangeCameraSettings(camera, "cam", "mic", false, ResolutionMode.P720, screen, false, resolutionChanged: resolutionChanged);

                Assert.Equal(stops ? 1 : 0, f.LivePusher(LiveProtocol.RTC).Stops);
                Assert.Equal(stops ? LivePushStatus.Stopped : LivePushStatus.Pushing, f.Config.PushStatus);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RetryAfterReconnectResumesThePushOnlyWhileTheRoomIsOpen(bool roomOpen)
        {
            using (var f = new LiveFixture(LiveProtocol.Rtmp))
            {
                f.EnableLive();
                f.S.StartLive(Name);
                Wait(() => f.LivePusher(LiveProtocol.Rtmp) != null && f.Config.PushStatus == LivePushStatus.Pushing);
                var first = f.LivePusher(LiveProtocol.Rtmp);
                // Disposing the terminal drops its connection. The server keeps the room open
                // unless the test stops it next.
                f.Terminal.Dispose();
                if (!roomOpen)
                {
                    f.S.StopLive(Name);
                }

                f.Connect();
                // Sizes are reported again after reconnecting; that report is what triggers the
                // retry check.
                f.EnableLive();

                if (roomOpen)
                {
                    // An open room resumes with a newly created pusher, told apart from the first
                    // by reference.
                    Wait(() => f.LivePusher(LiveProtocol.Rtmp) != first && f.S.GetLiveState(Name) == LiveStates.Pushing);
                }
                else
                {
                    // A closed room clears the push URL, and no new pusher is started.
                    Wait(() => f.Config.PushUrl == string.Empty);
                    Assert.Same(first, f.LivePusher(LiveProtocol.Rtmp));
                }
            }
        }

        [Fact]
        public void StartSpeedTestSignsARoomOnRtcPassesOtherProtocolsAndReportsTheProtocol()
        {
            using (var f = new LiveFixture(LiveProtocol.Rtmp))
            {
                var changes = new BlockingCollection<bool>();
                f.Live.LiveProtocolChanged += (s, isRtc) => changes.Add(isRtc);

                // Under RTMP the speed test succeeds without asking any pusher to test, and
                // reports false as the protocol.
                Assert.True(f.Live.StartSpeedTest());
                Assert.True(changes.TryTake(out var isRtc, 5000) && !isRtc);
                Assert.False(f.Live.GetIsLiveRtcProtocol());
                Assert.DoesNotContain(f.Pushers, p => p.SpeedTest != null);

                // Once the server uses RTC, the next speed test calls StartSpeedTest on a pusher.
                // The regex checks the shape of its three values: a 36-character id and a 64-digit
                // upper-case hex signature.
                f.S.LiveProtocol = LiveProtocol.RTC;
                Assert.True(f.Live.StartSpeedTest());
                Assert.True(changes.TryTake(out isRtc, 5000) && isRtc);
                Assert.True(f.Live.GetIsLiveRtcProtocol());
                Assert.Matches("^20001\\|[-0-9a-f]{36}\\|[0-9A-F]{64}$", f.Pushers.Single(p => p.SpeedTest != null).SpeedTest);
            }
        }

        [Fact]
        public void PushStreamCommandsRaiseLiveVideoRequestedWhoseRepliesReachTheServer()
        {
            using (var f = new LiveFixture())
            {
                var requests = new BlockingCollection<LiveVideoEventArgs>();
                f.Live.LiveVideoRequested += (s, e) => requests.Add(e);

                // A start command from the server raises LiveVideoRequested carrying the terminal
                // id and the requesting user.
                f.S.PushStream(Name, true, "doctor-01");
                Assert.True(requests.TryTake(out var start, 5000));
                Assert.Equal((LiveVideoCommandType.Start, f.Terminal.Id, "doctor-01"), (start.CommandType, start.TerminalId, start.UserId));
                // Replies with one status per channel of the event. The server records channel ids
                // ending in -terminal and -camera with the given statuses.
                start.Reply(new[] { new PushStreamStatus { ChannelId = start.TerminalChannel.ChannelId }, new PushStreamStatus { ChannelId = start.CammeraChannel.ChannelId, Status = 3 } });
                var reply = f.S.GetPushStreamReply(Name);
                Assert.Equal(("doctor-01", LoginSource.EMR, LoginSource.Terminal), (reply.UserId, reply.UserSource, reply.TerminalSource));
                Assert.Equal(new[] { (f.Terminal.Id + "-terminal", 0), (f.Terminal.Id + "-camera", 3) }, reply.Statuses.Select(s => (s.ChannelId, s.Status)));
                // Sizes sent through the event arrive as version-2 related info, with IsSupportRtc
                // false.
                start.NotifyServerTerminalAndCameraInfo(new DeviceResolutions { TerminalWidth = 800, TerminalHeight = 600 });
                var info = (UpdateTerminalRelatedInfoRequest2)f.Account.RelatedInfo;
                Assert.Equal((Name, 800, 600, false), (info.TerminalName, info.TerminalWidth, info.TerminalHeight, info.IsSupportRtc));

                f.S.PushStream(Name, false, "doctor-01");
                Assert.True(requests.TryTake(out var stop, 5000));
                Assert.Equal(LiveVideoCommandType.Stop, stop.CommandType);
                // The stop request is answered with an empty status list.
                stop.Reply(new PushStreamStatus[0]);
            }
        }

        [Fact]
        public void NotifyServerTerminalAndCameraInfoSendsBothProtocolsSizes()
        {
            using (var f = new LiveFixture())
            {
                // The RTMP and RTC sizes go out together in one version-3 related info.
                // IsSupportRtc is expected to be true only on Windows.
                f.Live.NotifyServerTerminalAndCameraInfo(
                    new DeviceResolutions { TerminalWidth = 1920, TerminalHeight = 1080, CameraWidth = 640, CameraHeight = 480 },
                    new DeviceResolutions { TerminalWidth = 1600, TerminalHeight = 900, CameraWidth = 320, CameraHeight = 240 });
                var info = (UpdateTerminalRelatedInfoRequest3)f.Account.RelatedInfo;
                Assert.Equal((1920, 1080, 640, 480, 1600, 900, 320, 240, OperatingSystem.IsWindows()),
                    (info.TerminalWidth, info.TerminalHeight, info.CameraWidth, info.CameraHeight, info.RtcTerminalWidth, info.RtcTerminalHeight, info.RtcCameraWidth, info.RtcCameraHeight, info.IsSupportRtc));
            }
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void PushConnectionKeeperReportsOfflineOnlyWhenTheHeartbeatFailsAndTheLeafIsDown(bool roomOpen, bool offlined)
        {
            // Offlined must fire only when the heartbeat fails, because no room is open, and the
            // leaf passed in is down.
            using (var f = new LiveFixture(LiveProtocol.Rtmp))
            {
                if (roomOpen)
                {
                    f.S.StartLive(Name);
                }

                // The leaf is closed straight after it is created, so the keeper always receives a
                // leaf that is down.
                var leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Client, new TcpCreator(f.Server.Url));
                leaf.Close();
                var keeper = new PushConnectionKeeper(f.Terminal.Id, f.Server.Url, leaf);
                var reported = new ManualResetEventSlim();
                keeper.Offlined += (s, e) => reported.Set();
                keeper.Start();
                Wait(() => !roomOpen || f.Room.Heartbeats > 0);

                // Rows that expect Offlined wait up to 5000 for it; the other row checks that it
                // stays unset through 300.
                Assert.Equal(offlined, reported.Wait(offlined ? 5000 : 300));
                keeper.Stop();
                if (roomOpen)
                {
                    // A keeper started again after a stop beats again.
                    Thread.Sleep(100);
                    var beats = f.Room.Heartbeats;
                    // The heartbeat count must grow past the value read after the pause, which
                    // proves that beats resumed after the restart.
                    keeper.Start();
                    Wait(() => f.Room.Heartbeats > beats);
                    keeper.Stop();
                }
            }
        }
    }
}
