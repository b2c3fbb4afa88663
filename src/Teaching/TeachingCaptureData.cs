/*
 * Holds one capture on disk as two files named by its Id: a copy of the source as .vid and a text
 * record as .tcd. Both sit in a folder chosen by status, Upload for Idle, Waiting and Uploading,
 * and Failed for Fail. Changing Status moves both files to the new status folder, or deletes them
 * for Uploaded and Deleted, and then raises StatusChanged. Upload sends the .vid through
 * UploadHelper and registers it with the server, and Dispose writes the record again unless the
 * capture is finished.
 */
using System;
using System.IO;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Teaching;

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
    internal class TeachingCaptureData : ITeachingCaptureData
    {
        private UploadStatus _status;
        private bool _disposed;
        private readonly ClientLeaf _leaf;
        private string _captureDataFilePath;
        /// <summary>
        /// Source file name without its extension, sent to the server as the record's application.
        /// </summary>
        private string _fileName;
        public string Id { get; }

        public event EventHandler StatusChanged;
        /// <summary>
        /// 原始文件路径
        /// </summary>
        public string OrginalFilePath { get; }

        public string UserId { get; }

        public UploadStatus Status
        {
            get
            {
                return _status;
            }
            // Files are found by the old status, so Delete and Move receive it. Once a capture is
            // Deleted, any further change throws from the folder lookup. The event fires after the
            // files are in place.
            internal set
            {
                if (_status != value)
                {
                    UploadStatus old = _status;
                    _status = value;
                    if (_status == UploadStatus.Uploaded || _status == UploadStatus.Deleted)
                    {
                        Delete(old);
                    }
                    else
                    {
                        Move(old, _status);
                    }
                    OnStatusChanged();
                }
            }
        }

        public string VidFilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// Id and status are set before the copy and the save, because both build their paths from
        /// them. VidFilePath is empty when the source file does not exist.
        /// </summary>
        public TeachingCaptureData(ClientLeaf leaf, string vidFilePath, string id, string userId, UploadStatus status)
        {
            _leaf = leaf;
            _status = status;
            Id = id;
            OrginalFilePath = vidFilePath;
            _fileName = GetFileName(vidFilePath);
            UserId = userId;
            VidFilePath = CopyVidFile(vidFilePath, _status);
            Save();
        }

        ~TeachingCaptureData()
        {
            DoDispose();
        }

        public void Upload(StorageInfo storageInfo)
        {
            // Both checks throw InvalidOperationException, which the uploader treats as a failure
            // rather than as a missing file.
            if (string.IsNullOrWhiteSpace(VidFilePath))
            {
                throw new InvalidOperationException("Can not get the vid file:" + VidFilePath);
            }

            if (string.IsNullOrWhiteSpace(UserId))
            {
                throw new InvalidOperationException("Can not get userId,vid file path:" + VidFilePath);
            }

            string imageFileToken = UploadHelper.UploadFile(storageInfo, VidFilePath,"",null,null,true);

            using (AddTeachingRecordDatasRequest request = MessagePool.GetMessage<AddTeachingRecordDatasRequest>())
            {
                request.StudentId = UserId;
                request.DataType = VidType.Captured;
                request.Application = _fileName;
                request.ImageFileToken = imageFileToken;
                
                // A null conversion, from no reply or a reply of another kind, throws after the
                // file has already been uploaded.
                AddTeachingRecordDataSuccess result = AddTeachingRecordDataSuccess.Convert(_leaf.Send(request));
                if (result == null)
                {
                    throw new InvalidOperationException("AddRecordDataRequest fail.");
                }
            }
        }

        public void Update()
        {
            Save();
        }

        /// <summary>
        /// Public way to set a status from outside; it goes through the setter, so the files move
        /// and the event fires.
        /// </summary>
        public void ForceUpdateStaus(UploadStatus status)
        {
            Status = status;
        }

        public void Delete()
        {
            Status = UploadStatus.Deleted;
        }

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        // set fileName as application, for example, timstamp.jpeg, return timstamp
        private string GetFileName(string path)
        {
            string name = Path.GetFileName(path);
            string extension = Path.GetExtension(path);
            string fileName = string.Empty;
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(extension))
            {
                // Replace removes every occurrence of the extension text, so a.jpeg.jpeg gives a.
                // A path without an extension gives an empty name.
                fileName = name.Replace(extension, string.Empty);
            }
            return fileName;
        }

        private string CopyVidFile(string filePath, UploadStatus status)
        {
            if (File.Exists(filePath))
            {
                string vidfilePath = GetVidFilePath(status);
                // An existing copy in the status folder is kept and reused rather than
                // overwritten.
                if (!File.Exists(vidfilePath))
                {
                    File.Copy(filePath, vidfilePath);
                }
                return vidfilePath;
            }
            return string.Empty;
        }

        private void Save()
        {
            // The record is written to the folder of the current status, and the path is
            // recalculated on each save.
            _captureDataFilePath = GetTeachingCaptureDataFilePath(Status);
            TeachingCaptureDataSerializer.Serialize(this, _captureDataFilePath);
        }

        private void Delete(UploadStatus status)
        {
            string file = GetTeachingCaptureDataFilePath(status);
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            string vidfile = GetVidFilePath(status);
            if (File.Exists(vidfile))
            {
                File.Delete(vidfile);
            }
        }

        /// <summary>
        /// Each file moves only when it exists at the source and nothing is at the destination.
        /// When both statuses share a folder, source equals destination and nothing happens.
        /// </summary>
        private void Move(UploadStatus source, UploadStatus dest)
        {
            string sourcefile = GetTeachingCaptureDataFilePath(source);
            string destfile = GetTeachingCaptureDataFilePath(dest);
            if (File.Exists(sourcefile) && !File.Exists(destfile))
            {
                File.Move(sourcefile, destfile);
                _captureDataFilePath = destfile;
            }

            string sourceVidfile = GetVidFilePath(source);
            string destVidfile = GetVidFilePath(dest);
            if (File.Exists(sourceVidfile) && !File.Exists(destVidfile))
            {
                File.Move(sourceVidfile, destVidfile);
                VidFilePath = destVidfile;
            }
        }

        private string GetTeachingCaptureDataFilePath(UploadStatus status)
        {
            string rootfolder = GetUploadStatusFolder(status);
            string fileName = Id + ".tcd";
            return Path.Combine(rootfolder, fileName);
        }

        private string GetVidFilePath(UploadStatus status)
        {
            string rootfolder = GetUploadStatusFolder(status);
            string fileName = Id + ".vid";
            return Path.Combine(rootfolder, fileName);
        }

        /// <summary>
        /// Uploaded matches neither branch, so it maps to the RemoteExamination folder itself.
        /// Deleted has no folder at all and throws.
        /// </summary>
        private string GetUploadStatusFolder(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }

            string subFolderName = string.Empty;
            if (status == UploadStatus.Idle ||
                status == UploadStatus.Waiting ||
                status == UploadStatus.Uploading)
            {
                subFolderName = "Upload";
            }
            if (status == UploadStatus.Fail)
            {
                subFolderName = "Failed";
            }

            return GetWorkingFolder(subFolderName);
        }

        private string GetWorkingFolder(string subFolder)
        {
            string folder = Path.Combine(vCloudTerminal.WorkingFolder, "RemoteExamination", subFolder);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        private void DoDispose()
        {
            if (!_disposed)
            {
                // Saving is skipped for finished captures because their files are already deleted.
                // A Deleted status would also make the folder lookup throw.
                if (Status != UploadStatus.Uploaded && Status != UploadStatus.Deleted)
                {
                    Save(); //对pending和Failed的要保存
                }
                _disposed = true;
            }
        }

        #region IDISPOSE
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
