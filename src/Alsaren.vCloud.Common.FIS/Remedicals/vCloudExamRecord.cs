/*
 * Implements IvCloudExamRecord with a record id, an exam id and a work order id, all fixed by the
 * constructor and read-only afterwards.
 */
namespace Alsaren.vCloud.Common.FIS.Remedicals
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
