/*
 * Unknown is -1, Success is 0, and each failure counts up from 1.
 */
namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
	public enum LiveVideoStatus
	{
		Unknown = -1,
		Success = 0,
		InvalidTerminalId,
		NoVideoInputDevice,
		VideoInputDeviceIoError,
		PushFailed,
		DeviceIsInSetting,
	}
}
