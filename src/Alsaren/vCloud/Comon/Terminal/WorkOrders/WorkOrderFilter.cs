/*
 * Optional conditions that WorkOrder copies into a record query. A null filter sends none of them.
 */
namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 工单记录的过滤条件；为空的条件不参与过滤
    /// </summary>
    public class WorkOrderFilter
    {
        public WorkOrderRecordState? State { get; set; }

        public string PatientName { get; set; }

        public string DoctorId { get; set; }
    }
}
