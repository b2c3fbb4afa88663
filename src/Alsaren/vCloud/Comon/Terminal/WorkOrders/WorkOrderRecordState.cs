namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// 工单记录状态
    /// </summary>
    public enum WorkOrderRecordState
    {
        /// <summary>
        /// 已启动、就绪
        /// </summary>
        Ready,

        /// <summary>
        /// 正在体检中
        /// </summary>
        Executing,

        /// <summary>
        /// 正在诊断中
        /// </summary>
        Diagnosing,

        /// <summary>
        /// 已结束
        /// </summary>
        End,

        /// <summary>
        /// 等待转检中
        /// </summary>
        WaitingForTransfer,

        /// <summary>
        /// 已过转检
        /// </summary>
        AlreadyTransferred
    }
}
