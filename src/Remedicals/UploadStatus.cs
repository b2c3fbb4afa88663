/*
 * Upload states, from Idle at zero through Fail and then Deleted.
 */
namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
	public enum UploadStatus
	{
		Idle = 0,

		Waiting,

		Uploading,

		Uploaded,

		Fail,

        Deleted
	}
}
