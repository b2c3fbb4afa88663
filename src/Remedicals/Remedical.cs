/*
 * Manages a terminal's scan-data uploads and the exam records they belong to. The constructor
 * initializes the SQLite accessor, loads cached exam records, installs the upload authorization
 * callback and reloads scan data saved as .sd files, requeuing unfinished ones. UploadScanData
 * tracks each item in a concurrent dictionary keyed by id and queues it on a sequential executor
 * that makes sure a server exam record exists, fetches storage info and uploads. Status changes
 * come back through OnScanDataStatusChanged, which raises ScanDataChanged and drops items once
 * uploaded or deleted. Disposal stops the uploader, releases tracked items and closes the cache
 * without clearing it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Storage.Upload;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Storage;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities.Executors;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialReords;
using System.Text;
using SQLite.Net.Interop;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    class Remedical : IRemedical
    {
        private readonly string _terminalId;
        private readonly ClientLeaf _leaf;
        /// <summary>
        /// Exam records already created on the server, matched by ExamId, loaded from SQLite at
        /// construction and guarded by _examRecordCachesLocker, so CreateExamRecord can return an
        /// existing record instead of sending a new request.
        /// </summary>
        private readonly IList<ExamRecordCache> _examRecordCaches;
        /// <summary>
        /// Scan data currently tracked, keyed by scan id; items leave when they are uploaded,
        /// deleted or disposed, so failed items stay listed.
        /// </summary>
        private readonly ConcurrentDictionary<string, vCloudScanData> _uploadingScanDatas = new ConcurrentDictionary<string, vCloudScanData>();
        /// <summary>
        /// Runs queued upload actions one after another, so only one item is being uploaded at any
        /// time.
        /// </summary>
        private readonly SequenceExecutor<vCloudScanData> _uploader = new SequenceExecutor<vCloudScanData>("ScanDataUploader");
        private readonly object _examRecordCachesLocker = new object();
        /// <summary>
        /// Set once DoDispose has run, so a Dispose call followed by the finalizer releases
        /// resources only once.
        /// </summary>
        private bool _disposed;
        private object _terminalStorageInfoLocker = new object();
        /// <summary>
        /// Storage info fetched lazily by GetRemedicalStorageInfo and reused by every later upload;
        /// it is reset to null on dispose.
        /// </summary>
        private StorageInfo _terminalStorageInfo;

        public event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;

        public Remedical(string terminalId, ClientLeaf leaf, ISQLitePlatform sqlitePlatform)
        {
            // The accessor has to be initialized before the exam record caches are read below.
            SqliteDbAccessor.Instance.Initialize(sqlitePlatform);

            _terminalId = terminalId;
            _leaf = leaf;
            _examRecordCaches = SqliteDbAccessor.Instance.GetAll<ExamRecordCache>();
            // The callback is shared through UploadHelper, and only the first instance installs
            // its own, so a later Remedical uploads with the authorization of the first instance's
            // leaf.
            if (UploadHelper.GetAuthorization == null)
            {
                UploadHelper.GetAuthorization = GetAuthorization;
            }

            // This runs after the caches and the callback are set because requeued items may call
            // CreateExamRecord and the upload helper as soon as they are queued.
            LoadScanDatas();

            _terminalStorageInfo = null;
        }

        ~Remedical()
        {
            DoDispose();
        }

        /// <summary>
        /// Returns the tracked items, including failed ones, but not uploaded ones, which are
        /// removed on success.
        /// </summary>
        public IEnumerable<IvCloudScanData> GetScanDatas()
        {
            return _uploadingScanDatas.Values;
        }

        /// <summary>
        /// Returns the cached record for examId if there is one; otherwise it sends an
        /// AddRecordRequest, then caches and persists the server's record id. If the reply does not
        /// convert to success, the method falls through and returns null.
        /// </summary>
        public IvCloudExamRecord CreateExamRecord(string examId, string workOrderId, PatientBasicInfo patientInfo)
        {
            // The lock is not held across the server call below; the recheck before adding keeps
            // the cache to one entry per ExamId.
            lock (_examRecordCachesLocker)
            {
                var examRecord = _examRecordCaches.FirstOrDefault(x => x.ExamId == examId);
                if (examRecord != null)
                {
                    return examRecord.ExamRecord;
                }
            }

            // Starts at the enum's zero value, so Unassigned keeps that value and only Female and
            // Male are translated; for example, PatientGenderType.Male becomes GenderType.Male.
            GenderType gender = 0;
            if (patientInfo.GenderType == PatientGenderType.Female)
            {
                gender = GenderType.Female;
            }
            if (patientInfo.GenderType == PatientGenderType.Male)
            {
                gender = GenderType.Male;
            }

            using (var request = MessagePool.GetMessage<AddRecordRequest>())
            {
                request.TerminalId = _terminalId;
                request.PatientId = patientInfo.Id;
                request.FirstName = patientInfo.FirstName;
                request.LastName = patientInfo.LastName;
                request.ExamId = examId;
                request.WorkOrderId = workOrderId;
                request.Birthday = patientInfo.Birthday;
                request.Gender = gender;

                var result = AddRecordSuccess.Convert(_leaf.Send(request));
                if (result != null)
                {
                    var recordId = result.TerminalRecordId;
                    var examRecord = new vCloudExamRecord(recordId, examId, workOrderId);
                    lock (_examRecordCachesLocker)
                    {
                        // Rechecks under the lock because another thread may have cached this
                        // ExamId during the server call; in that case the earlier entry stays and
                        // the new record is not cached.
                        if (_examRecordCaches.FirstOrDefault(x => x.ExamId == examId) == null)
                        {
                            var cache = new ExamRecordCache(examId, examRecord)
                            {
                                ExamId = examId,
                                ExamRecordId = recordId,
                                WorkOrderId = workOrderId,
                                CreateTime = DateTime.Now
                            };
                            _examRecordCaches.Add(cache);
                            // Persisted so the constructor reloads the entry after a restart and
                            // the same ExamId reuses its server record.
                            SqliteDbAccessor.Instance.CreateOrUpdateExamRecordCache(cache);
                        }
                    }

                    return examRecord;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates an item with a new id (a Guid in format N, uppercased, 32 hex characters); it is
        /// neither tracked nor uploaded until it is passed to UploadScanData.
        /// </summary>
        public IvCloudScanData CreateScanData(IvCloudExamRecord record, string filePath, vCloudRemedicalDataType dataType, string description, PatientScanInfo patientInfo, UploadStatus status)
        {
            var id = Guid.NewGuid().ToString("N").ToUpper();

            return new vCloudScanData(_leaf, record, id, filePath, dataType, description, patientInfo, status);
        }

        public IvCloudScanData CreateScanData(string examId, string workOrderId, string filePath, vCloudRemedicalDataType dataType, string description, PatientScanInfo patientInfo, UploadStatus status)
        {
            var id = Guid.NewGuid().ToString("N").ToUpper();
            // The empty Id means no server record is known yet for this exam.
            var examRecord = new vCloudExamRecord(string.Empty, examId, workOrderId);

            return new vCloudScanData(_leaf, examRecord, id, filePath, dataType, description, patientInfo, status);
        }

        /// <summary>
        /// Asks the server for examRecordId and wraps the returned id with the caller's examId and
        /// workOrderId, or returns null if the reply is not a success. The uploader uses it to
        /// confirm that a stored record id still exists.
        /// </summary>
        public IvCloudExamRecord GetExamRecord(string examRecordId, string examId, string workOrderId)
        {
            using (var request = MessagePool.GetMessage<GetRecordRequest>())
            {
                request.TerminalRecordId = examRecordId;

                var result = GetRecordSuccess.Convert(_leaf.Send(request));
                if (result != null)
                {
                    return new vCloudExamRecord(result.TerminalRecordId, examId, workOrderId);
                }
            }

            return null;
        }

        /// <summary>
        /// Queues the scan data; uploads run one at a time in the order they were added. An entry
        /// with the same id is unsubscribed and, unless it is this object, disposed, then replaced.
        /// </summary>
        public void UploadScanData(IvCloudScanData data)
        {
            // Only the concrete type is accepted because the dictionary and the queue store
            // vCloudScanData.
            var scanData = data as vCloudScanData;
            if (scanData == null)
            {
                throw new InvalidOperationException("Not supported scan data.");
            }

            _uploadingScanDatas.AddOrUpdate(
                scanData.Id,
                k => scanData,
                (k, exist) =>
                {
                    // Unsubscribing before the subscribe further down keeps a re-added instance
                    // from getting the handler twice.
                    exist.StatusChanged -= OnScanDataStatusChanged;
                    if (exist != scanData)
                    {
                        exist.Dispose();
                    }

                    return scanData;
                }
            );

            scanData.StatusChanged += OnScanDataStatusChanged;
            // Added is raised before the status is set to Waiting, so listeners learn of the item
            // before any status update for it.
            OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Added));
            scanData.Status = UploadStatus.Waiting;

            // The scan data is uploaded by FIFO
            _uploader.Add(sd =>
            {
                // Declared outside the try so the catch block can put it in its logs; it stays
                // empty when there is no patient info.
                var patientId = string.Empty;

                try
                {
                    if (sd.PatientInfo != null)
                    {
                        // May be there is no patient info, consider the caller means it is null
                        patientId = sd.PatientInfo.PatientId;
                    }

                    sd.Status = UploadStatus.Uploading;

                    // 0. Create exam record
                    if (string.IsNullOrEmpty(sd.ExamRecordId))
                    {
                        var gender = PatientGenderType.Unassigned;
                        // Read from the captured scanData rather than sd; both refer to the same
                        // object passed to Add. Without patient info the record has none.
                        if (scanData.PatientInfo?.IsMale != null)
                        {
                            gender = scanData.PatientInfo.IsMale.Value ? PatientGenderType.Male : PatientGenderType.Female;
                        }

                        // Without patient info, Id and both names become null, which overrides the
                        // constructor's empty strings.
                        var patient = new PatientBasicInfo
                        {
                            Id = scanData.PatientInfo?.PatientId,
                            FirstName = scanData.PatientInfo?.FirstName,
                            LastName = scanData.PatientInfo?.LastName,
                            Birthday = scanData.PatientInfo?.Birthday,
                            GenderType = gender
                        };

                        // CreateExamRecord returns the cached record when this ExamId already has
                        // one, so a retried upload reuses it.
                        var examRecord = CreateExamRecord(sd.ExamId, sd.WorkOrderId, patient);
                        if (examRecord == null)
                        {
                            throw new InvalidOperationException($"Can not create the record on server. patientId:{patientId}");
                        }

                        // The id is stored on the item and sd.Update is called before uploading,
                        // so later passes for this item take the GetExamRecord branch instead.
                        sd.ExamRecordId = examRecord.Id;
                        sd.Update();
                    }
                    else
                    {
                        // If the server no longer returns a stored id, the item fails rather than
                        // getting a replacement record.
                        if (GetExamRecord(sd.ExamRecordId, sd.ExamId, sd.WorkOrderId) == null)
                        {
                            throw new InvalidOperationException($"Can not get the record from server. patientId:{patientId}");
                        }
                    }

                    // 1. Get the storage info
                    var storageInfo = GetRemedicalStorageInfo();

                    //2. upload scan data and meta to storage
                    sd.Upload(storageInfo);

                    // 3. Notify the change
                    sd.Status = UploadStatus.Uploaded;
                }
                catch (Exception exception)
                {
                    // A missing file deletes the item without setting Fail, while a timeout or any
                    // other error marks it Fail and calls Update. Every error is then logged, and
                    // the action still returns true.
                    if (exception is FileNotFoundException)
                    {
                        Logger.WriteLineError($"Update scan data error, it could be a file system error, so delete the file. patientId:{patientId}");
                        try
                        {
                            // Guarded so that a failing Delete is logged instead of escaping the
                            // queued action.
                            sd.Delete();
                        }
                        catch (Exception inex)
                        {
                            Logger.WriteLineError($"Delete sd error, patientId:{patientId},{inex}");

                        }
                    }
                    else if (exception is ConnectionTimeoutException)
                    {
                        Logger.WriteLineError($"The network connection is abnormal. Please check your network status");

                        // Failed items are stored but not requeued; only Idle, Waiting and
                        // Uploading items are uploaded again at startup.
                        sd.Status = UploadStatus.Fail;
                        try
                        {
                            sd.Update();
                        }
                        catch (Exception inex)
                        {
                            Logger.WriteLineError($"update sd error, patientId:{patientId}, {inex}");
                        }
                    }
                    else
                    {
                        sd.Status = UploadStatus.Fail;
                        try
                        {
                            sd.Update();
                        }
                        catch (Exception inex)
                        {
                            Logger.WriteLineError($"update sd error, patientId:{patientId}, {inex}");
                        }
                    }

                    Logger.WriteLineError($"Upload scan data error patientId:{patientId},{exception}");
                }

                return true;
            }, scanData);
        }

        /// <summary>
        /// Each .sd file in a direct subfolder of WorkingFolder/Remedical is deserialized; names
        /// empty before the extension and failed deserializations are skipped. For example,
        /// Remedical/A/B.sd is read, but Remedical/C.sd and Remedical/A/B/D.sd are not.
        /// </summary>
        private void LoadScanDatas()
        {
            var baseFolder = Path.Combine(vCloudTerminal.WorkingFolder, "Remedical");
            if (Directory.Exists(baseFolder))
            {
                var folders = Directory.GetDirectories(baseFolder);
                foreach (var folder in folders)
                {
                    var files = Directory.GetFiles(folder, "*.sd");
                    foreach (var file in files)
                    {
                        if (!string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(file)))
                        {
                            var scanData = vCloudScanDataSerializer.Deserialize(_leaf, file);
                            if (scanData != null)
                            {
                                // A duplicate id from another file replaces the earlier object and
                                // disposes it.
                                _uploadingScanDatas.AddOrUpdate(
                                    scanData.Id,
                                    k => scanData,
                                    (k, exist) =>
                                    {
                                        exist.StatusChanged -= OnScanDataStatusChanged;
                                        exist.Dispose();

                                        return scanData;
                                    }
                                );

                                // UploadScanData unsubscribes before it subscribes again, so a
                                // requeued item still ends up with a single handler.
                                scanData.StatusChanged += OnScanDataStatusChanged;

                                // Reupload the unfinished scan data, which notifies the change
                                if (scanData.Status == UploadStatus.Idle || scanData.Status == UploadStatus.Waiting || scanData.Status == UploadStatus.Uploading)
                                {
                                    UploadScanData(scanData);
                                }
                                else
                                {
                                    // Notify the change
                                    OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Added));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every status change is reported as Update first. Uploaded items are then removed,
        /// unsubscribed, disposed and reported as Removed, while Deleted items are only removed and
        /// unsubscribed, with no dispose and no Removed event here.
        /// </summary>
        private void OnScanDataStatusChanged(object sender, EventArgs eventArgs)
        {
            var scanData = (vCloudScanData)sender;

            // Notify the change
            OnScanDataChanged(new ScanDataChangedEventArgs(scanData, ScanDataChangeType.Update));

            if (scanData.Status == UploadStatus.Uploaded)
            {
                vCloudScanData exist;
                // TryRemove lets only the first matching status report remove and dispose the
                // item.
                if (_uploadingScanDatas.TryRemove(scanData.Id, out exist))
                {
                    exist.StatusChanged -= OnScanDataStatusChanged;
                    exist.Dispose();
                    OnScanDataChanged(new ScanDataChangedEventArgs(exist, ScanDataChangeType.Removed));
                }
            }

            if (scanData.Status == UploadStatus.Deleted)
            {
                vCloudScanData exist;
                if (_uploadingScanDatas.TryRemove(scanData.Id, out exist))
                {
                    exist.StatusChanged -= OnScanDataStatusChanged;
                }
            }
        }

        private void DoDispose()
        {
            // The uploader is stopped before the items are disposed, and the values are copied to
            // an array first so that removing them inside the loop is allowed.
            if (!_disposed)
            {
                // Dispose the uploader
                _uploader.Dispose(10);

                // It is necessary to do unregister avoid memory leaks
                foreach (var scanData in _uploadingScanDatas.Values.ToArray())
                {
                    scanData.StatusChanged -= OnScanDataStatusChanged;
                    scanData.Dispose();

                    vCloudScanData exist;
                    if (_uploadingScanDatas.TryRemove(scanData.Id, out exist))
                    {
                        // Listeners get Removed for each tracked item during disposal, though
                        // nothing here deletes its stored data.
                        OnScanDataChanged(new ScanDataChangedEventArgs(exist, ScanDataChangeType.Removed));
                    }
                }

                // Close the cache, do not clear the data, otherwise the data will be lost
                SqliteDbAccessor.Instance.Close();

                lock (_terminalStorageInfoLocker)
                {
                    _terminalStorageInfo = null;
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            DoDispose();

            // The finalizer is skipped once the resources have been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raised from UploadScanData, LoadScanDatas, status changes and disposal; nothing is
        /// raised when no handler is attached.
        /// </summary>
        private void OnScanDataChanged(ScanDataChangedEventArgs e)
        {
            ScanDataChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Clear the exam record cache data
        /// </summary>
        public void ClearExamRecorderCache()
        {
            // Clears both the SQLite store and the in-memory list under the lock that
            // CreateExamRecord uses, so afterwards each ExamId gets a new server record on its
            // next upload.
            lock (_examRecordCachesLocker)
            {
                SqliteDbAccessor.Instance.Reset();
                _examRecordCaches.Clear();
            }
        }

        /// <summary>
        /// Fetches storage info from the server on first use and caches it under the lock. A failed
        /// reply leaves the cache null, so null is returned and the next call asks again.
        /// </summary>
        private StorageInfo GetRemedicalStorageInfo()
        {
            lock (_terminalStorageInfoLocker)
            {
                if (_terminalStorageInfo == null)
                {
                    using (var request = MessagePool.GetMessage<GetRemedicalStorageInfoRequest>())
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

                            // Node mapping is initialized from the new info each time a fetch
                            // succeeds.
                            ObjectStorageInfo.NodeMapping.NodeMappingInilization(_terminalStorageInfo.StorageNodeItems);
                        }
                    }
                }

                return _terminalStorageInfo;
            }
        }

        /// <summary>
        /// Installed as UploadHelper.GetAuthorization, it asks the server for an authorization
        /// value for fileName. It returns an empty string when the reply is not a success and wraps
        /// any exception in a generic one without keeping the original as inner exception.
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
    }
}
