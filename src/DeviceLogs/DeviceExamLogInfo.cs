using System;

namespace Alsaren.vCloud.Common.Terminal.DeviceLogs
{
    /// <summary>
    /// 设备检查日志信息
    /// </summary>
    public class DeviceExamLogInfo:IDeviceLogInfo
    {
        /// <summary>
        /// 患者ID
        /// </summary>
        public string PatientId { get; set; }

        /// <summary>
        /// 检查ID
        /// </summary>
        public string ExamId { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 设备日志内容
        /// </summary>
        public string LogContent { get; set; }
    }
}
