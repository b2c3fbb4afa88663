namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 进度状态
    /// </summary>
    public enum ProgressStatus
    {
        /// <summary>
        /// 正在进行
        /// </summary>
        Progressing = 0,
        /// <summary>
        /// 完成
        /// </summary>
        Finished = 1,
        /// <summary>
        /// 取消
        /// </summary>
        Canceled = 2,
        /// <summary>
        /// 失败
        /// </summary>
        Failed = 3
    }
}
