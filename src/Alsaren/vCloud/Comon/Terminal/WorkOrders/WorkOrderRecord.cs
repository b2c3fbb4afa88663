/*
 * A work order record as WorkOrder builds it from a server reply. There, PackageIds is never null
 * and State is cast from the reply's integer.
 */
using System;
using System.Collections.Generic;

namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 工单记录
    /// </summary>
    public class WorkOrderRecord
    {
        public string Id { get; set; }

        public string OrganizationId { get; set; }

        public string DoctorId { get; set; }

        public IList<string> PackageIds { get; set; }

        public DateTime AppointmentTime { get; set; }

        public WorkOrderPatient Patient { get; set; }

        public WorkOrderRecordState State { get; set; }
    }
}
