/*
 * Holds upgrade package metadata and fetches packages from the server. GetUpgradeVersion asks the
 * leaf given to the constructor for the latest package of a platform and type and wraps the reply
 * in PackageInfo. DownloadPackage and ResumeDownloadPackage share one private method that opens
 * its own persistent leaf to the given URL and writes each returned chunk into a .tmp file next to
 * the target path. The file is moved to the target only after the send returns without an
 * exception. The resume path appends to an existing .tmp and asks the server to start at its
 * current length.
 */
using System;
using System.IO;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using Version = System.Version;

namespace Alsaren.vCloud.Common.Terminal.Upgraders
{
    /// <summary>
    /// 下载的包信息
    /// </summary>
    public class PackageInfo
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// 下载的Url
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// 文件MD5
        /// </summary>
        public byte[] FileMD5 { get; }


        /// <summary>
        /// 最新的包
        /// </summary>
        /// <param name="version">最新的版本</param>
        /// <param name="url">下载的Url</param>
        /// <param name="fileMd5">文件MD5</param>
        public PackageInfo(Version version, string url, byte[] fileMd5)
        {
            this.Version = version;
            this.Url = url;
            this.FileMD5 = fileMd5;
        }
    }

    /// <summary>
    /// 升级服务的实现
    /// </summary>
    class Upgraders : IUpgraders, IFeature
    {
        /// <summary>
        /// The leaf is supplied by the owner, used only by GetUpgradeVersion, and never closed by
        /// this class.
        /// </summary>
        private readonly ClientLeaf _leaf;
        private bool _disposed;

        /// <summary>
        /// 升级服务
        /// </summary>
        /// <param name="leaf">网络叶子</param>
        public Upgraders(ClientLeaf leaf)
        {
            this._leaf = leaf;
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~Upgraders()
        {
            Dispose();
        }

        public PackageInfo GetUpgradeVersion(UpgradePlatform platform, UpgradeType upgradeType)
        {
            using (var msg = MessagePool.GetMessage<GetUpgradeVersionRequest>())
            {
                msg.Platform = platform;
                msg.Type = upgradeType;
                // The server gets up to 10000 ms to answer, and a null converted result makes the
                // method return null.
                var result = GetUpgradeVersionResult.Convert(_leaf.Send(msg, 10000));

                if (result != null)
                {
                    return new PackageInfo(result.Version, result.UpgradeUrl, result.FileMD5.GetBytes());
                }
            }
            return null;
        }

        public void DownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType)
        {
            DownloadPackage(url, packagePath, platform, upgradeType, FileMode.Create);
        }

        private void DownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType, FileMode mode)
        {
            var tcpCreator = new TcpCreator(url);
            using (var getUpgradeFile = MessagePool.GetMessage<GetUpgradeFileDataRequest>())
            {
                getUpgradeFile.Platform = platform;
                getUpgradeFile.Type = upgradeType;

                var tempPath = packagePath + ".tmp";
                using (var stream = new FileStream(tempPath, mode))
                {
                    // Position tells the server where to start. FileMode.Create truncates the
                    // file, so it asks for byte 0, while FileMode.Append keeps the old data. For
                    // example, a .tmp of 4096 bytes left by an interrupted run asks for data from
                    // byte 4096.
                    getUpgradeFile.Position = stream.Length;
                    var leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Persistent, tcpCreator);
                    try
                    {
                        // Each reply is converted and its bytes are appended in the order
                        // received, and a reply that converts to null writes nothing.
                        leaf.Send(getUpgradeFile, sendResult =>
                        {
                            var result = GetUpgradeFileDataResult.Convert(sendResult.Result);
                            if (result != null)
                            {
                                var data = result.FileData.GetBytes();
                                stream.Write(data, 0, data.Length);
                            }
                        });
                    }
                    finally
                    {
                        // The leaf is closed even when Send throws. The exception then skips the
                        // move below, leaving the partial .tmp for ResumeDownloadPackage.
                        leaf.Close();
                    }
                }
                // A package from an earlier download is replaced.
                File.Move(tempPath, packagePath, true);
            }
        }

        /// <summary>
        /// Continues the .tmp an interrupted download left, from its length.
        /// </summary>
        public void ResumeDownloadPackage(string url, string packagePath, UpgradePlatform platform, UpgradeType upgradeType)
        {
            DownloadPackage(url, packagePath, platform, upgradeType, FileMode.Append);
        }

        private void DoDispose()
        {
            // Disposal only sets this flag, and it releases neither leaf.
            if (!this._disposed)
                this._disposed = true;
        }

        /// <summary>
        /// 销毁
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            // Suppressing finalization stops the finalizer from calling Dispose again after an
            // explicit call.
            GC.SuppressFinalize(this);
        }
    }
}
