/*
 * A patient as WorkOrder sends and receives it. The gender travels as its integer value and the
 * birthday may be null.
 */
using System;

namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 工单病人
    /// </summary>
    public class WorkOrderPatient
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public WorkOrderGenderType Gender { get; set; }

        public DateTime? Birthday { get; set; }
    }
}
