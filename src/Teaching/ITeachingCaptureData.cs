/*
 * One user's screen capture with a file path and upload status; it uploads to the given storage
 * info and raises StatusChanged.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
	public interface ITeachingCaptureData
	{
        string Id { get; }
        string UserId { get; }
		Remedicals.UploadStatus Status { get; }
        string VidFilePath { get;  }

        void Upload(Storage.Upload.StorageInfo storageInfo);

        void Update();

		event EventHandler StatusChanged;

        void ForceUpdateStaus(Remedicals.UploadStatus status);

        void Delete();
	}
}
