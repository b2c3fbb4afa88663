/*
 * Immutable payload of the after-sales PushPatchEvent: a file token for the patch file and the
 * patch name, both stored exactly as passed.
 */
namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 补丁信息
    /// </summary>
    public class PatchInfo
    {
        /// <summary>
        /// 文件ID
        /// </summary>
        public string FileToken { get; }

        /// <summary>
        /// 补丁名字
        /// </summary>
        public string PatchName { get; }

        public PatchInfo(string fileToken, string patchName)
        {
            FileToken = fileToken;
            PatchName = patchName;
        }
    }
}
