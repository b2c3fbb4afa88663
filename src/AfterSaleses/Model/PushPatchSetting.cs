/*
 * Holds the base and extra patch folder paths that SetRemoteServicStatus receives along with the
 * remote-service flag; both are kept as given, null included.
 */
namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    public class PushPatchSetting
    {
        /// <summary>
        /// 基础补丁路径
        /// </summary>
        public string RemoteUpgradeFolder { get; }

        /// <summary>
        /// 附加补丁路径
        /// </summary>
        public string RemoteUpgradeExtraFolder { get; }

        public PushPatchSetting(string remoteUpgradeFolder,string remoteUpgradeExtraFolder)
        {
            RemoteUpgradeFolder = remoteUpgradeFolder;
            RemoteUpgradeExtraFolder = remoteUpgradeExtraFolder;
        }
    }
}
