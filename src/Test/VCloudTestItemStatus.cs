/*
 * Progress of a test item, from None at zero through done, failed, skipped and timeout.
 */
namespace Alsaren.vCloud.Common.Terminal.Test
{
	public enum VCloudTestItemStatus
	{
		None = 0,
		TestBeginned,
		TestDone,
		TestFailed,
		CanSkipped,
		Skipped,
		TestTimeout
	}
}
