// Stands in for the vCloud upgrade service: the version, MD5 and bytes of the packages in the data file.
using System;
using System.Linq;
using System.Text;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace vCloudServer
{
    public partial class StandInServer
    {
        private const int UpgradeBlockSize = 1048576;

        partial void RegisterUpgrades()
        {
            On<GetUpgradeVersionRequest>((connection, req) =>
            {
                var package = FindPackage(req.Platform, req.Type);
                if (package == null)
                {
                    return Error($"No upgrade package for {req.Platform} {req.Type}.");
                }
                return new GetUpgradeVersionResult
                {
                    UpgradeUrl = $"{Host}:{Port}",
                    Version = Version.Parse(package.Version),
                    FileMD5 = new ByteBuffer(System.Security.Cryptography.MD5.HashData(PackageBytes(package)))
                };
            });
            OnStream<GetUpgradeFileDataRequest>((connection, requestId, req) =>
            {
                var package = FindPackage(req.Platform, req.Type);
                if (package == null)
                {
                    return Error($"No upgrade package for {req.Platform} {req.Type}.");
                }
                var bytes = PackageBytes(package);
                if (req.Position < 0 || req.Position > bytes.Length)
                {
                    return Error($"Position {req.Position} is outside the package.");
                }

                for (var position = (int)req.Position; position < bytes.Length; position += UpgradeBlockSize)
                {
                    var count = Math.Min(UpgradeBlockSize, bytes.Length - position);
                    connection.Reply(requestId, new GetUpgradeFileDataResult { FileData = new ByteBuffer(bytes.AsSpan(position, count).ToArray()) });
                }
                return CCR.OK;
            });
        }

        /// <summary>
        /// The bytes of the upgrade package for this platform and type, or null when there is none.
        /// </summary>
        public byte[] GetUpgradePackage(UpgradePlatform platform, UpgradeType type)
        {
            lock (Sync)
            {
                var package = FindPackage(platform, type);
                return package == null ? null : PackageBytes(package);
            }
        }

        private UpgradePackage FindPackage(UpgradePlatform platform, UpgradeType type)
        {
            return Data.UpgradePackages.FirstOrDefault(p => p.Platform == (int)platform && p.Type == (int)type);
        }

        private static byte[] PackageBytes(UpgradePackage package)
        {
            return Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(package.Text, package.Repeat)));
        }
    }
}
