/*
 * Immutable start and end times of a log span, the payload type of the after-sales GetLogEvent;
 * the constructor does not check that the start precedes the end.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 日志
    /// </summary>
    public class GetLogInfo
    {
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime { get;  }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime { get; }

        public GetLogInfo(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
