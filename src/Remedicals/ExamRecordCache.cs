using System;
using SQLite.Net.Attributes;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    //vCloud考察记录的缓存
    public class ExamRecordCache
    {        
        private IvCloudExamRecord _examRecord;

        /// <summary>
        /// One cache row per exam, so saving again for the same ExamId updates the row instead of
        /// adding one.
        /// </summary>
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
                // Built lazily from the stored columns for rows read from the database; the
                // constructor with a record keeps that record instead.
                return _examRecord ??
                       (_examRecord = new vCloudExamRecord(ExamRecordId, ExamId, WorkOrderId));
            }
        }

        /// <summary>
        /// Only ExamId is set here. ExamRecordId, WorkOrderId and CreateTime are not copied from
        /// the record, so they are stored as empty unless set separately.
        /// </summary>
        public ExamRecordCache(string examId, IvCloudExamRecord examRecord)
        {
            ExamId = examId;
            _examRecord = examRecord;
        }

        /// <summary>
        /// Parameterless constructor that SQLite.Net uses when it builds rows read from the table.
        /// </summary>
        public ExamRecordCache()
        {
        }
        public override string ToString()
        {
            return $"Id={ExamRecordId};ExamId={ExamId};WorkOrderId={WorkOrderId}";
        }
    }
}
