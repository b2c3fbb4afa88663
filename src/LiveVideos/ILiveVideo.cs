/*
 * Declares a terminal's live-video feature: it raises events when a live or RTC live session is
 * requested, when preview camera frames arrive and when the live protocol changes, and accepts
 * camera settings, server notifications carrying RTMP and RTC resolutions, and a speed test
 * request.
 */
using System;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public interface ILiveVideo : IFeature
    {
		bool AutoProcess { get; set; }
        bool IsPushOnce { get; }
		event EventHandler<LiveVideoEventArgs> LiveVideoRequested;
		event EventHandler<RtcLiveEventArgs> RtcLiveVideoRequestd;
        event EventHandler<VideoFrameData> PreviewCameraCapured;
		event EventHandler<bool> LiveProtocolChanged;

		/// <summary>
		/// The last five parameters are optional; callers that omit them pass empty strings and
		/// false.
		/// </summary>
		void ChangeCameraSettings(bool enableCameraLive, string cameraId, string audioDeviceId, bool showPreviewImage, ResolutionMode resolutionMode, bool enableLiveVideo, bool isMute, string serialNumber = "", string terminalMode = "", string terminalCPU = "", string terminalOS = "", bool resolutionChanged = false);

        void NotifyServerTerminalAndCameraInfo(DeviceResolutions rtmpResolutions, DeviceResolutions rtcResolutions);

		void NotifyServerJoinRoomSuccess(string roomId, string accountId, AccountType accountType);

		void Dispose();

		bool GetIsLiveRtcProtocol();

        bool StartSpeedTest();
    }
}
