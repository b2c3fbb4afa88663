using System;

namespace Alsaren.vCloud.Common.Terminal.DeviceLogs
{
    /// <summary>
    /// A general device log entry that carries its type and time.
    /// </summary>
    public class DeviceLogInfo:IDeviceLogInfo
    {
        /// <summary>
        /// 设备日志类型
        /// </summary>
        public DeviceLogType DeviceLogType { get; set; }

        /// <summary>
        /// 设备日志时间
        /// </summary>
        public DateTime LogTime { get; set; }

        /// <summary>
        /// 设备日志内容
        /// </summary>
        public string LogContent { get; set; }
    }
}
