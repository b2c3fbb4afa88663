/*
 * Runs a student's session on a teaching terminal. Login goes either through StudentLogin or
 * through a scanned unique code whose success notification arrives over the leaf, and a successful
 * login reloads that student's unfinished captures from disk. Captures are made by
 * CreateCaptureData, registered and queued by UploadCaptureData, and uploaded by UploadToTeaching.
 * Their status changes flow back through OnCaptureDataStatusChanged, which drops finished entries
 * and raises CaptureDataChanged. The dictionary of held captures and the cached storage info are
 * shared by these paths, and Dispose releases the captures, which saves unfinished ones to disk
 * for the next login.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities.Executors;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Teaching;

#endregion

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
    internal class Teaching : ITeaching
    {
        /// <summary>
        /// Raised from the StudentState setter on every assignment, including an assignment of the
        /// same value.
        /// </summary>
        public event EventHandler<StudentAccountState> StudentAccountStateChanged;

        private readonly ClientLeaf _leaf;
        private readonly string _terminalId;
        /// <summary>
        /// Holds the captures of the current session, keyed by their Id. An entry leaves when its
        /// capture reaches Uploaded or Deleted, while failed captures stay so they can be listed
        /// and queued again.
        /// </summary>
        private readonly ConcurrentDictionary<string, TeachingCaptureData> _uploadingCaptureDatas =
            new ConcurrentDictionary<string, TeachingCaptureData>();
        private readonly SequenceExecutor<TeachingCaptureData> _uploader = new SequenceExecutor<TeachingCaptureData>("TeachingScanDataUploader");
        private string _currentStudentId;
        private string _currentStudentName;
        private StudentAccountState _studentState;
        private bool _disposed;
        /// <summary>
        /// Code from the last GetUniqueCode call; only a scan notification carrying this same
        /// non-empty code completes a login.
        /// </summary>
        private string _currentUniqueCode;
        /// <summary>
        /// Storage info fetched once from the server and reused for every upload. It is null until
        /// a fetch succeeds, and again after Dispose.
        /// </summary>
        private StorageInfo _terminalStorageInfo;
        private object _terminalStorageInfoLocker = new object();
        public string StudentId
        {
            get { return _currentStudentId; }
        }

        /// <summary>
        /// 当前登录学生姓名
        /// </summary>
        public string StudentName
        {
            get { return _currentStudentName; }
        }

        public StudentAccountState StudentState {
            get
            {
                return _studentState;
            }
            set
            {
                _studentState = value;
                StudentAccountStateChanged?.Invoke(this, _studentState);
            }
        }

        public event EventHandler<CaptureDataChangedArgs> CaptureDataChanged;

        public Teaching(string terminalId, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _leaf = leaf;
            _leaf.MessageArrived += OnMessageArrived;
            // The authorization callback is static on UploadHelper, so only the first instance to
            // find it unset supplies it, and later instances leave it as it is.
            if (UploadHelper.GetAuthorization == null)
            {
                UploadHelper.GetAuthorization = GetAuthorization;
            }
            _terminalStorageInfo = null;            
        }

        ~Teaching()
        {
            Dispose();
        }

        private void OnMessageArrived(object sender, Message e)
        {
            // Every message is tried against both notification types; a conversion that yields
            // null means the message is of another kind, and that branch is skipped.
            TeachingScanSuccessNotification notification = TeachingScanSuccessNotification.Convert(e);
            if (notification != null)
            {
                var notificationCode = notification.UniqueCode;
                Logger.WriteLineInfo($"Recieve Code:{notificationCode},currentCode:{_currentUniqueCode}");
                // A notification for another code is ignored. When GetUniqueCode has failed, the
                // stored code is empty and no notification can match.
                if (!string.IsNullOrEmpty(notificationCode) && _currentUniqueCode == notificationCode)
                {
                    StudentAccountState status = ConvertToStudentAccountState(notification.Status);
                    HandleLogin(status, notification.AccountId, notification.AccountName);
                }
            }
            TeachingAccountReplacedNotification replaceNotification = TeachingAccountReplacedNotification.Convert(e);
            // Only the account logged in here is marked Replaced, and the stored student id is
            // kept.
            if (replaceNotification != null && _currentStudentId == replaceNotification.AccountId)
            {
                StudentState = StudentAccountState.Replaced;
            }
        }

        /// <summary>
        /// 处理学生登录结果
        /// </summary>
        /// <param name="status"></param>
        /// <param name="studentId"></param>
        /// <param name="studentName"></param>
        private void HandleLogin(StudentAccountState status, string studentId, string studentName)
        {
            // Only a Connected result stores the identity and reloads captures. The state is
            // published last, so subscribers see Connected after the reloaded captures have been
            // announced.
            if (status == StudentAccountState.Connected)
            {
                Logger.WriteLineInfo($"Student Login Success:{studentId},{studentName}");
                _currentStudentId = studentId;
                _currentStudentName = studentName;
                LoadScanDatas(); //登录成功后读取学生扫描数据                
            }
            StudentState = status;
        }

        /// <summary>
        /// 学生登陆
        /// </summary>
        /// <param name="accountName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public StudentAccountState StudentLogin(string accountName, string password)
        {
            using (TerminalTeachingLoginRequest request = MessagePool.GetMessage<TerminalTeachingLoginRequest>())
            {
                request.TerminalId = _terminalId;
                request.Name = accountName;
                request.Password = password;
                // A null conversion, whether no reply or a reply of another kind, ends at Unknown
                // without calling HandleLogin, so the state property and its event are left
                // untouched.
                var result = TerminalTeachingLoginResult.Convert(_leaf.Send(request));
                if (result != null)
                {
                    StudentAccountState status = ConvertToStudentAccountState(result.Status);
                    // The reply supplies the account id, while the stored name is the account name
                    // typed at login.
                    HandleLogin(status, result.AccountId, accountName);
                    return status;
                }
            }
            return StudentAccountState.Unknown;
        }

        private StudentAccountState ConvertToStudentAccountState(Protocol.Infrastructures.LoginStatus status)
        {
            // Maps the protocol login status one to one onto the account state; any other value
            // becomes Unknown.
            switch (status)
            {
                case Protocol.Infrastructures.LoginStatus.Success:
                    return StudentAccountState.Connected;
                case Protocol.Infrastructures.LoginStatus.WrongAccount:
                    return StudentAccountState.WrongAccount;
                case Protocol.Infrastructures.LoginStatus.WrongPassword:
                    return StudentAccountState.WrongPassword;
                case Protocol.Infrastructures.LoginStatus.WrongRoleType:
                    return StudentAccountState.WrongRoleType;
                default:
                    return StudentAccountState.Unknown;
            }
        }

        /// <summary>
        /// 学生登出
        /// </summary>
        /// <returns></returns>
        public bool StudentLogOff()
        {
            using (TerminalTeachingLogoffRequest request = MessagePool.GetMessage<TerminalTeachingLogoffRequest>())
            {
                request.AccountId = _currentStudentId;
                var result = TerminalTeachingLogoffResult.Convert(_leaf.Send(request));
                // Only a reply with status Success clears the student id and sets DisConnected.
                // Any other outcome sets Unknown and returns false with the id still held.
                if (result != null && result.Status == Protocol.Infrastructures.LogoffStatus.Success)
                {
                    _currentStudentId = string.Empty;
                    StudentState = StudentAccountState.DisConnected;
                    return true;
                }
            }
            StudentState = StudentAccountState.Unknown;
            return false;
        }
        //从服务器获取登录用的唯一码
        public string GetUniqueCode()
        {
            using (GetTeachingUniqueCodeRequest request = MessagePool.GetMessage<GetTeachingUniqueCodeRequest>())
            {
                request.TerminalId = _terminalId;
                var message = _leaf.Send(request);
                if (message != null)
                {
                    var result = GetTeachingUniqueCodeResult.Convert(message);
                    if (result != null)
                    {
                        _currentUniqueCode = result.UniqueCode;
                        return result.UniqueCode;
                    }
                }                
            }
            // Clearing the code on failure keeps an earlier code from completing a login later.
            _currentUniqueCode = string.Empty;
            return string.Empty;
        }
        /// <summary>
        /// 获取尚未上传的扫描数据
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ITeachingCaptureData> GetCaptureDatas()
        {
            // ConcurrentDictionary.Values is a snapshot, so the caller can enumerate it while
            // uploads add and remove entries.
            return _uploadingCaptureDatas.Values;
        }
        
        /// <summary>
        /// 创建扫描数据，创建好的扫描数据，请使用UploadCaptureData方法上传数据到服务器
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public ITeachingCaptureData CreateCaptureData(string filePath, UploadStatus status)
        {
            // A capture needs a logged-in student as its owner and a source path; otherwise the
            // failure is logged and null is returned.
            if (string.IsNullOrEmpty(_currentStudentId) || string.IsNullOrEmpty(filePath))
            {
                Logger.WriteLineError($"StudentId:{_currentStudentId},filePath:{filePath}");
                return null;
            }

            // Format N gives 32 hex digits without hyphens. This Id names the capture's .tcd and
            // .vid files and keys the dictionary.
            string scanDataId = Guid.NewGuid().ToString("N");

            // The constructor already copies the source file and writes the .tcd record, so the
            // capture is on disk before it is uploaded.
            return new TeachingCaptureData(_leaf, filePath, scanDataId, _currentStudentId, status);
        }

        public void UploadCaptureData(ITeachingCaptureData data)
        {
            TeachingCaptureData captureData = data as TeachingCaptureData;
            if (captureData == null)
            {
                throw new InvalidOperationException("Not supported scan data.");
            }

            // When an entry with the same Id already exists, it is unhooked and, unless it is this
            // object, disposed before the new object replaces it, so only one instance reacts to
            // status events.
            _uploadingCaptureDatas.AddOrUpdate(captureData.Id,
                (s) => captureData,
                (s, exist) =>
                    {
                        exist.StatusChanged -= OnCaptureDataStatusChanged;
                        if (exist != captureData)
                        {
                            exist.Dispose();
                        }
                        return captureData;
                    });
            // Hooking after the swap leaves exactly one subscription even when the same object is
            // added again, because the update branch has just unhooked it.
            captureData.StatusChanged += OnCaptureDataStatusChanged;
            OnScanDataChanged(new CaptureDataChangedArgs(captureData, ScanDataChangeType.Added));

            // Waiting uses the same Upload folder as Idle and Uploading, so this moves nothing for
            // a new capture. A failed capture queued again here has its files moved out of the
            // Failed folder, and the setter also raises an Update change.
            captureData.Status = UploadStatus.Waiting;
            // The upload itself is left to the executor, which calls UploadToTeaching with this
            // capture.
            _uploader.Add(UploadToTeaching, captureData);
        }

        #region private functions

        /// <summary>
        /// Always returns true, also after a failure; the outcome is recorded in the capture's
        /// status instead.
        /// </summary>
        private bool UploadToTeaching(TeachingCaptureData data)
        {

            try
            {
                data.Status = UploadStatus.Uploading;
                //获取stroage信息  此处执行多次无妨，因函数内部已经有缓存机制
                StorageInfo storageInfo = GetTeachingStorageInfo();
                data.Upload(storageInfo);
                // Setting Uploaded deletes both files. Through the status event, it also removes
                // the entry from the dictionary and disposes it.
                data.Status = UploadStatus.Uploaded;
            }
            catch (Exception ex)
            {
                // A missing file cannot be retried, so the capture is marked Deleted, which
                // removes its remaining files and drops it from the dictionary.
                if (ex is FileNotFoundException)
                {
                    Logger.WriteLineError($"Update capture data error, it could be a file system error, so delete the file. studentId:{data.UserId}");
                    try
                    {
                        data.Delete();
                    }
                    catch (Exception extmp)
                    {
                        Logger.WriteLineError($"Delete capture data error, studentId:{data.UserId},{extmp}");

                    }
                }
                else if (ex is ConnectionTimeoutException)
                {
                    Logger.WriteLineError($"The network connection is abnormal. Please check your network status");
                    // Fail moves the .tcd and .vid into the Failed folder, but the moved .tcd
                    // still records the status of its last save, so Update rewrites it there with
                    // Fail.
                    data.Status = UploadStatus.Fail;
                    try
                    {
                        data.Update();
                    }
                    catch (Exception extmp)
                    {
                        Logger.WriteLineError($"update capture data error, studentId:{data.UserId}, {extmp}");
                    }
                }
                else
                {
                    // Any other error gets the same Fail handling as a timeout, differing only in
                    // the log line.
                    data.Status = UploadStatus.Fail;
                    try
                    {
                        data.Update();
                    }
                    catch (Exception extmp)
                    {
                        Logger.WriteLineError($"update capture data error, studentId:{data.UserId}, {extmp}");
                    }
                }

                Logger.WriteLineError($"Upload capture data error studentId:{data.UserId},{ex}");
            }
            return true;
        }

        private void OnScanDataChanged(CaptureDataChangedArgs e)
        {
            CaptureDataChanged?.Invoke(this, e);
        }

        private void LoadScanDatas()
        {
            // Every subfolder is searched, so records in both the Upload and the Failed folders
            // are found.
            string uploadFolder = Path.Combine(vCloudTerminal.WorkingFolder, "RemoteExamination");
            if (Directory.Exists(uploadFolder))
            {
                string[] subfolders = Directory.GetDirectories(uploadFolder);
                foreach (string subfolder in subfolders)
                {
                    string[] fileNames = Directory.GetFiles(subfolder, "*.tcd");
                    foreach (string fileName in fileNames)
                    {
                        // A capture already held, queued or uploading since an earlier login, is
                        // left to its upload; the file name is its Id.
                        if (_uploadingCaptureDatas.ContainsKey(Path.GetFileNameWithoutExtension(fileName)))
                        {
                            continue;
                        }
                        // Deserializing builds a new capture. Its constructor copies the source
                        // file again when no .vid exists and rewrites the .tcd; a missing or
                        // unreadable record gives null and is skipped.
                        TeachingCaptureData data = TeachingCaptureDataSerializer.Deserialize(_leaf, fileName);
                        if (data != null)
                        {
                            // Captures of other students stay on disk untouched until that student
                            // logs in.
                            if (data.UserId == _currentStudentId)
                            {
                                // The entry can already exist here only if the same Id was added
                                // after the check above. In that case the older object is unhooked
                                // and disposed.
                                _uploadingCaptureDatas.AddOrUpdate(data.Id,
                                                (s) => data,
                                                (s, exist) =>
                                                {
                                                    exist.StatusChanged -= OnCaptureDataStatusChanged;
                                                    exist.Dispose();
                                                    return data;
                                                });

                                data.StatusChanged += OnCaptureDataStatusChanged;

                                // Unfinished captures are queued again; failed ones are only
                                // announced and wait for a new UploadCaptureData call.
                                if (data.Status == UploadStatus.Idle ||
                                    data.Status == UploadStatus.Waiting ||
                                    data.Status == UploadStatus.Uploading)
                                {
                                    // UploadCaptureData keeps the entry just added, which is this
                                    // object, and reports it as added.
                                    UploadCaptureData(data);
                                }
                                else
                                {
                                    OnScanDataChanged(new CaptureDataChangedArgs(data, ScanDataChangeType.Added));
                                }
                            }
                        }
                    }
                }
            }
        }

        private void OnCaptureDataStatusChanged(object sender, EventArgs e)
        {
            TeachingCaptureData data = (TeachingCaptureData)sender;
            // Every status change is reported as Update before any removal. Listeners therefore
            // see Uploaded or Deleted first and then, for Uploaded, the Removed change.
            OnScanDataChanged(new CaptureDataChangedArgs(data, ScanDataChangeType.Update));

            TeachingCaptureData realdata;
            if (data.Status == UploadStatus.Uploaded)
            {
                // TryRemove fails when the entry is already gone, so the dispose and the Removed
                // event happen at most once per entry.
                if ( _uploadingCaptureDatas.TryRemove(data.Id, out realdata))
                {
                    realdata.StatusChanged -= OnCaptureDataStatusChanged;
                    realdata.Dispose();
                    OnScanDataChanged(new CaptureDataChangedArgs(realdata, ScanDataChangeType.Removed));
                }
            }
            TeachingCaptureData deletedData;
            // A deleted capture is only dropped and unhooked here; the setter has already removed
            // its files.
            if (data.Status == UploadStatus.Deleted)
            {
                if (_uploadingCaptureDatas.TryRemove(data.Id, out deletedData))
                {
                    deletedData.StatusChanged -= OnCaptureDataStatusChanged;
                }
            }
        }
        /// <summary>
        /// Disposing each held capture saves those not yet uploaded as .tcd files, which
        /// LoadScanDatas picks up at the next login. Each removal is announced as Removed.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                Logger.WriteLineError("Teaching Dispose");
                foreach (TeachingCaptureData data in _uploadingCaptureDatas.Values.ToArray())
                {
                    data.StatusChanged -= OnCaptureDataStatusChanged;
                    data.Dispose();

                    TeachingCaptureData realdata;
                    if (_uploadingCaptureDatas.TryRemove(data.Id, out realdata))
                    {
                        OnScanDataChanged(new CaptureDataChangedArgs(realdata, ScanDataChangeType.Removed));
                    }
                }

                _leaf.MessageArrived -= OnMessageArrived;

                _currentStudentId = string.Empty;
                _currentStudentName = string.Empty;
                _disposed = true;
            }
        }

        /// <summary>
        /// The lock makes concurrent uploads share one fetch. A failed fetch leaves the cache null,
        /// so this call returns null and the next call asks the server again.
        /// </summary>
        private StorageInfo GetTeachingStorageInfo()
        {
            lock (_terminalStorageInfoLocker)
            {
                if (_terminalStorageInfo == null)
                {
                    using (GetTerminalTeachingStorageInfoRequest2 request = MessagePool.GetMessage<GetTerminalTeachingStorageInfoRequest2>())
                    {
                        var result = GetServiceStorageInfoResult.Convert(_leaf.Send(request));
                        if (result != null)
                        {
                            _terminalStorageInfo = new StorageInfo()
                            {
                                Url = result.StorageServerUrl,
                                StorageType = result.StorageType,
                                Config = result.Config
                            };
                        }
                    }
                }
                return _terminalStorageInfo;
            }
        }

        /// <summary>
        /// Used by UploadHelper through the static callback set in the constructor. A missing reply
        /// yields an empty string, and any failure becomes a general exception with a fixed
        /// message.
        /// </summary>
        private string GetAuthorization(string fileName)
        {
            try
            {
                string authorization = string.Empty;
                GetAuthorizationRequest request = new GetAuthorizationRequest();
                request.FileName = fileName;
                var result = GetAuthorizationResult.Convert(_leaf.Send(request));
                if (result != null)
                {
                    authorization = result.Authorization;
                }
                return authorization;
            }
            catch (Exception)
            {
                throw new Exception("get authentication form server error");
            }
        }
        #endregion

        #region IDispose
        public void Dispose()
        {
            // Taking the lock waits for any fetch in progress, so the cache is cleared after that
            // fetch and not overwritten by it.
            lock (_terminalStorageInfoLocker)
            {
                _terminalStorageInfo = null;
            }
            DoDispose();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
