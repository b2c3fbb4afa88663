/*
 * Immutable progress report carried by the after-sales ProcessChanged event, pairing a percentage
 * with a ProgressStatus and the DetailType it concerns. Values are stored as given; the
 * constructor does not clamp the percentage to any range.
 */
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 进度变化
    /// </summary>
    public class ProcessInfo
    {
        /// <summary>
        /// 进度
        /// </summary>
        public double Percent { get; }

        /// <summary>
        /// 进度
        /// </summary>
        public ProgressStatus Status { get; }

        /// <summary>
        /// 关联类型
        /// </summary>
        public DetailType DetailType { get; }

        public ProcessInfo(double percent,ProgressStatus progress,DetailType type)
        {
            Percent = percent;
            Status = progress;
            DetailType = type;
        }
    }
}
