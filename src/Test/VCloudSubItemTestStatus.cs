/*
 * Result of a test sub-item: Failed at zero, Successful or Timeout.
 */
namespace Alsaren.vCloud.Common.Terminal.Test
{
	public enum VCloudSubItemTestStatus
	{
		Failed = 0,
		Successful,
		Timeout
	}
}
