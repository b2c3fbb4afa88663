/*
 * Two live-video command codes: Start is zero, Stop is one.
 */
namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
	public enum LiveVideoCommandType
	{
		Start = 0x00,
		Stop = 0x01,
	} 
}
