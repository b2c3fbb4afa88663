/*
 * Declares a video pusher that starts and stops from a push configuration, reports terminal and
 * camera sizes, raises preview frames, and runs a speed test.
 */
using System;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public interface IPusher
    {
        int TerminalWidth { get; }
        int TerminalHeight { get; }
        int CameraWidth { get; }
        int CameraHeight { get; }

        bool Start(CombineSmartPushConfiguration configuration);

        bool Stop();

        event EventHandler<VideoFrameData> PreviewCameraCapured;

        void UpdateResolution(CombineSmartPushConfiguration configuration);

        void SetMute(bool isMute);

        void SetPreviewCamera(bool isShowPreview);

        /// <summary>
        /// The app id is an unsigned 32-bit value.
        /// </summary>
        bool StartSpeedTest(UInt32 appId, string userid, string userSign);

        void StopSpeedTest();
    }
}
