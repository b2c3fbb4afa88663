/*
 * Keeps one scanned item waiting to go to the cloud as two files on disk: a ".vid" payload and a
 * ".sd" text record, both under a Remedical working folder whose subfolder follows the upload
 * status. Setting Status moves both files to the new status folder, or deletes them when the item
 * becomes Uploaded or Deleted, and then raises StatusChanged. Upload sends the vid file through
 * UploadHelper to get a token, then reports that token and the patient details over the ClientLeaf
 * in an AddRecordDataRequest1. vCloudScanDataSerializer writes the ".sd" record as bracketed
 * sections of "Key = value" lines. Deserialize reads such a record back into a new vCloudScanData,
 * whose constructor moves the vid into place and rewrites the record. Dispose or the finalizer
 * saves the record once, unless the item is already Uploaded or Deleted.
 */
namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    using System;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;

    using IUS.Common.Log;
    using IUS.Common.Network.Leaf;
    using Alsaren.vCloud.Common.Storage.Upload;
    using Alsaren.vCloud.Common.Storage;
    using Alsaren.vCloud.Protocol.Infrastructures;
    using Alsaren.vCloud.Protocol.Messages.Report;
    using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas;


    /// <summary>
    /// One queued scan item. Its Id names both of its files, so Id must be unique among items that
    /// share a status folder.
    /// </summary>
    internal class vCloudScanData : IvCloudScanData, IDisposable
    {
        #region Fields

        /// <summary>
        /// Backing value for Status. The constructor writes it directly, so no files are moved and
        /// no event is raised there.
        /// </summary>
        private UploadStatus _status;

        /// <summary>
        /// Set after the first DoDispose run, even if that run failed, so Save runs at most once
        /// from Dispose and the finalizer combined.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Connection that Upload sends the AddRecordDataRequest1 over.
        /// </summary>
        public readonly ClientLeaf Leaf;

        #endregion

        #region Properties

        public string Id { get; }


        public string ExamId { get; }


        /// <summary>
        /// Unlike the other ids this one can be changed after construction. Call Update afterwards
        /// to write the new value to the ".sd" file.
        /// </summary>
        public string ExamRecordId { get; set; }


        public string WorkOrderId { get; }

        public event EventHandler StatusChanged;

        public UploadStatus Status
        {
            get { return _status; }
            // The file work happens before StatusChanged fires, so handlers see the files at their
            // new location. Setting the same value again does nothing.
            internal set
            {
                if (_status != value)
                {
                    UploadStatus oldStatus = _status;
                    _status = value;
                    // The finished states keep no files. The files are removed from the folder of
                    // the old status, because that is where they still are.
                    if (_status == UploadStatus.Uploaded || _status == UploadStatus.Deleted)
                    {
                        Delete(oldStatus);
                    }
                    else
                    {
                        // Moving out of Deleted throws InvalidOperationException, since
                        // GetScanDataFilePath refuses the Deleted status.
                        Move(oldStatus, _status);
                    }

                    OnStatusChanged();
                }
                
            }
        }

        /// <summary>
        /// Full path of the payload. It changes only in the constructor or when Move actually moves
        /// the file.
        /// </summary>
        public string VidFilePath { get; private set; }

        /// <summary>
        /// Set by Save, and by Move when it moves the record file.
        /// </summary>
        public string ScanDataFilePath { get; private set; }


        public string Description { get; }

        public vCloudRemedicalDataType DataType { get; }

        public PatientScanInfo PatientInfo { get; }
        #endregion

        #region Constructor

        /// <summary>
        /// The incoming vid file is moved into the folder for the starting status, and the ".sd"
        /// record is written there. A starting status of Deleted makes GetVidFilePath throw.
        /// Example: status Fail with Id "abc" puts the payload at
        /// WorkingFolder/Remedical/Failed/abc.vid.
        /// </summary>
        public vCloudScanData(ClientLeaf leaf, IvCloudExamRecord record, string id, string vidFilePath, vCloudRemedicalDataType dataType, string description,PatientScanInfo patientInfo, UploadStatus status)
        {
            _status = status;
            Leaf = leaf;
            ExamRecordId = record.Id;
            ExamId = record.ExamId;
            WorkOrderId = record.WorkOrderId;
            Id = id;
            DataType = dataType;
            Description = description;
            PatientInfo = patientInfo;

            // The status must be in _status before this call, because the target folder depends on
            // it.
            VidFilePath = GetVidFilePath(_status);
            // Paths are compared case-insensitively, so a file already in place, such as one
            // reloaded by Deserialize, is not moved onto itself. File.Move throws if the target
            // already exists or the source is missing.
            if (string.Compare(VidFilePath, vidFilePath, StringComparison.OrdinalIgnoreCase) != 0)
            {
                File.Move(vidFilePath, VidFilePath);
            }
            // Writes the ".sd" record next to the payload and sets ScanDataFilePath.
            Save();
        }

        /// <summary>
        /// A safety net for items that are never disposed. It performs the same one-time Save as
        /// Dispose.
        /// </summary>
        ~vCloudScanData()
        {
            DoDispose();
        }

        #endregion

        #region Methods

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies PatientInfo into pooled protocol messages. It returns null when there is no
        /// PatientInfo. A sub-message is built only when its source part is present; otherwise that
        /// field of the result stays null.
        /// </summary>
        private ReportPatientInfoMessage1 CreateReportPatientInfoMessage()
        {
            ReportPatientInfoMessage1 ret = null;
            if (PatientInfo != null)
            {
                ReportPatientURInfoMessage urInfo;
                if (PatientInfo.PatientUrInfo != null)
                {
                    urInfo = IUS.Common.Network.Transfer.MessagePool.GetMessage<ReportPatientURInfoMessage>();
                    urInfo.PPSACoefficient = PatientInfo.PatientUrInfo.PPSACoefficient;
                    urInfo.PSA = PatientInfo.PatientUrInfo.PSA;
                }
                else
                {
                    urInfo = null;
                }

                ReportPatientGYNInfoMessage gynInfo;
                if (PatientInfo.PatientGynInfo != null)
                {
                    gynInfo = IUS.Common.Network.Transfer.MessagePool.GetMessage<ReportPatientGYNInfoMessage>();
                    gynInfo.AB = PatientInfo.PatientGynInfo.AB;
                    gynInfo.Ectopic = PatientInfo.PatientGynInfo.Ectopic;
                    gynInfo.Gravida = PatientInfo.PatientGynInfo.Gravida;
                    gynInfo.LMP = PatientInfo.PatientGynInfo.LMP;
                    gynInfo.Para = PatientInfo.PatientGynInfo.Para;
                }
                else
                {
                    gynInfo = null;
                }

                ReportPatientOBInfoMessage obInfo;
                if (PatientInfo.PatientObInfo != null)
                {
                    obInfo = IUS.Common.Network.Transfer.MessagePool.GetMessage<ReportPatientOBInfoMessage>();
                    obInfo.AB = PatientInfo.PatientObInfo.AB;
                    obInfo.Ectopic = PatientInfo.PatientObInfo.Ectopic;
                    obInfo.Gravida = PatientInfo.PatientObInfo.Gravida;
                    obInfo.LMP = PatientInfo.PatientObInfo.LMP;
                    obInfo.Para = PatientInfo.PatientObInfo.Para;

                    obInfo.FetusNumber = PatientInfo.PatientObInfo.FetusNumber;
                    obInfo.BBT = PatientInfo.PatientObInfo.BBT;
                    obInfo.EstimateDueDate = PatientInfo.PatientObInfo.EstimateDueDate;
                    obInfo.GestationalAge = PatientInfo.PatientObInfo.GestationalAge;
                    obInfo.GestationalAgeOrigin = PatientInfo.PatientObInfo.GestationalAgeOrigin;
                }
                else
                {
                    obInfo = null;
                }

                // Unlike the three blocks above, this one starts from null and has no else branch.
                // The result is the same.
                PatientAnimalDetailMessage animalDetail = null;
                if (PatientInfo.AnimalDetail != null)
                {
                    animalDetail = IUS.Common.Network.Transfer.MessagePool.GetMessage<PatientAnimalDetailMessage>();
                    animalDetail.Species = PatientInfo.AnimalDetail.Species;
                    animalDetail.Owner = PatientInfo.AnimalDetail.Owner;
                    animalDetail.Breed = PatientInfo.AnimalDetail.Breed;
                }

                ret = IUS.Common.Network.Transfer.MessagePool.GetMessage<ReportPatientInfoMessage1>();
                // The record's Id is always sent empty; only PatientId carries the patient's
                // identifier.
                ret.Id = string.Empty;
                ret.PatientId = PatientInfo.PatientId;
                ret.FirstName = PatientInfo.FirstName;
                ret.LastName = PatientInfo.LastName;
                ret.Birthday = PatientInfo.Birthday;
                ret.IsMale = PatientInfo.IsMale;
                ret.Height = PatientInfo.Height;
                ret.Weight = PatientInfo.Weight;
                ret.PatientGynInfo = gynInfo;
                ret.PatientObInfo = obInfo;
                ret.PatientUrInfo = urInfo;
                ret.AnimalDetail = animalDetail;

            }

            return ret;
        }


        /// <summary>
        /// Goes through the Status setter, so both files are removed from the current status folder
        /// and StatusChanged fires.
        /// </summary>
        public void Delete()
        {
            Status = UploadStatus.Deleted;
        }

        /// <summary>
        /// The public way to set the internal Status setter. It has the same file moves, deletes
        /// and event as any other status change.
        /// </summary>
        public void ForceUpdateStaus(UploadStatus status)
        {
            Status = status;
        }
        
        /// <summary>
        /// Rewrites the ".sd" record from the current property values at the path for the current
        /// status.
        /// </summary>
        public void Update()
        {
            Save();
        }

        /// <summary>
        /// Maps a status to the record file path. Idle, Waiting and Uploading use the "Upload"
        /// subfolder and Fail uses "Failed". Any other status except Deleted leaves the subfolder
        /// name empty, so Path.Combine puts the file directly in the Remedical folder. Example:
        /// Waiting with Id "abc" gives WorkingFolder/Remedical/Upload/abc.sd.
        /// </summary>
        private string GetScanDataFilePath(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }
            string fileName = string.Empty;
            if (status == UploadStatus.Idle || status == UploadStatus.Waiting || status == UploadStatus.Uploading)
            {
                fileName = "Upload";
            }

            if (status == UploadStatus.Fail)
            {
                fileName = "Failed";
            }
            string workingFolder = GetWorkingFolder(fileName);
            string scanDataFileName = Id + ".sd";
            return Path.Combine(workingFolder, scanDataFileName);

        }


        /// <summary>
        /// Creates the folder when it is missing, so even a lookup made only to delete or move
        /// files can leave an empty folder behind.
        /// </summary>
        private string GetWorkingFolder(string subFolder)
        {
            string scanDataFilePath = Path.Combine(vCloudTerminal.WorkingFolder, "Remedical",subFolder);
            if (!Directory.Exists(scanDataFilePath))
            {
                Directory.CreateDirectory(scanDataFilePath);
            }
            return scanDataFilePath;
        }

        /// <summary>
        /// Uses the same status-to-folder rule as GetScanDataFilePath, with a ".vid" extension. The
        /// two methods must stay in step, because Move and Delete treat the pair as one unit.
        /// </summary>
        private string GetVidFilePath(UploadStatus status)
        {
            if (status == UploadStatus.Deleted)
            {
                throw new InvalidOperationException("File already deleted.");
            }
            string fileName = string.Empty;
            if  (status == UploadStatus.Idle || status == UploadStatus.Waiting || status == UploadStatus.Uploading)
            {
                fileName = "Upload";
            }

            if (status == UploadStatus.Fail)
            {
                fileName = "Failed";
            }
            string workingFolder = GetWorkingFolder(fileName);
            string vidFileName = Id + ".vid";
            return Path.Combine(workingFolder, vidFileName);

        }

        /// <summary>
        /// Each file is deleted only if it exists, so a missing payload or record is not an error.
        /// </summary>
        private void Delete(UploadStatus status)
        {
            string scanDataFilePath = GetScanDataFilePath(status);
            string vidFilePath = GetVidFilePath(status);
            if (File.Exists(scanDataFilePath))
            {
                File.Delete(scanDataFilePath);
            }

            if (File.Exists(vidFilePath))
            {
                File.Delete(vidFilePath);
            }

        }

        /// <summary>
        /// Uses the Status property, not a stored path, so the record always goes to the folder
        /// that matches the current status.
        /// </summary>
        private void Save()
        {
            ScanDataFilePath = GetScanDataFilePath(Status);
            vCloudScanDataSerializer.Serialize(this, ScanDataFilePath);
        }


        /// <summary>
        /// Each file moves only if it exists at the source and nothing sits at the destination.
        /// When the destination is taken, the source file stays where it was and its path property
        /// keeps its old value. The record's contents are not rewritten here, so its Status line
        /// changes only on the next Save.
        /// </summary>
        private void Move(UploadStatus source, UploadStatus dest)
        {
            string sourceScanDataFilePath = GetScanDataFilePath(source);
            string sourceVidFilePath = GetVidFilePath(source);
            string destScanDataFilePath = GetScanDataFilePath(dest);
            string destVidFilePath = GetVidFilePath(dest);
            if (File.Exists(sourceScanDataFilePath) && !File.Exists(destScanDataFilePath))
            {
                File.Move(sourceScanDataFilePath, destScanDataFilePath);
                ScanDataFilePath = destScanDataFilePath;
            }

            if (File.Exists(sourceVidFilePath) && !File.Exists(destVidFilePath))
            {
                File.Move(sourceVidFilePath, destVidFilePath);
                VidFilePath = destVidFilePath;
            }

        }
        #region Upload

        /// <summary>
        /// Upload does not change Status. The caller sets it from the outcome. Both failure cases
        /// throw InvalidOperationException: an empty token, or a reply that
        /// AddRecordDataSuccess.Convert turns into null. If the file upload succeeds but the report
        /// fails, the file is already stored under that token.
        /// </summary>
        public void Upload(StorageInfo terminalStorageInfo)
        {
            var token = UploadHelper.UploadFile(terminalStorageInfo, VidFilePath);
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("Get token failed when Uploading file");
            }

            var reqMsg = CreateReportPatientInfoMessage();
            // Any data type not listed below, including AlsarenSingle, is sent as VidType.Alsaren.
            VidType type = VidType.Alsaren;
            if (DataType == vCloudRemedicalDataType.AlsarenMovie)
            {
                type = VidType.AlsarenMovie;
            }

            if (DataType == vCloudRemedicalDataType.ThirdPartSingle)
            {
                type = VidType.ThirdPart;
            }

            if (DataType == vCloudRemedicalDataType.ThirdPartMovie)
            {
                type = VidType.ThirdPartMovie;
            }

            // The request comes from the message pool and is disposed when the block ends. The
            // patient message built above is attached to it.
            using (var msg = IUS.Common.Network.Transfer.MessagePool.GetMessage<AddRecordDataRequest1>())
            {
                msg.TerminalRecordId = ExamRecordId;
                msg.DataType = type;
                msg.Application = Description;
                msg.ImageFileToken = token;
                msg.PatientInfo = reqMsg;
                if (AddRecordDataSuccess.Convert(Leaf.Send(msg, 10000)) == null)
                {
                    throw new InvalidOperationException("AddRecordDataRequest fail.");
                }
            }


        }
        #endregion
        /// <summary>
        /// Exceptions from Save are logged and not rethrown, because this also runs on the
        /// finalizer thread. Items that are Uploaded or Deleted are skipped, since they have no
        /// folder to save into.
        /// </summary>
        private void DoDispose()
        {
            try
            {
                if (!_disposed)
                {
                    if (Status != UploadStatus.Uploaded && Status != UploadStatus.Deleted)
                    {
                        Save();
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudScanData: dispose upload data error:{ex}");
            }
            finally
            {
                _disposed = true;
            }
        }



        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Saves the record once and then turns off the finalizer, so the work is not repeated
        /// during garbage collection.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }


    /// <summary>
    /// Converts between vCloudScanData and the ".sd" text format read by IUS ConfigLoader: section
    /// headers in square brackets followed by "Key = value" lines. The key strings written here
    /// must match the property names that the Load methods compare against with nameof.
    /// </summary>
    static class vCloudScanDataSerializer
    {
        /// <summary>
        /// Overwrites the target file. ExamRecordId and the optional patient fields are written
        /// only when they have a value. Values are formatted with the current culture, and
        /// Deserialize parses them with the current culture too, so dates and decimals read back
        /// correctly only under the same culture settings.
        /// </summary>
        public static void Serialize(this vCloudScanData data, string filePath)
        {
            var dataBuilder = new StringBuilder();
            // The sub-sections written below all follow ScanData and PatientInfo in sequence.
            // Deserialize handles each section independently, by name.
            dataBuilder.AppendLine("[ScanData]");
            dataBuilder.AppendLine("Id = " + data.Id);
            if (!string.IsNullOrEmpty(data.ExamRecordId))
            {
                dataBuilder.AppendLine("ExamRecordId = " + data.ExamRecordId);
            }

            dataBuilder.AppendLine("ExamId = " + data.ExamId);
            dataBuilder.AppendLine("WorkOrderId = " + data.WorkOrderId);
            dataBuilder.AppendLine($"DataType = {data.DataType}");
            dataBuilder.AppendLine("Description = " + data.Description);
            dataBuilder.AppendLine("VidFilePath = " + data.VidFilePath);
            dataBuilder.AppendLine($"Status = {data.Status}");

            PatientScanInfo patientInfo = data.PatientInfo;
            // When there is no PatientInfo, no patient sections are written at all. Deserialize
            // still creates an empty PatientScanInfo in that case.
            if (patientInfo != null)
            {
                dataBuilder.AppendLine("[PatientInfo]");
                var patientId = patientInfo.PatientId;
                if (!string.IsNullOrEmpty(patientId))
                {
                    dataBuilder.AppendLine("PatientId = " + patientId);
                }

                var firstName = patientInfo.FirstName;
                if (!string.IsNullOrEmpty(firstName))
                {
                    dataBuilder.AppendLine("FirstName = " + firstName);
                }

                var lastName = patientInfo.LastName;
                if (!string.IsNullOrEmpty(lastName))
                {
                    dataBuilder.AppendLine("LastName = " + lastName);
                }

                var birthday = patientInfo.Birthday;
                if (birthday != null)
                {
                    dataBuilder.AppendLine($"Birthday = {birthday}");
                }

                var isMale = patientInfo.IsMale;
                if (isMale != null)
                {
                    dataBuilder.AppendLine($"IsMale = {isMale}");
                }

                var weight = patientInfo.Weight;
                if (weight != null)
                {
                    dataBuilder.AppendLine($"Weight = {weight}");
                }

                var height = patientInfo.Height;
                if (height != null)
                {
                    dataBuilder.AppendLine($"Height = {height}");
                }

                if (patientInfo.PatientObInfo != null)
                {

                    var patientOBInfo = patientInfo.PatientObInfo;
                    dataBuilder.AppendLine("[PatientObInfo]");
                    var bbt = patientOBInfo.BBT;
                    if (bbt != null)
                    {
                        dataBuilder.AppendLine($"BBT = {bbt}");
                    }

                    var estimateDueDate = patientOBInfo.EstimateDueDate;
                    if (estimateDueDate != null)
                    {
                        dataBuilder.AppendLine($"EstimateDueDate = {estimateDueDate}");
                    }

                    var fetusNumber = patientOBInfo.FetusNumber;
                    if (fetusNumber != null)
                    {
                        dataBuilder.AppendLine($"FetusNumber = {fetusNumber}");
                    }

                    var gestationalAge = patientOBInfo.GestationalAge;
                    if (gestationalAge != null)
                    {
                        dataBuilder.AppendLine($"GestationalAge = {gestationalAge}");
                    }

                    var gestationalAgeOrigin = patientOBInfo.GestationalAgeOrigin;
                    if (gestationalAgeOrigin != null)
                    {
                        dataBuilder.AppendLine($"GestationalAgeOrigin = {gestationalAgeOrigin}");
                    }

                    var ab = patientOBInfo.AB;
                    if (ab != null)
                    {
                        dataBuilder.AppendLine($"AB = {ab}");
                    }

                    var ectopic = patientOBInfo.Ectopic;
                    if (ectopic != null)
                    {
                        dataBuilder.AppendLine("Ectopic = " + ectopic);
                    }

                    var gravida = patientOBInfo.Gravida;
                    if (gravida != null)
                    {
                        dataBuilder.AppendLine($"Gravida = {gravida}");
                    }

                    var lmp = patientOBInfo.LMP;
                    if (lmp != null)
                    {
                        dataBuilder.AppendLine($"LMP = {lmp}");
                    }

                    var para = patientOBInfo.Para;
                    if (para != null)
                    {
                        dataBuilder.AppendLine($"Para = {para}");
                    }
                }

                if (patientInfo.PatientUrInfo != null)
                {
                    var patientURInfo = patientInfo.PatientUrInfo;
                    dataBuilder.AppendLine("[PatientUrInfo]");
                    var psa = patientURInfo.PSA;
                    if (psa != null)
                    {
                        dataBuilder.AppendLine($"PSA = {psa}");
                    }

                    var ppsaCoefficient = patientURInfo.PPSACoefficient;
                    if (ppsaCoefficient != null)
                    {
                        dataBuilder.AppendLine($"PPSACoefficient = {ppsaCoefficient}");
                    }
                }

                if (patientInfo.PatientGynInfo != null)
                {
                    var patientGYNInfo = patientInfo.PatientGynInfo;
                    dataBuilder.AppendLine("[PatientGynInfo]");
                    var ab = patientGYNInfo.AB;
                    if (ab != null)
                    {
                        dataBuilder.AppendLine($"AB = {ab}");
                    }

                    var ectopic = patientGYNInfo.Ectopic;
                    if (ectopic != null)
                    {
                        dataBuilder.AppendLine("Ectopic = " + ectopic);
                    }

                    var gravida = patientGYNInfo.Gravida;
                    if (gravida != null)
                    {
                        dataBuilder.AppendLine($"Gravida = {gravida}");
                    }

                    var lmp = patientGYNInfo.LMP;
                    if (lmp != null)
                    {
                        dataBuilder.AppendLine($"LMP = {lmp}");
                    }

                    var para = patientGYNInfo.Para;
                    if (para != null)
                    {
                        dataBuilder.AppendLine($"Para = {para}");
                    }
                }

                if (patientInfo.AnimalDetail != null)
                {
                    dataBuilder.AppendLine("[AnimalDetail]");
                    if (!string.IsNullOrEmpty(patientInfo.AnimalDetail.Species))
                    {
                        dataBuilder.AppendLine("Species = " + patientInfo.AnimalDetail.Species);
                    }
                    
                    if (!string.IsNullOrEmpty(patientInfo.AnimalDetail.Owner))
                    {
                        dataBuilder.AppendLine("Owner = " + patientInfo.AnimalDetail.Owner);
                    }

                    if (!string.IsNullOrEmpty(patientInfo.AnimalDetail.Breed))
                    {
                        dataBuilder.AppendLine("Breed = " + patientInfo.AnimalDetail.Breed);
                    }
                }

            }
            // Everything is built in memory first and written in one call, so the file holds
            // either the old record or the complete new one as far as this method is concerned.
            File.WriteAllText(filePath, dataBuilder.ToString());
        }

        /// <summary>
        /// Returns null when the file is missing, and also on any failure: unreadable content, a
        /// bad number or date, or an error from the constructor's file move or save. Such failures
        /// are only logged. On success the constructor may move the vid file and rewrite this same
        /// record file.
        /// </summary>
        public static vCloudScanData Deserialize(ClientLeaf leaf, string scanDataFilePath)
        {
            if (File.Exists(scanDataFilePath))
            {
                try
                {
                    var dataContent = File.ReadAllText(scanDataFilePath);
                    // The full text is read before the constructor rewrites the file, so reading
                    // and writing do not overlap.
                    var config = new IUS.Common.Configuration.ConfigLoader().LoadConfig(dataContent);
                    string id = string.Empty;
                    string examId = string.Empty;
                    string examRecordId = string.Empty;
                    string workOrderId = string.Empty;
                    string vidFilePath = string.Empty;
                    // These initial values stand only when the key is absent. Enum.TryParse sets
                    // the enum's zero value when it cannot parse the text.
                    vCloudRemedicalDataType dataType = vCloudRemedicalDataType.AlsarenSingle;
                    string description = string.Empty;
                    UploadStatus status = UploadStatus.Idle;
                    // Always created, so a reloaded item has a non-null PatientInfo even without a
                    // [PatientInfo] section. Upload then reports a patient message with empty
                    // fields.
                    var patientInfo = new PatientScanInfo();
                    // Unknown sections and keys are skipped. When a section or key repeats, the
                    // later one wins.
                    foreach (var section in config)
                    {
                        switch (section.Name)
                        {
                            case "ScanData":
                                foreach (KeyValuePair<string, string> pair in section.Items)
                                {
                                    switch (pair.Key)
                                    {
                                        case "Id":
                                            id = pair.Value;
                                            break;
                                        case "ExamId":
                                            examId = pair.Value;
                                            break;
                                        case "WorkOrderId":
                                            workOrderId = pair.Value;
                                            break;
                                        case "DataType":
                                            Enum.TryParse(pair.Value, out dataType);
                                            break;
                                        case "Description":
                                            description = pair.Value;
                                            break;
                                        case "Status":
                                            Enum.TryParse(pair.Value, out status);
                                            break;
                                        case "ExamRecordId":
                                            examRecordId = pair.Value;
                                            break;
                                        case "VidFilePath":
                                            vidFilePath = pair.Value;
                                            break;

                                    }
                                }
                                break;
                            case "PatientInfo":
                                LoadPatientInfo(section.Items, ref patientInfo);
                                break;
                            case "PatientObInfo":
                                LoadPatientObInfo(section.Items, ref patientInfo);
                                break;
                            case "PatientGynInfo":
                                LoadPatientGynInfo(section.Items, ref patientInfo);
                                break;
                            case "PatientUrInfo":
                                LoadPatientUrInfo(section.Items, ref patientInfo);
                                break;
                            case "AnimalDetail":
                                // A fresh AnimalDetail is created as soon as the section header
                                // appears, even if the section has no keys.
                                patientInfo.AnimalDetail = new AnimalDetail();
                                foreach (var pair in section.Items)
                                {
                                    switch (pair.Key)
                                    {
                                        case nameof(AnimalDetail.Species):
                                            patientInfo.AnimalDetail.Species = pair.Value;
                                            break;
                                        case nameof(AnimalDetail.Owner):
                                            patientInfo.AnimalDetail.Owner = pair.Value;
                                            break;
                                        case nameof(AnimalDetail.Breed):
                                            patientInfo.AnimalDetail.Breed = pair.Value;
                                            break;
                                    }
                                }
                                break;
                        }

                    }
                    // The record is rebuilt from the three stored ids only; no other exam record
                    // state is read from the file.
                    var examRecord = new vCloudExamRecord(examRecordId, examId, workOrderId);
                    return new vCloudScanData(leaf,examRecord, id, vidFilePath, dataType, description, patientInfo, status);

                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Load scan data error: {ex}");
                }
            }



            return null;
        }


        /// <summary>
        /// Keys are matched by property name. Birthday, IsMale, Weight and Height go through Parse
        /// calls that throw on bad text; the exception reaches Deserialize's catch, and the whole
        /// item fails to load.
        /// </summary>
        private static void LoadPatientInfo(List<KeyValuePair<string, string>> items, ref PatientScanInfo patientInfo)
        {
            foreach (var pair in items)
            {
                switch (pair.Key)
                {
                    case nameof(patientInfo.PatientId):
                        patientInfo.PatientId = pair.Value;
                        break;
                    case nameof(patientInfo.FirstName):
                        patientInfo.FirstName = pair.Value;
                        break;
                    case nameof(patientInfo.LastName):
                        patientInfo.LastName = pair.Value;
                        break;
                    case nameof(patientInfo.Birthday):
                        patientInfo.Birthday = DateTime.Parse(pair.Value);
                        break;
                    case nameof(patientInfo.IsMale):
                        patientInfo.IsMale = bool.Parse(pair.Value);
                        break;
                    case nameof(patientInfo.Weight):
                        patientInfo.Weight = float.Parse(pair.Value);
                        break;
                    case nameof(patientInfo.Height):
                        patientInfo.Height = float.Parse(pair.Value);
                        break;
                }
            }

        }

        /// <summary>
        /// The section replaces PatientUrInfo with a new object, so values missing from the file
        /// stay at the new object's defaults.
        /// </summary>
        private static void LoadPatientUrInfo(List<KeyValuePair<string, string>> items, ref PatientScanInfo patientInfo)
        {
            var urInfo = new PatientURScanInfo();
            foreach (var pair in items)
            {
                switch (pair.Key)
                {
                    case nameof(urInfo.PSA):
                        urInfo.PSA = float.Parse(pair.Value);
                        break;
                    case nameof(urInfo.PPSACoefficient):
                        urInfo.PPSACoefficient = float.Parse(pair.Value);
                        break;
                }
            }

            patientInfo.PatientUrInfo = urInfo;

        }

        /// <summary>
        /// Numeric and date values are parsed as in LoadPatientInfo. Ectopic is kept as raw text,
        /// the way Serialize writes it.
        /// </summary>
        private static void LoadPatientGynInfo(List<KeyValuePair<string, string>> items, ref PatientScanInfo patientInfo)
        {
            var gynInfo = new PatientGYNScanInfo();
            foreach (var pair in items)
            {
                switch (pair.Key)
                {
                    case nameof(gynInfo.AB):
                        gynInfo.AB = int.Parse(pair.Value);
                        break;
                    case nameof(gynInfo.Gravida):
                        gynInfo.Gravida = int.Parse(pair.Value);
                        break;
                    case nameof(gynInfo.Para):
                        gynInfo.Para = int.Parse(pair.Value);
                        break;
                    case nameof(gynInfo.Ectopic):
                        gynInfo.Ectopic = pair.Value;
                        break;
                    case nameof(gynInfo.LMP):
                        gynInfo.LMP = DateTime.Parse(pair.Value);
                        break;
                }
            }

            patientInfo.PatientGynInfo = gynInfo;
        }

        /// <summary>
        /// Covers the five shared pregnancy-history keys plus the OB-only ones, and replaces any
        /// earlier PatientObInfo.
        /// </summary>
        private static void LoadPatientObInfo(List<KeyValuePair<string, string>> items, ref PatientScanInfo patientInfo)
        {
            var obInfo = new PatientOBScanInfo();
            foreach (var pair in items)
            {
                switch (pair.Key)
                {
                    case nameof(obInfo.BBT):
                        obInfo.BBT = DateTime.Parse(pair.Value);
                        break;
                    case nameof(obInfo.EstimateDueDate):
                        obInfo.EstimateDueDate = DateTime.Parse(pair.Value);
                        break;
                    case nameof(obInfo.FetusNumber):
                        obInfo.FetusNumber = int.Parse(pair.Value);
                        break;
                    case nameof(obInfo.GestationalAge):
                        obInfo.GestationalAge = int.Parse(pair.Value);
                        break;
                    case nameof(obInfo.GestationalAgeOrigin):
                        obInfo.GestationalAgeOrigin = int.Parse(pair.Value);
                        break;
                    case nameof(obInfo.AB):
                        obInfo.AB = int.Parse(pair.Value);
                        break;

                    case nameof(obInfo.Gravida):
                        obInfo.Gravida = int.Parse(pair.Value);
                        break;
                    case nameof(obInfo.Para):
                        obInfo.Para = int.Parse(pair.Value);
                        break;
                    case nameof(obInfo.Ectopic):
                        obInfo.Ectopic = pair.Value;
                        break;
                    case nameof(obInfo.LMP):
                        obInfo.LMP = DateTime.Parse(pair.Value);
                        break;
                }
            }

            patientInfo.PatientObInfo = obInfo;
        }
    }
}
