/*
 * Immutable answer of GetLastLogTimeFromServer with three timestamps: the latest log of any kind
 * and the latest turn-on and turn-off logs. Unlike the nullable times of DeviceExamLogInfo, these
 * are plain DateTime values, so each always holds some time.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.DeviceLogs
{
    /// <summary>
    /// 设备最后日志时间信息
    /// </summary>
    public class DeviceLastLogTimeInfo
    {
        /// <summary>
        /// 最后日志时间
        /// </summary>
        public DateTime LastLogTime { get; }
        /// <summary>
        /// 最后开机日志时间
        /// </summary>
        public DateTime LastTurnOnTime { get; }
        /// <summary>
        /// 最后关机日志时间
        /// </summary>
        public DateTime LastTurnOffTime { get; }

        public DeviceLastLogTimeInfo(DateTime lastLogTime, DateTime lastTurnOnTime, DateTime lastTurnOffTime)
        {
            LastLogTime = lastLogTime;
            LastTurnOnTime = lastTurnOnTime;
            LastTurnOffTime = lastTurnOffTime;
        }
    }
}
