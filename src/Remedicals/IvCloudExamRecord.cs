/*
 * Read-only identity of an exam record: its id, exam id and work order id.
 */
namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public interface IvCloudExamRecord
    {
        string Id { get; }
        string ExamId { get; }
        string WorkOrderId { get; }
    }
}
