namespace Alsaren.vCloud.Comon.Terminal.WorkOrders
{
    /// <summary>
    /// Zero means the gender is not set.
    /// </summary>
    public enum WorkOrderGenderType
    {
        /// <summary>
        ///     未定义。
        /// </summary>
        Unassigned = 0,

        /// <summary>
        ///     男。
        /// </summary>
        Male = 1,

        /// <summary>
        ///     女。
        /// </summary>
        Female = 2
    }
}
