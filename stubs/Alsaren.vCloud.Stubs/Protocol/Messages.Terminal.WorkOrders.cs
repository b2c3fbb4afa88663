// Stands in for the maker's protocol library: the work order requests and results a terminal exchanges with the server.
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.WorkOrders
{
    public class WorkOrderItemInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class WorkOrderPatientInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int Gender { get; set; }

        public DateTime? Birthday { get; set; }
    }

    public class MedicalHistoryInfo
    {
        public string Description { get; set; }

        public DateTime RecordTime { get; set; }
    }

    public class WorkOrderRecordInfo
    {
        public string Id { get; set; }

        public string OrganizationId { get; set; }

        public string DoctorId { get; set; }

        public List<string> PackageIds { get; set; }

        public DateTime AppointmentTime { get; set; }

        public WorkOrderPatientInfo Patient { get; set; }

        public int State { get; set; }
    }

    public class GetDiagnosisPackageSummariesRequest : Message
    {
        public static GetDiagnosisPackageSummariesRequest Convert(Message message) { return message as GetDiagnosisPackageSummariesRequest; }
    }

    public class GetDiagnosisPackageSummariesResult : Message
    {
        public List<WorkOrderItemInfo> Packages { get; set; }

        public static GetDiagnosisPackageSummariesResult Convert(Message message) { return message as GetDiagnosisPackageSummariesResult; }
    }

    public class GetWorkOrderDoctorsRequest : Message
    {
        public static GetWorkOrderDoctorsRequest Convert(Message message) { return message as GetWorkOrderDoctorsRequest; }
    }

    public class GetWorkOrderDoctorsResult : Message
    {
        public List<WorkOrderItemInfo> Doctors { get; set; }

        public static GetWorkOrderDoctorsResult Convert(Message message) { return message as GetWorkOrderDoctorsResult; }
    }

    public class CreateWorkOrderRecordRequest : Message
    {
        public string TerminalId { get; set; }

        public string OrganizationId { get; set; }

        public string DoctorId { get; set; }

        public List<string> PackageIds { get; set; }

        public DateTime AppointmentTime { get; set; }

        public WorkOrderPatientInfo Patient { get; set; }

        public List<MedicalHistoryInfo> MedicalHistories { get; set; }

        public static CreateWorkOrderRecordRequest Convert(Message message) { return message as CreateWorkOrderRecordRequest; }
    }

    public class WorkOrderRecordIdResult : Message
    {
        public string WorkOrderRecordId { get; set; }

        public static WorkOrderRecordIdResult Convert(Message message) { return message as WorkOrderRecordIdResult; }
    }

    public class GetWorkOrderRecordsRequest : Message
    {
        public string TerminalId { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public int? State { get; set; }

        public string PatientName { get; set; }

        public string DoctorId { get; set; }

        public static GetWorkOrderRecordsRequest Convert(Message message) { return message as GetWorkOrderRecordsRequest; }
    }

    public class GetWorkOrderRecordsResult : Message
    {
        public List<WorkOrderRecordInfo> Records { get; set; }

        public static GetWorkOrderRecordsResult Convert(Message message) { return message as GetWorkOrderRecordsResult; }
    }

    public class UpdateWorkOrderRecordStateRequest : Message
    {
        public string WorkOrderRecordId { get; set; }

        public int State { get; set; }

        public static UpdateWorkOrderRecordStateRequest Convert(Message message) { return message as UpdateWorkOrderRecordStateRequest; }
    }

    public class GetWorkOrderRecordRequest : Message
    {
        public string WorkOrderRecordId { get; set; }

        public static GetWorkOrderRecordRequest Convert(Message message) { return message as GetWorkOrderRecordRequest; }
    }

    public class GetWorkOrderRecordResult : Message
    {
        public WorkOrderRecordInfo Record { get; set; }

        public static GetWorkOrderRecordResult Convert(Message message) { return message as GetWorkOrderRecordResult; }
    }

    public class GetOrCreateWorkOrderRecordIdRequest : Message
    {
        public string TerminalId { get; set; }

        public WorkOrderPatientInfo Patient { get; set; }

        public static GetOrCreateWorkOrderRecordIdRequest Convert(Message message) { return message as GetOrCreateWorkOrderRecordIdRequest; }
    }

    public class GetPatientMedicalHistoriesRequest : Message
    {
        public string PatientId { get; set; }

        public static GetPatientMedicalHistoriesRequest Convert(Message message) { return message as GetPatientMedicalHistoriesRequest; }
    }

    public class GetPatientMedicalHistoriesResult : Message
    {
        public List<MedicalHistoryInfo> MedicalHistories { get; set; }

        public static GetPatientMedicalHistoriesResult Convert(Message message) { return message as GetPatientMedicalHistoriesResult; }
    }
}
