// Stands in for the maker's protocol library: the upgrade package's version, checksum and bytes.
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Messages.Upgrade
{
    public enum UpgradePlatform
    {
        X64,
        Arm64
    }

    public enum UpgradeType
    {
        Full,
        Patch
    }

    public class GetUpgradeVersionRequest : Message
    {
        public UpgradePlatform Platform { get; set; }

        public UpgradeType Type { get; set; }

        public static GetUpgradeVersionRequest Convert(Message message) { return message as GetUpgradeVersionRequest; }
    }

    public class GetUpgradeVersionResult : Message
    {
        public string UpgradeUrl { get; set; }

        public System.Version Version { get; set; }

        public IBuffer FileMD5 { get; set; }

        public static GetUpgradeVersionResult Convert(Message message) { return message as GetUpgradeVersionResult; }
    }

    public class GetUpgradeFileDataRequest : Message
    {
        public UpgradePlatform Platform { get; set; }

        public UpgradeType Type { get; set; }

        // Where in the package the answer starts; 0 for the whole package.
        public long Position { get; set; }

        public static GetUpgradeFileDataRequest Convert(Message message) { return message as GetUpgradeFileDataRequest; }
    }

    public class GetUpgradeFileDataResult : Message
    {
        public IBuffer FileData { get; set; }

        public static GetUpgradeFileDataResult Convert(Message message) { return message as GetUpgradeFileDataResult; }
    }
}
