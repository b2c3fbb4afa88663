/*
 * One scanned file tied to an exam and work order; only ExamRecordId is settable, and the upload
 * status can be forced.
 */
namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public interface IvCloudScanData
    {
        string Id { get; }
        string ExamId { get; }
        string ExamRecordId { get; set; }
        string WorkOrderId { get; }

        UploadStatus Status { get; }
        string VidFilePath { get; }
        string Description { get; }
        vCloudRemedicalDataType DataType { get; }

        PatientScanInfo PatientInfo { get; }

        void Delete();

        void ForceUpdateStaus(UploadStatus status);
    }
}
