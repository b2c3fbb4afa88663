// Stands in for the vCloud server: work order records, the diagnosis packages and doctors they name, and patients' medical histories.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Terminal.WorkOrders;

namespace vCloudServer
{
    public partial class StandInServer
    {
        // The number of WorkOrderRecordState.End; a record in any other state is open.
        private const int EndState = 3;

        private readonly List<WorkOrderEntry> _workOrders = new List<WorkOrderEntry>();
        private readonly Dictionary<string, List<MedicalHistoryInfo>> _medicalHistories = new Dictionary<string, List<MedicalHistoryInfo>>();

        private class WorkOrderEntry
        {
            public string TerminalId { get; set; }

            public WorkOrderRecordInfo Record { get; set; }
        }

        /// <summary>
        /// Records belong to the terminal that created them: lists and get-or-create look at that
        /// terminal's records only. An organization's id is its name.
        /// </summary>
        partial void RegisterWorkOrders()
        {
            On<GetDiagnosisPackageSummariesRequest>((connection, req) => new GetDiagnosisPackageSummariesResult { Packages = Data.DiagnosisPackages.Select(ToItem).ToList() });

            On<GetWorkOrderDoctorsRequest>((connection, req) => new GetWorkOrderDoctorsResult { Doctors = Data.Doctors.Select(ToItem).ToList() });

            On<CreateWorkOrderRecordRequest>((connection, req) =>
            {
                var organization = FindOrganization(req.OrganizationId);
                if (organization == null)
                {
                    return Error($"Organization {req.OrganizationId} does not exist.");
                }

                if (Data.Doctors.All(d => d.Id != req.DoctorId))
                {
                    return Error($"Doctor {req.DoctorId} does not exist.");
                }

                var packageIds = req.PackageIds ?? new List<string>();
                var unknown = packageIds.FirstOrDefault(id => Data.DiagnosisPackages.All(p => p.Id != id));
                if (unknown != null)
                {
                    return Error($"Diagnosis package {unknown} does not exist.");
                }

                if (string.IsNullOrEmpty(req.Patient?.Id))
                {
                    return Error("The record has no patient.");
                }

                if (!_medicalHistories.TryGetValue(req.Patient.Id, out var histories))
                {
                    histories = _medicalHistories[req.Patient.Id] = new List<MedicalHistoryInfo>();
                }

                histories.AddRange(req.MedicalHistories ?? new List<MedicalHistoryInfo>());
                return new WorkOrderRecordIdResult { WorkOrderRecordId = AddWorkOrder(req.TerminalId, organization, req.DoctorId, packageIds, req.AppointmentTime, req.Patient) };
            });

            On<GetWorkOrderRecordsRequest>((connection, req) =>
            {
                if (req.PageIndex < 0 || req.PageSize <= 0)
                {
                    return Error("The page index counts from 0 and the page size must be positive.");
                }

                var records = _workOrders.Where(w => w.TerminalId == req.TerminalId).Select(w => w.Record)
                    .Where(r => req.State == null || r.State == req.State)
                    .Where(r => string.IsNullOrEmpty(req.PatientName) || (r.Patient?.Name ?? string.Empty).IndexOf(req.PatientName, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(r => string.IsNullOrEmpty(req.DoctorId) || r.DoctorId == req.DoctorId);
                return new GetWorkOrderRecordsResult { Records = records.Skip(req.PageIndex * req.PageSize).Take(req.PageSize).ToList() };
            });

            On<UpdateWorkOrderRecordStateRequest>((connection, req) =>
            {
                var record = FindWorkOrder(req.WorkOrderRecordId);
                if (record == null)
                {
                    return Error($"Work order record {req.WorkOrderRecordId} does not exist.");
                }

                record.State = req.State;
                return CCR.OK;
            });

            On<GetWorkOrderRecordRequest>((connection, req) =>
            {
                var record = FindWorkOrder(req.WorkOrderRecordId);
                return record == null ? Error($"Work order record {req.WorkOrderRecordId} does not exist.") : new GetWorkOrderRecordResult { Record = record };
            });

            On<GetOrCreateWorkOrderRecordIdRequest>((connection, req) =>
            {
                if (string.IsNullOrEmpty(req.Patient?.Id))
                {
                    return Error("No patient given.");
                }

                var open = _workOrders.LastOrDefault(w => w.TerminalId == req.TerminalId && w.Record.Patient?.Id == req.Patient.Id && w.Record.State != EndState);
                var organization = FindTerminalById(req.TerminalId)?.Organization;
                return new WorkOrderRecordIdResult { WorkOrderRecordId = open?.Record.Id ?? AddWorkOrder(req.TerminalId, organization, null, new List<string>(), DateTime.Now, req.Patient) };
            });

            On<GetPatientMedicalHistoriesRequest>((connection, req) => new GetPatientMedicalHistoriesResult
            {
                MedicalHistories = _medicalHistories.TryGetValue(req.PatientId ?? string.Empty, out var histories) ? histories.OrderBy(h => h.RecordTime).ToList() : new List<MedicalHistoryInfo>()
            });
        }

        private string AddWorkOrder(string terminalId, string organization, string doctorId, List<string> packageIds, DateTime appointmentTime, WorkOrderPatientInfo patient)
        {
            var record = new WorkOrderRecordInfo
            {
                Id = Guid.NewGuid().ToString("N"),
                OrganizationId = organization,
                DoctorId = doctorId,
                PackageIds = packageIds,
                AppointmentTime = appointmentTime,
                Patient = patient
            };
            _workOrders.Add(new WorkOrderEntry { TerminalId = terminalId, Record = record });
            return record.Id;
        }

        private WorkOrderRecordInfo FindWorkOrder(string id)
        {
            return _workOrders.FirstOrDefault(w => w.Record.Id == id)?.Record;
        }

        private static WorkOrderItemInfo ToItem(NamedItem item)
        {
            return new WorkOrderItemInfo { Id = item.Id, Name = item.Name };
        }
    }
}
