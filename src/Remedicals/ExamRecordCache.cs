/*
 * Persists the link between an exam and its exam record as one SQLite row keyed by exam id. A row
 * read back through the parameterless constructor rebuilds the record object on first access from
 * the stored ids.
 */
using System;
using SQLite.Net.Attributes;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    //vCloud考察记录的缓存
    public class ExamRecordCache
    {        
        private IvCloudExamRecord _examRecord;

        [PrimaryKey]
        public string ExamId { get; set; } //考察Id，一一对应每次考察方便查询

        public string ExamRecordId { get; set; }
        public string WorkOrderId { get; set; }
        public DateTime CreateTime { get; set; }

        [Ignore]
        public IvCloudExamRecord ExamRecord
        {
            get
            {
                // The record is built lazily from the three stored ids when none was passed in,
                // for example on rows loaded from the database. The result is kept for later
                // reads.
                return _examRecord ??
                       (_examRecord = new vCloudExamRecord(ExamRecordId, ExamId, WorkOrderId));
            }
        }

        /// <summary>
        /// The record's id and work order id are stored with the exam id, and the time it is made.
        /// </summary>
        public ExamRecordCache(string examId, IvCloudExamRecord examRecord)
        {
            ExamId = examId;
            _examRecord = examRecord;
            ExamRecordId = examRecord.Id;
            WorkOrderId = examRecord.WorkOrderId;
            CreateTime = DateTime.Now;
        }

        public ExamRecordCache()
        {
        }
        public override string ToString()
        {
            return $"Id={ExamRecordId};ExamId={ExamId};WorkOrderId={WorkOrderId}";
        }
    }
}
