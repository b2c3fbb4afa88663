/*
 * Drives a terminal's live video push and reports its state to a server over a `ClientLeaf`
 * connection. `LiveClient` picks an RTC or RTMP pusher through creator delegates, starts and stops
 * it, and starts a `PushConnectionKeeper` after each successful start. Push settings and flags are
 * read from and written to the shared `CombineSmartPushConfiguration.Instance` singleton. The
 * pusher reports state changes back through `UpdateLiveState`, which forwards them to the server.
 * `Retry` and `NotifyStatusAndResolutions` ask the server about the live room and protocol, and
 * restart the push when the room still exists.
 */
using System;
using System.Threading.Tasks;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Push.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    /// <summary>
    /// Owns at most one live pusher at a time, shared by live pushing and camera preview, plus one
    /// connection keeper, and forwards the pusher's preview frames to its own subscribers.
    /// </summary>
    class LiveClient : IDisposable
    {
        /// <summary>
        /// Created lazily by the first `Start` or `StartOnlyPreviewImage` and then reused, whatever
        /// protocol later calls pass; only `Dispose` clears it.
        /// </summary>
        private IPusher _pusher;
        private ClientLeaf _clientLeaf;
        /// <summary>
        /// Non-null only between a successful `Start` and the next `Stop`.
        /// </summary>
        private PushConnectionKeeper _pushConnectionKeeper;

        /// <summary>
        /// Factory for an RTC pusher; its arguments are room id, terminal id, user sign,
        /// resolution, data source type and the state callback, in that order.
        /// </summary>
        private Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, IPusher> _rtcPushCreator;
        private Func<Action<LiveStates>, IPusher> _rtmpPushCreator;
        /// <summary>
        /// Changed only by `UpdateLiveState` (pusher callbacks), `Stop` and a failed `Start`;
        /// `Start` itself never sets `Pushing`.
        /// </summary>
        private LiveStates _liveState;
        /// <summary>
        /// Last protocol returned by `GetLiveProtocol`, used only to detect changes and raise
        /// `LiveProtocolChanged`.
        /// </summary>
        private LiveProtocol _liveProtocol;
        public event EventHandler<VideoFrameData> PreviewCameraCapured;
        /// <summary>
        /// 直播协议发生变化
        /// </summary>
        public event EventHandler<LiveProtocol> LiveProtocolChanged;
        /// <summary>
        /// Makes concurrent `GetLiveProtocol` calls query the server one at a time, so change
        /// detection on `_liveProtocol` is not raced.
        /// </summary>
        private object _getLiveProtocolLock = new object();

        /// <summary>
        /// Starts in the `Stopped` state with RTC assumed until the server is asked.
        /// </summary>
        public LiveClient(ClientLeaf clientLeaf, LiveVideoInfo liveVideoInfo)
        {
            _clientLeaf = clientLeaf;
            _rtcPushCreator = liveVideoInfo.RtcPusherCreator;
            _rtmpPushCreator = liveVideoInfo.RtmpPusherCreator;
            _liveState = LiveStates.Stopped;
            _liveProtocol = LiveProtocol.RTC;
        }

        /// <summary>
        /// Starts a live push with the given protocol, creating the pusher if there is none. It
        /// does nothing while the state is `Pushing`, and nothing but the keeper restart when
        /// `ShouldPushData` is false. The state becomes `Pushing` only later, when the pusher calls
        /// back. Exceptions are logged and reset the state to `Stopped`.
        /// </summary>
        public void Start(LiveProtocol liveProtocol)
        {
            try
            {
                var pushConfig = CombineSmartPushConfiguration.Instance;
                if (_liveState == LiveStates.Pushing)
                {
                    Logger.WriteLineInfo("LiveClient is pushing ,not do start");
                    return;
                }

                var isSuccess = false;
                // Set before the pusher starts so the pusher sees it in the configuration it is
                // given.
                pushConfig.IsPushOnce = true;
                if (liveProtocol == LiveProtocol.RTC)
                {
                    //开启推流
                    if (pushConfig.ShouldPushData)
                    {
                        if (_pusher == null)
                        {
                            // The pusher gets `UpdateLiveState` as its callback, which is how its
                            // state reaches `_liveState` and the server.
                            _pusher = _rtcPushCreator(pushConfig.RoomId, pushConfig.TerminalId, pushConfig.UserSign, pushConfig.Resolution, pushConfig.PushDataSourceType, UpdateLiveState);
                            _pusher.PreviewCameraCapured += OnPreviewCameraCapured;
                        }

                        isSuccess = _pusher.Start(pushConfig);
                    }
                }
                else
                {
                    ///开启推流
                    if (pushConfig.ShouldPushData)
                    {
                        if (_pusher == null)
                        {
                            // Only RTC pushers are wired to forward preview frames; an RTMP pusher
                            // gets just the state callback.
                            _pusher = _rtmpPushCreator(UpdateLiveState);
                        }

                        isSuccess = _pusher.Start(pushConfig);
                    }
                }

                // The keeper is created only after a successful start, so Stop can treat a null
                // keeper as nothing to tear down. A keeper from a start not yet reported as
                // Pushing is stopped first.
                if (isSuccess)
                {
                    if (_pushConnectionKeeper != null)
                    {
                        _pushConnectionKeeper.Offlined -= OnOfflined;
                        _pushConnectionKeeper.Stop();
                    }
                    // A fresh keeper per successful start, bound to the current terminal id and
                    // live service URL.
                    _pushConnectionKeeper = new PushConnectionKeeper(pushConfig.TerminalId, pushConfig.LiveServiceUrl, _clientLeaf);
                    _pushConnectionKeeper.Offlined += OnOfflined;
                    _pushConnectionKeeper.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveClient start failed ex;{ex}");
                _liveState = LiveStates.Stopped;
            }
        }
        /// <summary>
        /// Starts the pusher for local camera preview only, on a thread-pool task, so the caller
        /// does not wait for the protocol query. Room id 0 and an empty user sign are passed, the
        /// start result is ignored and no keeper is started. Errors are only logged.
        /// </summary>
        public async void StartOnlyPreviewImage()
        {
            await Task.Run(() =>
            {
                try
                {
                    Logger.WriteLineInfo("LiveClient start Preview Camera begin");

                    // Asks the server each time, which may raise `LiveProtocolChanged` before the
                    // pusher starts.
                    var liveProtocol = GetLiveProtocol();
                    var pushConfig = CombineSmartPushConfiguration.Instance;
                    pushConfig.IsPushOnce = true;
                    if (liveProtocol == LiveProtocol.RTC)
                    {
                        ///本地预览
                        if (_pusher == null)
                        {
                            _pusher = _rtcPushCreator(0, pushConfig.TerminalId, string.Empty, pushConfig.Resolution, pushConfig.PushDataSourceType, UpdateLiveState);
                            _pusher.PreviewCameraCapured += OnPreviewCameraCapured;
                        }
                        _pusher.Start(pushConfig);
                    }
                    else
                    {
                        if (_pusher == null)
                        {
                            _pusher = _rtmpPushCreator(UpdateLiveState);
                        }

                        _pusher.Start(pushConfig);
                    }

                    Logger.WriteLineInfo("LiveClient start Preview Camera end");
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"LiveClient start only preview image failed ex;{ex}");
                }
            });
        }
        /// <summary>
        /// Tears down the keeper, clears `ShouldPushData` and stops the pusher without discarding
        /// it, so a later `Start` reuses the same pusher. Because `ShouldPushData` is left false, a
        /// following `Start` pushes nothing unless the flag is set again, as `Retry` does.
        /// </summary>
        public void Stop()
        {
            if (_pushConnectionKeeper != null)
            {
                _pushConnectionKeeper.Offlined -= OnOfflined;
                _pushConnectionKeeper.Stop();
                _pushConnectionKeeper = null;
            }
            CombineSmartPushConfiguration.Instance.ShouldPushData = false;
            if (_pusher != null)
            {
                _pusher.Stop();
            }

            _liveState = LiveStates.Stopped;
        }

        /// <summary>
        /// Records the push status in the shared configuration, but only once a pusher exists;
        /// before that the call is silently ignored.
        /// </summary>
        public void SetPushStatus(LivePushStatus livePushStatus)
        {
            if (_pusher != null)
            {
                CombineSmartPushConfiguration.Instance.SetPushStatus(livePushStatus);
                Logger.WriteLineInfo($"LiveClient SetPushStatus:{livePushStatus}");
            }
        }
        public void SetPreviewCamera(bool isShowPreview)
        {
            if (_pusher != null)
            {
                _pusher.SetPreviewCamera(isShowPreview);
                Logger.WriteLineInfo($"LiveClient set preview camera :{isShowPreview}");
            }
        }

        /// <summary>
        /// Forwarded to the pusher; like the other setters it is a no-op before a pusher exists.
        /// </summary>
        public void SetMute(bool isMute)
        {
            if (_pusher != null)
            {
                _pusher.SetMute(isMute);
                Logger.WriteLineInfo($"LiveClient set mute :{isMute}");
            }
        }
        /// <summary>
        /// Callback handed to every pusher created with one. It runs on a thread-pool task; the
        /// catch around the await logs failures instead of letting them escape this async void
        /// method. Only a real change is handled. For example, after `Stop` sets `Stopped`, a
        /// pusher report of `Pushing` marks the push status `Pushing`, which `Retry` later checks,
        /// and sends the new state to the server with a timeout argument of 10000.
        /// </summary>
        private async void UpdateLiveState(LiveStates liveState)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (_liveState != liveState)
                    {
                        _liveState = liveState;
                        if (_liveState == LiveStates.Pushing)
                        {
                            SetPushStatus(LivePushStatus.Pushing);
                        }

                        _clientLeaf?.Send(new UpdateTerminalLiveStateRequest { TerminalId = CombineSmartPushConfiguration.Instance.TerminalId, State = liveState }, 10000);
                        Logger.WriteLineInfo($"LiveClient UpdateLiveState: {liveState},TerminalId:{CombineSmartPushConfiguration.Instance.TerminalId}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.WriteLineInfo($"LiveClient UpdateLiveState  failed ex:{ex}");
            }
        }
        /// <summary>
        /// Re-raises the pusher's frames with this client as the sender.
        /// </summary>
        private void OnPreviewCameraCapured(object sender, VideoFrameData data)
        {
            PreviewCameraCapured?.Invoke(this, data);
        }
        /// <summary>
        /// Only logs; going offline does not stop or restart the push here.
        /// </summary>
        private void OnOfflined(object sender, EventArgs e)
        {
            Logger.WriteLineInfo($"LiveClient Push OnOfflined TerminalId:{CombineSmartPushConfiguration.Instance.TerminalId}");
        }

        /// <summary>
        /// Hides the preview and stops pushing, then unsubscribes from and drops the pusher so no
        /// more frames are forwarded.
        /// </summary>
        public void Dispose()
        {
            CombineSmartPushConfiguration.Instance.ShowPreviewImage = false;
            Stop();
            if (_pusher != null)
            {
                _pusher.PreviewCameraCapured -= OnPreviewCameraCapured;
                _pusher = null;
            }
        }
        /// <summary>
        /// 检测直播是否已经停止了推流，并重试
        /// </summary>
        public void Retry(LiveProtocol liveProtocol)
        {
            // Acts only when the connection is online and the recorded push status is `Pushing`;
            // otherwise it does nothing.
            try
            {
                if (_clientLeaf != null && _clientLeaf.Online && CombineSmartPushConfiguration.Instance.PushStatus == LivePushStatus.Pushing)
                {
                    using var request = MessagePool.GetMessage<CheckTerminalRoomRequest>();
                    request.TerminalId = CombineSmartPushConfiguration.Instance.TerminalId;
                    // Asks the server whether this terminal's live room still exists; a missing or
                    // null reply counts as no room.
                    var res = CheckTerminalRoomResult.Convert(_clientLeaf.Send(request, 10000));
                    if (res == null || !res.IsExist)
                    {
                        Logger.WriteLineError("LiveClient Retry, Check server live room no exist");
                        // With no room, the push is marked stopped and the push URL cleared
                        // instead of restarting.
                        SetPushStatus(LivePushStatus.Stopped);
                        CombineSmartPushConfiguration.Instance.PushUrl = string.Empty;
                        return;
                    }

                    // Locks on the shared configuration instance, so a restart here is serialized
                    // with other code that locks on that same object.
                    lock (CombineSmartPushConfiguration.Instance)
                    {
                        Logger.WriteLineInfo($"LiveClient RetryLive begin");
                        // `Stop` must come first because it clears `ShouldPushData`; setting the
                        // flag afterwards is what lets `Start` push again. Status is set to
                        // `Stopped` so the pusher's later `Pushing` callback marks it `Pushing`
                        // again.
                        Stop();
                        CombineSmartPushConfiguration.Instance.ShouldPushData = true;
                        SetPushStatus(LivePushStatus.Stopped);
                        Start(liveProtocol);
                        Logger.WriteLineInfo($"LiveClient RetryLive end");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveClient Retry failed:{ex}");
            }
        }

        /// <summary>
        /// 开启测速
        /// </summary>
        /// <returns></returns>
        public bool StartSpeedTest()
        {
            var isSuccess = false;
            try
            {
                var liveProtocol = GetLiveProtocol();
                if (liveProtocol == LiveProtocol.RTC)
                {
                    // A separate throwaway pusher with no state callback, so the test does not
                    // touch `_pusher` or the live state.
                    var rtcPush = _rtcPushCreator(0, string.Empty, string.Empty, CombineSmartPushConfiguration.Instance.Resolution, CombineSmartPushConfiguration.Instance.PushDataSourceType, null);
                    if (rtcPush != null)
                    {
                        using (var request = MessagePool.GetMessage<GetLiveRoomSignRequest>())
                        {
                            // Each test uses a new random room id, for which the server returns a
                            // user sign and app id.
                            var roomId = Guid.NewGuid().ToString();
                            request.RoomId = roomId;
                            var getLiveRoomSignResult = GetLiveRoomSignResult.Convert(_clientLeaf?.Send(request, 10000));
                            if (getLiveRoomSignResult != null)
                            {
                                var userSign = getLiveRoomSignResult.UserSign;
                                // The app id is cast to `uint` to match the parameter type of
                                // `StartSpeedTest`.
                                var appId = (uint)getLiveRoomSignResult.AppId;
                                CombineSmartPushConfiguration.Instance.IsPushOnce = true;
                                isSuccess = rtcPush.StartSpeedTest(appId, roomId, userSign);
                            }
                        }
                    }
                }
                else
                {
                    Logger.WriteLineInfo($"LiveClient  StartSpeedTest LiveProtocol：{liveProtocol}， do not speedTest ");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveClient  StartSpeedTest ex:{ex}");
            }
            return isSuccess;
        }
        /// <summary>
        /// Runs on a thread-pool task: it queries the protocol, builds a temporary pusher to read
        /// the terminal and camera sizes, and sends them with the terminal details to the server.
        /// It then calls `Retry`, whether or not the report succeeded. Errors are only logged.
        /// </summary>
        internal async void NotifyStatusAndResolutions(string terminalName, bool isCameraLiveEnabled, string serialNumber, string terminalMode, string terminalCPU, string terminalOS)
        {
            await Task.Run(() =>
            {
                try
                {
                    var liveProtocol = GetLiveProtocol();
                    if (liveProtocol == LiveProtocol.RTC)
                    {
                        // Created with no callback and used only to read sizes; it is never
                        // started here.
                        var pusher = _rtcPushCreator(0, string.Empty, string.Empty, CombineSmartPushConfiguration.Instance.Resolution, CombineSmartPushConfiguration.Instance.PushDataSourceType, null);
                        if (pusher != null)
                        {
                            using (var request = new UpdateTerminalRelatedInfoRequest4
                            {
                                TerminalName = terminalName,
                                IsMergeChannel = true,
                                TerminalWidth = pusher.TerminalWidth,
                                TerminalHeight = pusher.TerminalHeight,
                                CameraWidth = pusher.CameraWidth,
                                CameraHeight = pusher.CameraHeight,
                                IsSupportRtc = true,
                                SerialNumber = serialNumber,
                                TerminalMode = terminalMode,
                                TerminalCPU = terminalCPU,
                                TerminalOS = terminalOS
                            })
                            {

                                var res = ResultMessage.Convert(_clientLeaf?.Send(request, 10000));
                                // Anything other than `CCR.OK` from the reply, including a missing
                                // reply, is logged as a failure.
                                if (res != CCR.OK)
                                {
                                    Logger.WriteLineError($"UpdateTerminalRelatedInfoRequest failed");
                                }
                                else
                                {
                                    Logger.WriteLineInfo($"UpdateTerminalRelatedInfoRequest success RTC， PushDataSourceType :{CombineSmartPushConfiguration.Instance.PushDataSourceType}, " +
                                        $"TerminalSize：{request.TerminalWidth}*{request.TerminalHeight} " +
                                        $"CameraSize: {request.CameraWidth}*{request.CameraHeight}");
                                }
                            }
                        }
                    }
                    else
                    {
                        // For RTMP, sizes are reported only when camera live is enabled, but
                        // `Retry` still runs below.
                        if (isCameraLiveEnabled)
                        {
                            var rtmpPush = _rtmpPushCreator(null);
                            if (rtmpPush != null)
                            {
                                // Resolution is taken from the shared configuration before the
                                // sizes are read.
                                rtmpPush.UpdateResolution(CombineSmartPushConfiguration.Instance);
                                using (var request = new UpdateTerminalRelatedInfoRequest4
                                {
                                    TerminalName = terminalName,
                                    IsMergeChannel = true,
                                    TerminalWidth = rtmpPush.TerminalWidth,
                                    TerminalHeight = rtmpPush.TerminalHeight,
                                    CameraWidth = rtmpPush.CameraWidth,
                                    CameraHeight = rtmpPush.CameraHeight,
                                    IsSupportRtc = true,
                                    SerialNumber = serialNumber,
                                    TerminalMode = terminalMode,
                                    TerminalCPU = terminalCPU,
                                    TerminalOS = terminalOS
                                })
                                {
                                    var res = ResultMessage.Convert(_clientLeaf?.Send(request, 10000));
                                    if (res != CCR.OK)
                                    {
                                        Logger.WriteLineError($"UpdateTerminalRelatedInfoRequest failed");
                                    }
                                    else
                                    {
                                        Logger.WriteLineInfo($"UpdateTerminalRelatedInfoRequest success ，RTMP   PushDataSourceType :{CombineSmartPushConfiguration.Instance.PushDataSourceType}" +
                                            $"TerminalWidth：{rtmpPush.TerminalWidth}  TerminalHeight:{rtmpPush.TerminalHeight} " +
                                            $"CameraWidth: {rtmpPush.CameraWidth} CameraHeight:{rtmpPush.CameraHeight}");
                                    }
                                }
                            }
                        }
                    }

                    // Uses the protocol just queried, so a restart here follows the server's
                    // current choice.
                    Retry(liveProtocol);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Get resolutions ex:{ex}");
                }
            });
        }
        /// <summary>
        /// 获取当前直播协议类型
        /// </summary>
        /// <returns></returns>
        private LiveProtocol GetLiveProtocol()
        {
            lock (_getLiveProtocolLock)
            {
                var liveProtocol = LiveProtocol.RTC;
                try
                {
                    using (var request = MessagePool.GetMessage<GetLiveProtocolRequest>())
                    {
                        var res = GetLiveProtocolResult.Convert(_clientLeaf?.Send(request, 10000));
                        if (res != null)
                        {
                            liveProtocol = res.LiveProtocol;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Terminal get live protocol failed {ex}");
                }

                if (_liveProtocol != liveProtocol)
                {
                    _liveProtocol = liveProtocol;
                    Logger.WriteLineInfo($"Terminal get live protocol:{liveProtocol}");
                    LiveProtocolChanged?.Invoke(this, _liveProtocol);
                }
                return liveProtocol;
            }
        }
    }
}
