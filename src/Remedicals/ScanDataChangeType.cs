namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    /// <summary>
    /// Added is 0; the others follow in order.
    /// </summary>
    public enum ScanDataChangeType
    {
        /// <summary> 添加 </summary>
        Added=0,

        /// <summary> 移除 </summary>
        Removed,

        /// <summary> 更新 </summary>
        Update
    }
}
