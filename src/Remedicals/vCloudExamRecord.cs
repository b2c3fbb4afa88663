/*
 * Immutable value that holds a server record id with the exam and work order it belongs to;
 * Remedical builds it with an empty id when no server record is known.
 */
namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    public class vCloudExamRecord : IvCloudExamRecord
    {
        public string Id { get; }

        public string ExamId { get; }

        public string WorkOrderId { get; }

        public vCloudExamRecord(string id, string examId, string workOrderId)
        {
            Id = id;
            ExamId = examId;
            WorkOrderId = workOrderId;
        }
    }
}
