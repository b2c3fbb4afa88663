/*
 * Declares the consultation feature: it builds exam records from an exam id, work order id and
 * patient info, and creates scan data for a file either under an existing record or directly from
 * exam and work order ids. It also lists and uploads scan data, clears the exam record cache and
 * raises ScanDataChanged.
 */
using System;
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    /// <summary>
    ///     问诊
    /// </summary>
    public interface IRemedical : IFeature, IDisposable
    {
        #region 问诊扫描

        IEnumerable<IvCloudScanData> GetScanDatas();

        IvCloudExamRecord CreateExamRecord(string examId, string workOrderId, PatientBasicInfo patientInfo);

        IvCloudScanData CreateScanData(IvCloudExamRecord record, string filePath, vCloudRemedicalDataType dataType, string description, PatientScanInfo patientInfo, UploadStatus status);

        IvCloudScanData CreateScanData(string examId, string workOrderId, string filePath, vCloudRemedicalDataType dataType, string description, PatientScanInfo patientInfo, UploadStatus status);

        IvCloudExamRecord GetExamRecord(string examRecordId, string examId, string workOrderId);

        void UploadScanData(IvCloudScanData data);

        void ClearExamRecorderCache();

        event EventHandler<ScanDataChangedEventArgs> ScanDataChanged;
        #endregion
    }
}
