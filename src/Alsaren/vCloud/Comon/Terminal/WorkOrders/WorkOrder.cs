/*
 * Runs the terminal's work order operations against the server, one synchronous request and reply
 * per call. Each method takes a request from the message pool, fills it (often with the terminal
 * id given at construction), sends it over the leaf and converts the reply. A missing or
 * unconvertible reply becomes an empty list or a null value, and only a failed state update
 * throws. ToInfo and ToModel translate patients and records between the model classes and the wire
 * classes, with enums carried as integers. Apart from the terminal id and the leaf, no state is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Terminal.WorkOrders;

namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 工单服务的实现，每个操作是发给服务器的一个请求
    /// </summary>
    class WorkOrder : IWorkOrder
    {
        private readonly string _terminalId;
        private readonly ClientLeaf _leaf;

        public WorkOrder(string terminalId, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _leaf = leaf;
        }

        public IList<WorkOrderDiagnosisPackageSummary> GetDiagnosisPackageSummaries()
        {
            // The using block disposes the pooled request once its reply has been converted inside
            // the block.
            using (var req = MessagePool.GetMessage<GetDiagnosisPackageSummariesRequest>())
            {
                var ret = GetDiagnosisPackageSummariesResult.Convert(_leaf.Send(req));
                // A null reply or a null package list yields an empty list. Only Id and Name are
                // copied.
                return (ret?.Packages ?? new List<WorkOrderItemInfo>()).Select(p => new WorkOrderDiagnosisPackageSummary { Id = p.Id, Name = p.Name }).ToList();
            }
        }

        public IList<WorkOrderDoctor> GetDoctors()
        {
            using (var req = MessagePool.GetMessage<GetWorkOrderDoctorsRequest>())
            {
                var ret = GetWorkOrderDoctorsResult.Convert(_leaf.Send(req));
                return (ret?.Doctors ?? new List<WorkOrderItemInfo>()).Select(d => new WorkOrderDoctor { Id = d.Id, Name = d.Name }).ToList();
            }
        }

        /// <summary>
        /// Returns the new record id, or null when the server refuses the record.
        /// </summary>
        public string CreateWorkOrderRecord(string organizationId, string docterId, IEnumerable<string> packageIds, DateTime appointmentTime, WorkOrderPatient patient, IEnumerable<PatientMedicalHistory> medicalHistories)
        {
            using (var req = MessagePool.GetMessage<CreateWorkOrderRecordRequest>())
            {
                // The record is filed under this terminal's id, not one the caller chooses.
                req.TerminalId = _terminalId;
                req.OrganizationId = organizationId;
                req.DoctorId = docterId;
                // Null package ids are sent as an empty list, never as null.
                req.PackageIds = packageIds?.ToList() ?? new List<string>();
                req.AppointmentTime = appointmentTime;
                req.Patient = ToInfo(patient);
                // Null histories are sent as an empty list.
                req.MedicalHistories = (medicalHistories ?? new PatientMedicalHistory[0]).Select(h => new MedicalHistoryInfo { Description = h.Description, RecordTime = h.RecordTime }).ToList();
                // Null when the reply is not a record id result.
                return WorkOrderRecordIdResult.Convert(_leaf.Send(req))?.WorkOrderRecordId;
            }
        }

        public IList<WorkOrderRecord> GetWorkOrderRecords(int pageIndex, int pageSize, WorkOrderFilter filter)
        {
            using (var req = MessagePool.GetMessage<GetWorkOrderRecordsRequest>())
            {
                req.TerminalId = _terminalId;
                req.PageIndex = pageIndex;
                req.PageSize = pageSize;
                // The int? cast keeps an unset state as null rather than 0. A null filter sends
                // all three conditions as null.
                req.State = (int?)filter?.State;
                req.PatientName = filter?.PatientName;
                req.DoctorId = filter?.DoctorId;
                var ret = GetWorkOrderRecordsResult.Convert(_leaf.Send(req));
                // Each wire record is mapped through ToModel, and a missing list gives an empty
                // result.
                return (ret?.Records ?? new List<WorkOrderRecordInfo>()).Select(ToModel).ToList();
            }
        }

        /// <summary>
        /// Throws when the server does not change the state, for example for an unknown record id.
        /// </summary>
        public void UpdateWorkOrderRecordState(string workOrderRecordId, WorkOrderRecordState state)
        {
            using (var req = MessagePool.GetMessage<UpdateWorkOrderRecordStateRequest>())
            {
                req.WorkOrderRecordId = workOrderRecordId;
                req.State = (int)state;
                if (ResultMessage.Convert(_leaf.Send(req)) != CCR.OK)
                {
                    throw new InvalidOperationException($"Update work order record {workOrderRecordId} failed.");
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown record id.
        /// </summary>
        public WorkOrderRecord GetWorkOrderRecord(string workOrderRecordId)
        {
            using (var req = MessagePool.GetMessage<GetWorkOrderRecordRequest>())
            {
                req.WorkOrderRecordId = workOrderRecordId;
                // The null-conditional chain gives null both for a reply of another kind and for a
                // reply without a record.
                var record = GetWorkOrderRecordResult.Convert(_leaf.Send(req))?.Record;
                return record == null ? null : ToModel(record);
            }
        }

        public string GetOrCreateWorkOrderRecordId(WorkOrderPatient patient)
        {
            using (var req = MessagePool.GetMessage<GetOrCreateWorkOrderRecordIdRequest>())
            {
                req.TerminalId = _terminalId;
                req.Patient = ToInfo(patient);
                // The server either finds an existing record for this patient and terminal or
                // creates one. The call returns its id, or null when the reply is of another kind.
                return WorkOrderRecordIdResult.Convert(_leaf.Send(req))?.WorkOrderRecordId;
            }
        }

        public IList<PatientMedicalHistory> GetPatientMedicalHistories(string patientId)
        {
            using (var req = MessagePool.GetMessage<GetPatientMedicalHistoriesRequest>())
            {
                req.PatientId = patientId;
                var ret = GetPatientMedicalHistoriesResult.Convert(_leaf.Send(req));
                // A missing history list gives an empty result.
                return (ret?.MedicalHistories ?? new List<MedicalHistoryInfo>()).Select(h => new PatientMedicalHistory { Description = h.Description, RecordTime = h.RecordTime }).ToList();
            }
        }

        private static WorkOrderPatientInfo ToInfo(WorkOrderPatient patient)
        {
            // A null patient is sent as null, and the gender goes over the wire as its integer
            // value.
            return patient == null ? null : new WorkOrderPatientInfo { Id = patient.Id, Name = patient.Name, Gender = (int)patient.Gender, Birthday = patient.Birthday };
        }

        private static WorkOrderRecord ToModel(WorkOrderRecordInfo info)
        {
            // Casting the integer back keeps values outside the enum as they are instead of
            // rejecting them.
            var patient = info.Patient == null ? null : new WorkOrderPatient { Id = info.Patient.Id, Name = info.Patient.Name, Gender = (WorkOrderGenderType)info.Patient.Gender, Birthday = info.Patient.Birthday };
            return new WorkOrderRecord
            {
                Id = info.Id,
                OrganizationId = info.OrganizationId,
                DoctorId = info.DoctorId,
                PackageIds = info.PackageIds ?? new List<string>(),
                AppointmentTime = info.AppointmentTime,
                Patient = patient,
                State = (WorkOrderRecordState)info.State
            };
        }
    }
}
