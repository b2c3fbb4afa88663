/*
 * Checks the terminal's upgrade feature against the test server: the version lookup, a full
 * download over an existing file, and resuming from a partial .tmp file. Each test starts its own
 * server and connects one terminal with the Upgrade feature through Connect.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Alsaren.vCloud.Common.Terminal.Upgraders;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using Xunit;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class UpgradeTests
    {
        private static IvCloudTerminal Connect(TestServer server)
        {
            return server.Builder("upgrade-device").AddFeature(TerminalFeatureType.Upgrade).Connect();
        }

        [Fact]
        public void DownloadPackageFetchesTheReportedPackage()
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var upgraders = terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade);
                var package = upgraders.GetUpgradeVersion(UpgradePlatform.X64, UpgradeType.Full);
                Assert.Equal(new Version(2, 3, 1, 0), package.Version);
                Assert.Equal(server.Url, package.Url);
                Assert.Null(upgraders.GetUpgradeVersion(UpgradePlatform.Arm64, UpgradeType.Patch));

                var path = Path.Combine(server.WorkingFolder, "package.bin");
                // A package from an earlier download is replaced.
                File.WriteAllText(path, "earlier package");
                upgraders.DownloadPackage(package.Url, path, UpgradePlatform.X64, UpgradeType.Full);
                var bytes = File.ReadAllBytes(path);
                // The file must equal the server's package byte for byte, and its MD5 must match
                // the FileMD5 the lookup reported, so the metadata and the content agree.
                Assert.Equal(server.Server.GetUpgradePackage(UpgradePlatform.X64, UpgradeType.Full), bytes);
                Assert.Equal(package.FileMD5, MD5.HashData(bytes));
            }
        }

        /// <summary>
        /// An interrupted download left a .tmp of this many bytes (none, part of
        /// the package, all of it).
        /// </summary>
        [Theory]
        [InlineData(-1)]
        [InlineData(1000)]
        [InlineData(int.MaxValue)]
        public void ResumeDownloadPackageContinuesTheTmp(int length)
        {
            using (var server = new TestServer())
            using (var terminal = Connect(server))
            {
                var upgraders = terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade);
                var expected = server.Server.GetUpgradePackage(UpgradePlatform.X64, UpgradeType.Full);
                var path = Path.Combine(server.WorkingFolder, "package.bin");
                // -1 writes no .tmp; 1000 writes the first 1000 bytes, or all of them for a
                // shorter package; int.MaxValue is clamped by Math.Min to the package length, so
                // the .tmp is already complete.
                if (length >= 0)
                {
                    File.WriteAllBytes(path + ".tmp", expected.AsSpan(0, Math.Min(length, expected.Length)).ToArray());
                }

                upgraders.ResumeDownloadPackage(server.Url, path, UpgradePlatform.X64, UpgradeType.Full);
                Assert.Equal(expected, File.ReadAllBytes(path));
                // Whatever the starting .tmp, the finished file holds the whole package and the
                // .tmp is gone.
                Assert.False(File.Exists(path + ".tmp"));
            }
        }
    }
}
