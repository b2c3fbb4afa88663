namespace Alsaren.vCloud.Common.Terminal.DeviceLogs
{
    /// <summary>
    /// 设备日志类型
    /// </summary>
    public enum DeviceLogType
    {
        /// <summary>
        /// 开机事件
        /// </summary>
        TurnOn = 0x0000,
        /// <summary>
        /// 关机事件
        /// </summary>
        TurnOff = 0x0001,
        /// <summary>
        /// 故障事件
        /// </summary>
        Malfunction = 0x0002,
        /// <summary>
        /// 开始检查事件
        /// </summary>
        ExamStarted = 0x0003,
        /// <summary>
        /// 检查完成事件
        /// </summary>
        ExamEnd = 0x0004,
        ///<summary>
        /// 其他事件
        ///</summary>
        Other = 0x0005
    }
}
