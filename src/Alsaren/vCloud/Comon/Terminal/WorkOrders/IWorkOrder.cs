/*
 * Declares the work-order feature: it lists diagnosis package summaries and doctors, creates a
 * record from an organization, doctor, package ids, appointment time, patient and medical
 * histories, and returns its string id, which is then used to read a record or change its state.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.Common.Terminal;

namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    public interface IWorkOrder : IFeature
    {
        IList<WorkOrderDiagnosisPackageSummary> GetDiagnosisPackageSummaries();
        IList<WorkOrderDoctor> GetDoctors();
        string CreateWorkOrderRecord(string organizationId, string docterId, IEnumerable<string> packageIds, DateTime appointmentTime, WorkOrderPatient patient, IEnumerable<PatientMedicalHistory> medicalHistories);
        /// <summary>
        /// Gets records page by page through pageIndex (counting from 0) and pageSize, narrowed by the filter.
        /// </summary>
        IList<WorkOrderRecord> GetWorkOrderRecords(int pageIndex, int pageSize, WorkOrderFilter filter);
        void UpdateWorkOrderRecordState(string workOrderRecordId, WorkOrderRecordState state);
        WorkOrderRecord GetWorkOrderRecord(string workOrderRecordId);
        /// <summary>
        /// Takes only a patient and returns a record id for that patient.
        /// </summary>
        string GetOrCreateWorkOrderRecordId(WorkOrderPatient patient);
        IList<PatientMedicalHistory> GetPatientMedicalHistories(string patientId);
    }
}
