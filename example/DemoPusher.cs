/*
 * Implements the pusher interface without moving any video. Start and Stop only report Pushing or
 * Stopped through the callback given at construction, and both return true. The sizes are fixed,
 * the speed test returns false, and the other calls do nothing.
 */
using System;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Push.Configuration;

namespace Example
{
    /// <summary>
    /// A pusher that sends no video: it only reports the live states a real pusher would.
    /// </summary>
    public class DemoPusher : IPusher
    {
        /// <summary>
        /// The only state the pusher keeps. The factories in Program pass in the callback that the
        /// live video code hands them.
        /// </summary>
        private readonly Action<LiveStates> _reportState;

        public DemoPusher(Action<LiveStates> reportState)
        {
            _reportState = reportState;
        }

        /// <summary>
        /// Fixed values that do not depend on any configuration passed to Start or
        /// UpdateResolution.
        /// </summary>
        public int TerminalWidth => 1280;

        public int TerminalHeight => 720;

        public int CameraWidth => 640;

        public int CameraHeight => 480;

        public event EventHandler<VideoFrameData> PreviewCameraCapured;

        public bool Start(CombineSmartPushConfiguration configuration)
        {
            // The configuration is ignored, so Start reports success even with a null or empty
            // one.
            _reportState(LiveStates.Pushing);
            return true;
        }

        public bool Stop()
        {
            _reportState(LiveStates.Stopped);
            return true;
        }

        public void UpdateResolution(CombineSmartPushConfiguration configuration)
        {
        }

        public void SetMute(bool isMute)
        {
        }

        public void SetPreviewCamera(bool isShowPreview)
        {
        }

        public bool StartSpeedTest(uint appId, string userid, string userSign)
        {
            return false;
        }

        public void StopSpeedTest()
        {
        }
    }
}
