/*
 * Connects a terminal's live-video features to server messages that arrive on a ClientLeaf. Start,
 * close and push-stream messages become calls on a LiveClient, an RTC room client and events for
 * the program. State used by the start, close, settings and join-room paths lives partly in the
 * shared CombineSmartPushConfiguration.Instance, and each of those paths locks on that instance so
 * they do not interleave. The program changes screen, camera and audio choices through
 * ChangeCameraSettings, which also tells the server when the enable flags change. Dispose detaches
 * from the leaf and disposes both clients, and the finalizer runs the same teardown.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Utilities;
using Alsaren.vCloud.ObjectStorage.Authorization;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Rtc;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    internal class LiveVideo : ILiveVideo
    {
        private readonly string _terminalId;
        private readonly string _terminalName;
        private readonly ClientLeaf _leaf;
        private bool _disposed;
        /// <summary>
        /// These are the camera and screen enable flags last applied by ChangeCameraSettings;
        /// HandleStartLiveNotification picks the push mode from them and does nothing while both
        /// are false.
        /// </summary>
        private bool _isCameraLiveEnabled = false;
        private bool _isLiveVideoEnabled = false;

        private readonly object _cameraPushLocker = new object();
        private LiveClient _liveClient;
        private RtcTerminalClient _rtcTerminalClient;
        /// <summary>
        /// Holds the room of the RTC live that is open, or null; StopRtcLive builds its stop event
        /// from it and raises one only while it is set.
        /// </summary>
        private RtcLiveEventArgs _rtcLive;

        public bool AutoProcess { get; set; }

        /// <summary>
        /// 判断是否是单次推流
        /// </summary>
        public bool IsPushOnce => CombineSmartPushConfiguration.Instance.IsPushOnce;
        /// <summary>
        /// These are the last mute and preview states passed to the live client, so
        /// ChangeCameraSettings calls the client only when a value actually changes.
        /// </summary>
        private bool _cameraMute = false;
        private bool _previewCameraEnabled = false;

        public event EventHandler<LiveVideoEventArgs> LiveVideoRequested;

        public event EventHandler<RtcLiveEventArgs> RtcLiveVideoRequestd;

        public event EventHandler<VideoFrameData> PreviewCameraCapured;

        private LiveProtocol _liveProtocol;

        public event EventHandler<bool> LiveProtocolChanged;

        /// <summary>
        /// Swapping the client moves both event subscriptions to the new instance and disposes the
        /// old one. Assigning the same instance does nothing, and assigning null, as DoDispose
        /// does, only detaches and disposes.
        /// </summary>
        private LiveClient LiveClient
        {
            get => _liveClient;
            set
            {
                if (!ReferenceEquals(_liveClient, value))
                {
                    if (_liveClient != null)
                    {
                        _liveClient.PreviewCameraCapured -= OnPreviewCameraCapured;
                        _liveClient.LiveProtocolChanged -= OnLiveProtocolChanged;
                        _liveClient.Dispose();
                    }
                    _liveClient = value;
                    if (_liveClient != null)
                    {
                        _liveClient.PreviewCameraCapured += OnPreviewCameraCapured;
                        _liveClient.LiveProtocolChanged += OnLiveProtocolChanged;
                    }
                }
            }
        }

        public LiveVideo(string terminalId, string terminalName, ClientLeaf leaf, LiveVideoInfo liveVideoInfo)
        {
            // AutoProcess defaults to true, so start and close notifications drive the live client
            // unless the program turns it off.
            AutoProcess = true;
            _terminalId = terminalId;
            _terminalName = terminalName;
            _leaf = leaf;
            // The protocol starts as RTC, so GetIsLiveRtcProtocol reports true before any start
            // notification arrives.
            _liveProtocol = LiveProtocol.RTC;
            LiveClient = new LiveClient(_leaf, liveVideoInfo);
            // DoDispose removes this handler again.
            _leaf.MessageArrived += OnMessageArrived;
        }

        ~LiveVideo()
        {
            DoDispose();
        }

        private void OnMessageArrived(object sender, Message e)
        {
            // Each Convert result is checked for null, and the three checks are independent, so
            // one message is tested against start, push-stream and close handling in turn.
            var startLiveNotification = StartLiveNotification.Convert(e);
            if (null != startLiveNotification)
            {
                // AutoProcess says whether this class also starts the live client itself.
                if (AutoProcess)
                {
                    HandleStartLiveNotification(startLiveNotification);
                }
                // The RTC room is opened even when AutoProcess is false, so program-driven
                // handling still receives RtcLiveVideoRequestd.
                if (startLiveNotification.LiveProtocol == LiveProtocol.RTC)
                {
                    StartRtcLive(startLiveNotification);
                }
            }

            // The server's push-stream commands are handed to the program, which answers through
            // the event args.
            if (e is PushStreamRequest pushStreamRequest)
            {
                // The request counts as a stop when the same message also converts as a
                // StopPushStreamRequest, and otherwise as a start; the terminal and camera channel
                // fields each become a ChannelData.
                LiveVideoRequested?.Invoke(this, new LiveVideoEventArgs(_leaf, pushStreamRequest.TerminalId,
                    pushStreamRequest.UserId, pushStreamRequest.UserSource, pushStreamRequest.TerminalSource,
                    new ChannelData(pushStreamRequest.TerminalChannelId, pushStreamRequest.TerminalChannelUrl),
                    new ChannelData(pushStreamRequest.CameraChannelId, pushStreamRequest.CameraChannelUrl),
                    StopPushStreamRequest.Convert(e) != null ? LiveVideoCommandType.Stop : LiveVideoCommandType.Start,
                    _terminalName));
            }

            //收到服务端下发的CloseLiveNotification，停止推流或直播


            var closeLiveNotification = CloseLiveNotification.Convert(e);
            // This class stops the live client only when AutoProcess is on. The push URL is
            // cleared first, and LiveServiceUrl is cleared in finally, so it is emptied even when
            // stopping throws.
            if (null != closeLiveNotification && AutoProcess)
            {
                lock (CombineSmartPushConfiguration.Instance)
                {
                    try
                    {
                        Logger.WriteLineInfo("Handle CloseLiveNotification begin");
                        CombineSmartPushConfiguration.Instance.PushUrl = string.Empty;
                        if (LiveClient != null)
                        {
                            LiveClient.SetPushStatus(LivePushStatus.Stopped);
                            LiveClient.Stop();
                        }
                        Logger.WriteLineInfo("Handle CloseLiveNotification end");
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLineError(string.Format("Handle CloseLiveNotification ex:{0}", ex));
                    }
                    finally
                    {
                        CombineSmartPushConfiguration.Instance.LiveServiceUrl = string.Empty;
                    }
                }
            }

            // The RTC room is closed whatever AutoProcess is, matching the start path above.
            if (null != closeLiveNotification)
            {
                StopRtcLive();
            }
        }

        /// <summary>
        /// Opens the room's client on the live service, closing an earlier one, and tells the
        /// program the RTC live started; a client that cannot connect is only logged.
        /// </summary>
        private void StartRtcLive(StartLiveNotification startLiveNotification)
        {
            // The integer room ID becomes the event's string RoomId; for example, 1234 becomes
            // "1234".
            var rtcLive = new RtcLiveEventArgs(startLiveNotification.IntegerRoomId.ToString(),
                startLiveNotification.UserSign, LiveVideoCommandType.Start);
            lock (CombineSmartPushConfiguration.Instance)
            {
                // Any client from an earlier start is disposed first, so at most one room client
                // is held.
                CloseRtcTerminalClient();
                // _rtcLive is set before the client is built, so if the constructor throws, the
                // live still counts as open. The start event below is still raised and a later
                // close raises the stop event, while join-room notices only log that the client is
                // null.
                _rtcLive = rtcLive;
                try
                {
                    _rtcTerminalClient = new RtcTerminalClient(startLiveNotification.LiveServiceUrl, rtcLive.RoomId);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Open RtcTerminalClient ex:{ex}");
                }
            }
            // The event is raised after the lock is released, so handlers run without holding the
            // shared configuration lock.
            RtcLiveVideoRequestd?.Invoke(this, rtcLive);
        }

        /// <summary>
        /// Closes the room's client and tells the program the RTC live stopped; does nothing when
        /// no RTC live is open.
        /// </summary>
        private void StopRtcLive()
        {
            RtcLiveEventArgs rtcLive;
            lock (CombineSmartPushConfiguration.Instance)
            {
                // Taking and clearing _rtcLive under the lock means a second close finds null and
                // raises no second stop event.
                rtcLive = _rtcLive;
                _rtcLive = null;
                CloseRtcTerminalClient();
            }
            if (rtcLive != null)
            {
                // The stop event reuses the stored room ID and user sign with a Stop command.
                RtcLiveVideoRequestd?.Invoke(this, new RtcLiveEventArgs(rtcLive.RoomId, rtcLive.UserSign, LiveVideoCommandType.Stop));
            }
        }

        private void CloseRtcTerminalClient()
        {
            _rtcTerminalClient?.Dispose();
            _rtcTerminalClient = null;
        }

        private void HandleStartLiveNotification(StartLiveNotification startLiveNotification)
        {
            //收到服务端下发的StartLiveNotification，开始推流或直播


            lock (CombineSmartPushConfiguration.Instance)
            {
                try
                {
                    var config = CombineSmartPushConfiguration.Instance;
                    Logger.WriteLineInfo("Handle StartLiveNotification begin");
                    var pushUrl = startLiveNotification.TerminalPushUrl;
                    // With both enable flags false, the notification is only logged and no
                    // configuration is written.
                    if (_isLiveVideoEnabled || _isCameraLiveEnabled)
                    {
                        // This first assignment is overwritten by whichever branch below matches;
                        // the three branches cover every case that passes the outer check.
                        config.Mode = PushMode.All;
                        if (_isLiveVideoEnabled && !_isCameraLiveEnabled)
                        {
                            config.Mode = PushMode.Screen;
                        }
                        else if (!_isLiveVideoEnabled && _isCameraLiveEnabled)
                        {
                            config.Mode = PushMode.Camera;
                        }
                        else if (_isLiveVideoEnabled && _isCameraLiveEnabled)
                        {
                            config.Mode = PushMode.All;
                        }
                        var protocol = startLiveNotification.LiveProtocol;
                        // Only RTMP takes the terminal push URL; for RTC, PushUrl keeps whatever
                        // value it had.
                        if (protocol == LiveProtocol.Rtmp)
                        {
                            config.PushUrl = pushUrl;
                        }
                        // ChangeCameraSettings checks ShouldPushData to choose between starting a
                        // preview-only capture and toggling the preview on a running push.
                        config.ShouldPushData = true;
                        config.LiveServiceUrl = startLiveNotification.LiveServiceUrl;
                        config.AppId = startLiveNotification.AppId;
                        config.RoomId = (uint)startLiveNotification.IntegerRoomId;
                        config.TerminalId = startLiveNotification.TerminalId;
                        config.UserSign = startLiveNotification.UserSign;


                        // Every configuration field is written before Start, and the lock is still
                        // held during the call.
                        LiveClient.Start(startLiveNotification.LiveProtocol);
                        // The change event fires only on an actual change. Because the field
                        // starts as RTC, a first RTMP start raises it with false, while a first
                        // RTC start raises nothing.
                        if (_liveProtocol != protocol)
                        {
                            _liveProtocol = protocol;
                            InvokeLiveProtocolChanged(_liveProtocol);
                        }
                    }
                    Logger.WriteLineInfo("Handle StartLiveNotification end");
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(string.Format("Handle StartLiveNotification ex:{0}", ex));
                }
            }
        }

        private void OnPreviewCameraCapured(object sender, VideoFrameData data)
        {
            PreviewCameraCapured?.Invoke(this, data);
        }

        private void DoDispose()
        {
            // The _disposed flag makes repeated Dispose or finalizer calls do nothing.
            if (!_disposed)
            {
                // Setting the property to null detaches this class's handlers from the client and
                // disposes it.
                LiveClient = null;//dispose the live client
                CloseRtcTerminalClient();

                _leaf.MessageArrived -= OnMessageArrived;
                _disposed = true;
            }
        }

        public void Dispose()
        {
            DoDispose();
            // After an explicit Dispose the finalizer is suppressed, so teardown runs once.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Because the method is async void, its caller, which holds the configuration lock, gets
        /// control back at the first await. The server's answer is checked later, outside that
        /// lock, and failures and exceptions are only logged. The request captures the flags as
        /// they are when it is built, which ChangeCameraSettings does after updating them.
        /// </summary>
        private async void NotifyLiveEnabledChanged()
        {
            try
            {
                using (var changeTerminalSupportLiveRequest = new ChangeTerminalLiveEnabledRequest()
                {
                    TerminalLiveEnabled = _isLiveVideoEnabled,
                    TerminalName = _terminalName,
                    CameraLiveEnabled = _isCameraLiveEnabled
                })
                {
                    var responseMessage =
                        ResultMessage.Convert(await _leaf.SendAsync(changeTerminalSupportLiveRequest));
                    if (responseMessage != CCR.OK)
                    {
                        Logger.WriteLineError($"On_isCameraLiveEnabledChanged notification failed, _isCameraLiveEnabled:{_isCameraLiveEnabled}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(
                    $"On_isCameraLiveEnabledChanged notification, _isCameraLiveEnabled:{_isCameraLiveEnabled}, ex: {ex}");
            }
        }

        /// <summary>
        /// Applies camera, audio and preview settings under the lock that start, close and join-room
        /// handling take. The stored enable flags are compared with the new ones before they are
        /// overwritten, so this order must be kept.
        /// </summary>
        public void ChangeCameraSettings(bool enableCameraLive, string cameraId, string audioDeviceId,
            bool showPreviewImage, ResolutionMode resolutionMode, bool enableLiveVideo,
            bool isMute, string serialNumber = "", string terminalMode = "", 
            string terminalCPU="", string terminalOS="", bool resolutionChanged = false)
        {
            lock (CombineSmartPushConfiguration.Instance)
            {
                var config = CombineSmartPushConfiguration.Instance;
                var updateTerminalInfo = false;
                var needNotify = false;

                // Mode is set, to All, only when both screen and camera are enabled. Screen alone
                // gives a Screen data source, and every other case, including both off, gives a
                // Camera data source while Mode keeps its last value.
                if (enableCameraLive && enableLiveVideo)
                {
                    config.Mode = PushMode.All;
                    config.PushDataSourceType = PushDataSourceType.ScreenAndCammera;
                }
                else if (enableLiveVideo)
                {
                    config.PushDataSourceType = PushDataSourceType.Screen;
                }
                else
                {
                    config.PushDataSourceType = PushDataSourceType.Camera;
                }

                config.CameraId = cameraId;
                config.AudioDevicePath = audioDeviceId;
                config.CameraResolution = resolutionMode;

                // resolutionChanging starts from the caller's flag. It is forced on when the
                // screen is turned off, or when the camera is switched on or off while the screen
                // stays on. These comparisons use the old flags, which are updated only further
                // down.
                var resolutionChanging = resolutionChanged;
                if (_isLiveVideoEnabled != enableLiveVideo && !enableLiveVideo)
                {
                    resolutionChanging = true;
                }
                else if (_isCameraLiveEnabled != enableCameraLive && enableCameraLive && enableLiveVideo)
                {
                    resolutionChanging = true;
                    Logger.WriteLineInfo($"LiveVideo Screen to ScreenAndCamera");
                }
                else if (_isCameraLiveEnabled != enableCameraLive && !enableCameraLive && enableLiveVideo)
                {
                    resolutionChanging = true;
                    Logger.WriteLineInfo($"LiveVideo ScreenAndCamera to Screen");
                }

                // A changing layout stops the push first: the preview is turned off, audio is
                // muted, and the client is stopped and marked Stopped. Preview and mute are then
                // set again below from the new settings.
                if (resolutionChanging)
                {
                    config.ShowPreviewImage = false;
                    config.IsMute = true;
                    LiveClient?.Stop();
                    LiveClient?.SetPushStatus(LivePushStatus.Stopped);
                }

                // Audio is forced to muted whenever camera live is off, whatever the caller
                // passed.
                if (!enableCameraLive)
                {
                    isMute = true;
                }

                config.IsMute = isMute;
                // The preview is shown only when screen, camera and the caller's preview request
                // are all on.
                if (enableCameraLive && enableLiveVideo && showPreviewImage)
                {
                    config.ShowPreviewImage = true;
                }
                else
                {
                    config.ShowPreviewImage = false;
                }

                // For example, if the preview was off and no push is running (ShouldPushData
                // false), turning screen, camera and preview on starts a preview-only capture.
                // Turning the preview off again calls SetPreviewCamera(false), unless the layout
                // is changing, in which case the client was already stopped above.
                if (_previewCameraEnabled != config.ShowPreviewImage)
                {
                    _previewCameraEnabled = config.ShowPreviewImage;
                    if (!config.ShouldPushData)
                    {
                        if (_previewCameraEnabled)
                        {
                            LiveClient?.StartOnlyPreviewImage();
                        }
                        else if (!resolutionChanging)
                        {
                            LiveClient?.SetPreviewCamera(_previewCameraEnabled);
                        }
                    }
                    else
                    {
                        if (!resolutionChanging)
                        {
                            LiveClient?.SetPreviewCamera(_previewCameraEnabled);
                        }
                    }
                }

                // Mute is passed to the client only when it differs from _cameraMute.
                if (_cameraMute != isMute)
                {
                    _cameraMute = isMute;
                    _liveClient?.SetMute(_cameraMute);
                }

                // A change to either enable flag triggers both the server notice and the status
                // report.
                if (_isLiveVideoEnabled != enableLiveVideo)
                {
                    updateTerminalInfo = true;
                    needNotify = true;
                    _isLiveVideoEnabled = enableLiveVideo;
                }

                if (_isCameraLiveEnabled != enableCameraLive)
                {
                    needNotify = true;
                    updateTerminalInfo = true;
                    _isCameraLiveEnabled = enableCameraLive;
                }

                // A caller-reported resolution change on its own triggers the status report but
                // not the enable-flag notice.
                if(resolutionChanged)
                {
                    updateTerminalInfo = true;
                }

                if (needNotify)
                {
                    NotifyLiveEnabledChanged();
                }
                
                // Status and resolutions are reported only while screen live is enabled, using the
                // flags as just updated. For example, switching from screen only to screen plus
                // camera sends the notice and reports camera enabled as true.
                if (updateTerminalInfo && _isLiveVideoEnabled)
                {
                    _liveClient?.NotifyStatusAndResolutions(_terminalName,
                        _isCameraLiveEnabled, serialNumber, terminalMode, terminalCPU, terminalOS);
                }
            }
        }

        /// <summary>
        /// Passes the join on through the room's RTC client; only logs an error when there is none.
        /// </summary>
        public void NotifyServerJoinRoomSuccess(string roomId, string accountId, AccountType accountType)
        {
            // The call is made under the configuration lock, so a close notification cannot
            // dispose the client partway through.
            lock (CombineSmartPushConfiguration.Instance)
            {
                if (_rtcTerminalClient != null)
                {
                    _rtcTerminalClient.NotifyServerJoinRoomSuccess(roomId, accountId, accountType);
                    return;
                }

                Logger.WriteLineError("Rtc terminal client is null!");
            }
        }

        /// <summary>
        /// Reports the RTMP and RTC resolutions in one request and waits for the server's answer. A
        /// non-OK result is only logged, and no configuration lock is taken.
        /// </summary>
        public void NotifyServerTerminalAndCameraInfo(DeviceResolutions rtmpResolutions, DeviceResolutions rtcResolutions)
        {
            Logger.WriteLineInfo("NotifyServerTerminalAndCameraInfo:terminalWidth,RTMP:" + rtmpResolutions + ",RTC:" +
                                 rtcResolutions);
            // RTC support is reported only when running on the Windows platform.
            var supportRtc = vCloudEnvironment.Platform == Platform.Windows;
            using (var request = new UpdateTerminalRelatedInfoRequest3
            {
                TerminalName = _terminalName,
                IsMergeChannel = true,
                TerminalWidth = rtmpResolutions.TerminalWidth,
                TerminalHeight = rtmpResolutions.TerminalHeight,
                CameraWidth = rtmpResolutions.CameraWidth,
                CameraHeight = rtmpResolutions.CameraHeight,
                RtcTerminalWidth = rtcResolutions.TerminalWidth,
                RtcTerminalHeight = rtcResolutions.TerminalHeight,
                RtcCameraWidth = rtcResolutions.CameraWidth,
                RtcCameraHeight = rtcResolutions.CameraHeight,
                IsSupportRtc = supportRtc,
            })
            {
                // Sent synchronously.
                var responseMessage =
                    ResultMessage.Convert(_leaf.Send(request));
                if (responseMessage != CCR.OK)
                {
                    Logger.WriteLineError("UpdateTerminalRelatedInfoRequest failed in live video event args,RTMP:" + rtmpResolutions + ",RTC:" + rtcResolutions);
                }
                else
                {
                    Logger.WriteLineInfo("UpdateTerminalRelatedInfoRequest success,RTMP:" + rtmpResolutions + ",RTC:" + rtcResolutions);
                }
            }
        }

        /// <summary>
        /// Reflects the last protocol seen from a start notification or from the live client.
        /// </summary>
        public bool GetIsLiveRtcProtocol() => _liveProtocol == LiveProtocol.RTC;

        /// <summary>
        /// Returns false when there is no live client, for instance after Dispose; otherwise it
        /// returns the client's own result.
        /// </summary>
        public bool StartSpeedTest()
        {
            var startState = false;
            if (_liveClient != null)
            {
                startState = _liveClient.StartSpeedTest();
            }
            return startState;
        }

        private void InvokeLiveProtocolChanged(LiveProtocol liveProtocol)
        {
            // Handlers receive true for RTC and false for any other protocol.
            LiveProtocolChanged?.Invoke(this, liveProtocol == LiveProtocol.RTC);
        }

        private void OnLiveProtocolChanged(object sender, LiveProtocol liveProtocol)
        {
            // Changes reported by the client itself are always forwarded, even when they equal the
            // stored protocol.
            _liveProtocol = liveProtocol;
            InvokeLiveProtocolChanged(_liveProtocol);
        }
    }
}
