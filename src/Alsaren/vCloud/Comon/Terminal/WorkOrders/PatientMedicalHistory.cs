/*
 * Holds one history entry's description and record time. WorkOrder copies it to and from the wire
 * form.
 */
using System;

namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 病人病史
    /// </summary>
    public class PatientMedicalHistory
    {
        public string Description { get; set; }

        public DateTime RecordTime { get; set; }
    }
}
