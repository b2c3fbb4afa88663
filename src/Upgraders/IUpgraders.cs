/*
 * Declares the upgrade feature: it looks up the package for a platform and upgrade type, then
 * downloads it from a URL to a local path, either anew or resumed.
 */
using Alsaren.vCloud.Common.Terminal;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace Alsaren.vCloud.Common.Terminal.Upgraders
{
    public interface IUpgraders : IFeature
    {
        PackageInfo GetUpgradeVersion(UpgradePlatform platform, UpgradeType upgradeType);

        void DownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType);

        void ResumeDownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType);
    }
}
