namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    /// <summary>
    /// Zero means the gender is not set.
    /// </summary>
    public enum PatientGenderType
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
