namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    /// <summary>
    /// Values 0 and 2 are own files, 1 and 3 are third-party files.
    /// </summary>
    public enum vCloudRemedicalDataType
    {
        /// <summary>
        ///     普通文件。
        /// </summary>
        AlsarenSingle = 0,

        /// <summary>
        ///     （第三方）普通文件。
        /// </summary>
        ThirdPartSingle = 1,

        /// <summary>
        ///     电影文件。
        /// </summary>
        AlsarenMovie = 2,

        /// <summary>
        ///     （第三方）电影文件。
        /// </summary>
        ThirdPartMovie = 3
    }
}
