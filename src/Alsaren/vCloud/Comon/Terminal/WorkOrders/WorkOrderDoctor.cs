/*
 * A doctor's id and name, as WorkOrder returns them.
 */
namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 工单医生
    /// </summary>
    public class WorkOrderDoctor
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
