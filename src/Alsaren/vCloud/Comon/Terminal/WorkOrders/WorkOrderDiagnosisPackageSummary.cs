/*
 * Id and name of a diagnosis package, filled by WorkOrder from the server's list.
 */
namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 诊断套餐摘要
    /// </summary>
    public class WorkOrderDiagnosisPackageSummary
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
