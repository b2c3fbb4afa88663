/*
 * Shared log-text contract, implemented by DeviceLogInfo and DeviceExamLogInfo, taken by
 * UploadDeviceLogs.
 */
namespace Alsaren.vCloud.Common.Terminal.DeviceLogs
{
    public interface IDeviceLogInfo
    {
        /// <summary>
        /// 设备日志内容
        /// </summary>
        string LogContent { get; set; }
    }
}
