/*
 * Describes one push session's settings and renders them as a command-line argument string for a
 * push process. The abstract base stores mode, devices, resolution, preview and push flags. The
 * screen and camera subclasses fix the mode, and each formats ToArguments in its own order. Every
 * rendered string carries the current process ID.
 */
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Push.Configuration;
using System.Diagnostics;
using Alsaren.vCloud.Common.Utilities;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{

    public abstract class PushConfiguration
    {
        /// <summary>
        /// Mode, EnablePreviewImage and PushAppLogPath are get-only, so these constructors are the
        /// only place they are set; both subclasses call the last constructor.
        /// </summary>
        protected PushConfiguration(PushMode mode, bool enablePreviewImage, bool showPreviewImage)
        {
            Mode = mode;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
        }

        protected PushConfiguration(PushMode mode, string audioDevicePath, bool enablePreviewImage, bool showPreviewImage)
        {
            Mode = mode;
            AudioDevicePath = audioDevicePath;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
        }

        protected PushConfiguration(PushMode mode, string audioDevicePath, ResolutionMode rMode, bool enablePreviewImage, bool showPreviewImage)
        {
            Mode = mode;
            AudioDevicePath = audioDevicePath;
            Resolution = rMode;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
        }

        protected PushConfiguration(
            PushMode mode,
            string audioDevicePath,
            ResolutionMode rMode, 
            string pushAppLogPath = "",
            bool enablePreviewImage = false,
            bool showPreviewImage = false)
        {
            Mode = mode;
            AudioDevicePath = audioDevicePath;
            Resolution = rMode;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
            PushAppLogPath = pushAppLogPath;
        }

        /// <summary>
        /// No constructor sets PushUrl or ShouldPushData, so they render as empty text and False
        /// until assigned.
        /// </summary>
        public string PushUrl { get; set; }
        public PushMode Mode { get; }
        public string AudioDevicePath { get; set; }
        public ResolutionMode Resolution { get; set; }

        public string PushAppLogPath { get; }

        public bool EnablePreviewImage { get; }
        public bool ShowPreviewImage { get; set; }
        public bool ShouldPushData { get; set; }

        public string VideoDevicePath { get; set; }
        /// <summary>
        /// Any mode other than Screen, including All, renders as "Camera".
        /// </summary>
        protected string GetModeString()
        {
            if (Mode == PushMode.Screen)
            {
                return "Screen";
            }
            else
            {
                return "Camera";
            }
        }
        public abstract string ToArguments();
    }

    public class ScreenPushConfiguration : PushConfiguration
    {
        /// <summary>
        /// The resolution comes before the video device here, the reverse of the camera
        /// constructor's order.
        /// </summary>
        public ScreenPushConfiguration(
            ResolutionMode rMode,
            string videoDevicePath, 
            string audioDevicePath = "",
            string pushLogPath = "",
            bool enablePreviewImage = false,
            bool showPreviewImage = false) : base(PushMode.Screen, audioDevicePath, rMode, pushLogPath, enablePreviewImage, showPreviewImage)
        {
            VideoDevicePath = videoDevicePath;
        }

        public override string ToArguments()
        {
            // For example, this renders "url" /p:plp="log" /p:m=Screen /p:vdp="video"
            // /p:adp="audio" /p:irm="resolution" /p:pid=1234 /p:epi=False /p:spi=False
            // /p:spd=False. Booleans print as True or False, and null strings print as empty text.
            return $@"""{PushUrl}"" /p:plp=""{PushAppLogPath}"" /p:m={GetModeString()} /p:vdp=""{VideoDevicePath}"" /p:adp=""{AudioDevicePath}"" /p:irm=""{
                    Resolution
                }"" /p:pid={Process.GetCurrentProcess().Id} /p:epi={EnablePreviewImage} /p:spi={ShowPreviewImage} /p:" +
            $@"spd={ShouldPushData}";
        }
    }
    public class CameraPushConfiguration : PushConfiguration
    {
        /// <summary>
        /// The base VideoDevicePath, so a value set through a PushConfiguration reference is the
        /// one ToArguments writes.
        /// </summary>
        public new string VideoDevicePath { get => base.VideoDevicePath; set => base.VideoDevicePath = value; }

        public CameraPushConfiguration(
            string videoDevicePath, 
            ResolutionMode rMode, 
            string audioDevicePath = "",
            string pushLogPath = "",
            bool enablePreviewImage = false,
            bool showPreviewImage = false) : base(PushMode.Camera, audioDevicePath, rMode, pushLogPath, enablePreviewImage, showPreviewImage)
        {
            VideoDevicePath = videoDevicePath;
        }

        public override string ToArguments()
        {
            // Uses the same keys as the screen form, but irm comes before adp and pid is preceded
            // by two spaces; the mode always renders as Camera.
            return $@"""{PushUrl}"" /p:plp=""{PushAppLogPath}"" /p:m={GetModeString()} /p:vdp=""{VideoDevicePath}"" /p:irm=""{
                    Resolution}"" /p:adp=""{AudioDevicePath}""  /p:pid={Process.GetCurrentProcess().Id} /p:epi={EnablePreviewImage} /p:spi={ShowPreviewImage} /p:spd={
                    ShouldPushData}";
        }
    }

    /// <summary>
    /// Holds the frame rate and frame size of one device mode; all three values are fixed at
    /// construction.
    /// </summary>
    public class DeviceResolution
    {
        public DeviceResolution(int averageFrameRate, int frameHeight, int frameWidth)
        {
            AverageFrameRate = averageFrameRate;
            FrameHeight = frameHeight;
            FrameWidth = frameWidth;
        }

        public int AverageFrameRate { get; }
        public int FrameHeight { get; }
        public int FrameWidth { get; }

        public override string ToString()
        {
            // Height comes before width; for example, 30 frames at 1280 by 720 prints 30;720;1280.
            return $"{AverageFrameRate};{FrameHeight};{FrameWidth}";
        }
    }
}
