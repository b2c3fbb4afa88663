/*
 * Computes the video sizes used for live streaming from the terminal screen and camera sizes,
 * separately for the RTC and RTMP paths. Each Set method stores the original sizes and then
 * recomputes both paths: the terminal size is capped in height with its width rounded up to a
 * multiple of 16, the camera size passes through unchanged, and the applied scale factors go into
 * RtcRate and RtmpRate. The Get methods only read these stored results, so they reflect the last
 * Set call. One shared instance is reached through Instance.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public class VideoResolutionHelper
    {
        private const  int RtcMaxWidth=1600;
        /// <summary>
        /// Caps the terminal height at 900 whenever the camera is enabled, for the RTMP path as
        /// well as RTC.
        /// </summary>
        private const int RtcMaxHeight = 900;
        /// <summary>
        /// MaxHeight (1080) is the cap when the camera is off; MaxWidth and MaxHeight also form the
        /// fixed RTC combined size in GetCombineSize.
        /// </summary>
        public int MaxWidth { get; } = 1920;
        public int MaxHeight { get; } = 1080;

        private static VideoResolutionHelper _instance;

        public static VideoResolutionHelper Instance
        {
            // Created on first access; with the constructor private, this is the only instance.
            get { return _instance ?? (_instance = new VideoResolutionHelper()); }
        }

        private DeviceResolutions _rtcResolutions;
        private DeviceResolutions _rtmpResolutions;
        /// <summary>
        /// Holds the unscaled inputs; SetTerminalResolution and SetCameraResolution each update
        /// only half of it, so values from earlier calls carry over.
        /// </summary>
        private DeviceResolutions _originalResolutions;

        public CompressRate RtcRate { get; private set; }
        public CompressRate RtmpRate { get; private set; }

        private VideoResolutionHelper()
        {
            RtcRate = new CompressRate();
            RtmpRate = new CompressRate();
            _rtcResolutions=new DeviceResolutions();
            _rtmpResolutions=new DeviceResolutions();
            _originalResolutions=new DeviceResolutions();
        }

        public void SetOriginalResolutions(int terminalWidth, int terminalHeight, int cameraWidth,int cameraHeight,bool cameraEnable)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] SetOriginalResolutions,{terminalWidth},{terminalHeight},{cameraWidth},{cameraHeight}");
            _originalResolutions.TerminalWidth = terminalWidth;
            _originalResolutions.TerminalHeight = terminalHeight;
            _originalResolutions.CameraWidth = cameraWidth;
            _originalResolutions.CameraHeight = cameraHeight;
            // cameraEnable is not stored, so every Set call must pass the current camera state or
            // the height cap switches between 900 and 1080.
            SetRtcResolution(cameraEnable);
            SetRtmpResolution(cameraEnable);
        }

        public void SetTerminalResolution(int terminalWidth, int terminalHeight, bool cameraEnable)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] SetTerminalResolutions,{terminalWidth},{terminalHeight}");
            _originalResolutions.TerminalWidth = terminalWidth;
            _originalResolutions.TerminalHeight = terminalHeight;
            SetRtcResolution(cameraEnable);
            SetRtmpResolution(cameraEnable);
        }

        public void SetCameraResolution(int cameraWidth, int cameraHeight,bool cameraEnable)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] SetCameraResolutions,{cameraWidth},{cameraHeight}");
            _originalResolutions.CameraWidth = cameraWidth;
            _originalResolutions.CameraHeight = cameraHeight;
            SetRtcResolution(cameraEnable);
            SetRtmpResolution(cameraEnable);
        }

        public void GetTerminalResolution(bool isRtc, out int width, out int height)
        {
            try
            {
                Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] GetTerminalResolution");
                // Returns the scaled size; on a NullReferenceException both outputs become 0
                // instead of the exception reaching the caller.
                width= isRtc? _rtcResolutions.TerminalWidth:_rtmpResolutions.TerminalWidth;
                height=isRtc? _rtcResolutions.TerminalHeight:_rtmpResolutions.TerminalHeight;
            }
            catch (NullReferenceException)
            {
                Logger.WriteLineError($"[{nameof(VideoResolutionHelper)}] GetTerminalResolution Error,IsRtc:{isRtc}");
                width = 0;
                height = 0;
            }
           
        }

        public void GetCameraResolution(bool isRtc, out int width, out int height)
        {
            try
            {
                Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] GetCameraResolution");
                // Camera sizes are the originals, as no path scales them.
                width= isRtc? _rtcResolutions.CameraWidth:_rtmpResolutions.CameraWidth;
                height=isRtc? _rtcResolutions.CameraHeight:_rtmpResolutions.CameraHeight;
            }
            catch (NullReferenceException)
            {
                Logger.WriteLineError($"[{nameof(VideoResolutionHelper)}] GetCameraResolution Error,IsRtc:{isRtc}");
                width = 0;
                height = 0;
            }
           
        }

        public void GetResolutions(out DeviceResolutions rtcResolution, out DeviceResolutions rtmpResolution)
        {
            rtcResolution = _rtcResolutions;
            rtmpResolution = _rtmpResolutions;
        }

        public int GetTerminalWidth(bool isRtc)
        {
            return isRtc ? _rtcResolutions.TerminalWidth : _rtmpResolutions.TerminalWidth;
        }

        public int GetTerminalHeight(bool isRtc)
        {
            return isRtc ? _rtcResolutions.TerminalHeight : _rtmpResolutions.TerminalHeight;
        }

        public int GetCameraWidth(bool isRtc)
        {
            return isRtc ? _rtcResolutions.CameraWidth : _rtmpResolutions.CameraWidth;
        }

        public int GetCameraHeight(bool isRtc)
        {
            return isRtc ? _rtcResolutions.CameraHeight : _rtmpResolutions.CameraHeight;
        }

        public void GetTerminalRate(bool isRtc, out float widthRate, out float heightRate)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] GetTerminalRate");
            // Rates are output size divided by original size, e.g. 1136/1280 = 0.8875; 1 means
            // unchanged.
            widthRate = isRtc?RtcRate.TerminalWidthRate:RtmpRate.TerminalWidthRate;
            heightRate = isRtc?RtcRate.TerminalHeightRate:RtmpRate.TerminalHeightRate;
        }

        public void GetCameraRate(bool isRtc, out float widthRate, out float heightRate)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] GetCameraRate");
            // Camera rates are always reset to 1 by the Set methods because camera sizes are never
            // scaled.
            widthRate = isRtc? RtcRate.CameraWidthRate:RtmpRate.CameraWidthRate;
            heightRate = isRtc?RtcRate.CameraHeightRate:RtmpRate.CameraHeightRate;
        }

        public void GetCombineSize(bool isRtc, out int width, out int height)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] GetCombineSize");
            if (isRtc)
            {
                // RTC always reports the fixed 1920x1080 canvas, whatever sizes are stored.
                width = MaxWidth;
                height = MaxHeight;
                return;
            }

            // RTMP places terminal and camera side by side: widths add and the taller height wins,
            // e.g. 1440x900 with 640x480 gives 2080x900.
            width = _rtmpResolutions.TerminalWidth + _rtmpResolutions.CameraWidth;
            height = Math.Max(_rtmpResolutions.TerminalHeight, _rtmpResolutions.CameraHeight);
        }

        /// <summary>
        /// Runs the same computation as SetRtcResolution from the same originals and cap, so after
        /// any Set call both paths hold equal sizes and rates.
        /// </summary>
        private void SetRtmpResolution(bool cameraEnable)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] SetRtmpResolution");
            var tw = _originalResolutions.TerminalWidth;
            var th = _originalResolutions.TerminalHeight;
            var iw = _originalResolutions.CameraWidth ;
            var ih = _originalResolutions.CameraHeight;

            GetRateByHeight(ref tw, ref th, out var twr, out var thr, cameraEnable ? RtcMaxHeight : MaxHeight);
            _rtmpResolutions.TerminalWidth = tw;
            _rtmpResolutions.TerminalHeight = th;
            _rtmpResolutions.CameraWidth = iw;
            _rtmpResolutions.CameraHeight = ih;
            RtmpRate.TerminalWidthRate = twr;
            RtmpRate.TerminalHeightRate = thr;
            RtmpRate.CameraWidthRate = 1;
            RtmpRate.CameraHeightRate = 1;
        }

        private void SetRtcResolution(bool cameraEnable)
        {
            Logger.WriteLineInfo($"[{nameof(VideoResolutionHelper)}] SetRtcResolution");
            var tw = _originalResolutions.TerminalWidth;
            var th = _originalResolutions.TerminalHeight;

            var iw = _originalResolutions.CameraWidth;
            var ih = _originalResolutions.CameraHeight;

            GetRateByHeight(ref tw, ref th, out var twr, out var thr, cameraEnable ? RtcMaxHeight : MaxHeight);
            _rtcResolutions.TerminalWidth = tw;
            _rtcResolutions.TerminalHeight = th;
            _rtcResolutions.CameraWidth = iw;
            _rtcResolutions.CameraHeight = ih;
            RtcRate.TerminalWidthRate = twr;
            RtcRate.TerminalHeightRate = thr;
            RtcRate.CameraWidthRate = 1;
            RtcRate.CameraHeightRate = 1;
        }

        /// <summary>
        /// Caps height at maxHeight and keeps width a multiple of 16, returning the rates actually
        /// achieved. Over the cap, e.g. 1280x1024 with cap 900: hr is 0.8789, height becomes 900,
        /// width (int)1125 rounds up to 1136, so widthRate is 0.8875 while heightRate stays 0.8789.
        /// </summary>
        private void GetRateByHeight(ref int width,ref int height,out float widthRate, out float heightRate,int maxHeight)
        {
            widthRate = 1;
            heightRate = 1;
            if (height > maxHeight)
            {
                var hr = maxHeight * 1f / height;
                heightRate = hr;
                widthRate = hr;
                height = maxHeight;
                var w = (int) (width * hr);
                w = CalibrationResolution(w);
                widthRate = w * 1f / width;
                width = w;
            }
            else
            {
                // Under the cap only width is corrected, and height follows: 1366x768 gives width
                // 1376, scale 1.0073, height (int)773.6 = 773, made even to 772, heightRate
                // 772/768; sizes can thus grow slightly. A width already a multiple of 16 leaves
                // both sides and rates untouched.
                var cw = CalibrationResolution(width);
                if (cw != width)
                {
                    var scale = cw * 1f / width;
                    width = cw;
                    widthRate = scale;
                    heightRate = scale;
                    var h = (int) (scale * height);
                    if (h % 2 != 0)
                    {
                        h -= 1;
                    }
                    heightRate = h * 1f / height;
                    height = h;
                }
            }
        }

        private void GetRateByWidth(ref int width, ref int height, out float widthRate, out float heightRate, int maxWidth)
        {
            widthRate = 1;
            heightRate = 1;
            if (width > maxWidth)
            {
                var wr = maxWidth * 1f / width;
                widthRate = wr;
                heightRate = wr;
                width = maxWidth;
                var h = (int)(height * wr);
                if (height % 2 != 0)
                {
                    h -= 1;
                    heightRate = h * 1f / height;
                }
                height = h;
            }
        }

        /// <summary>
        /// Rounds up to the next multiple of 16: 1366 gives 1376, while 1920 and 0 stay as they
        /// are.
        /// </summary>
        private int CalibrationResolution(int width)
        {
            var over = width % 16;
            if (over != 0)
            {
                return width + (16 - over);
            }
            return width;
        }
    }

    /// <summary>
    /// Scale factors from original to output size; all start at 1, which is what the rate getters
    /// report before any Set call.
    /// </summary>
    public class CompressRate {
        public float TerminalWidthRate { get; set; }
        public float TerminalHeightRate { get; set; }
        public float CameraWidthRate { get; set; }
        public float CameraHeightRate { get; set; }

        public CompressRate()
        {
            TerminalWidthRate = 1;
            TerminalHeightRate = 1;
            CameraWidthRate = 1;
            CameraHeightRate = 1;
        }
    }
}
