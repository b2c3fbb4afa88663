using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;
using Alsaren.vCloud.Common.Storage;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses
{
    /// <summary>
    /// Remote after-sales commands arrive as events, and the terminal answers through the methods.
    /// </summary>
    public interface IAfterSales : IFeature
    {
        event EventHandler<MasterInfo> MasterChanged;
        event EventHandler<PatchInfo> PushPatchEvent;
        /// <summary>
        /// 进度变化
        /// </summary>
        event EventHandler<ProcessInfo> ProcessChanged;
        /// <summary>
        /// 失败通知
        /// </summary>
        event EventHandler<string> CommandFailed;
        /// <summary>
        /// 获取日志
        /// </summary>
        event EventHandler<GetLogInfo> GetLogEvent;
        /// <summary>
        /// 执行API
        /// </summary>
        event EventHandler<ApiCommandInfo> ExcuteApiEvent;
        /// <summary>
        /// 执行脚本
        /// </summary>
        event EventHandler<RunScriptInfo> RunScriptEvent;

        /// <summary>
        /// There are two overloads with three arguments here: a call with three arguments binds to
        /// this one, and the one with four needs isSonopost given explicitly.
        /// </summary>
        void UpdateTerminalInfo(string softwareVersion, string model, string capability);

        void UpdateTerminalInfo(string softwareVersion, string model, string capability, bool isSonopost = false);

        Task UpdateTerminalInfoAsync(string softwareVersion, string model, string capability);
        /// <summary>
        /// 设置远控状态
        /// </summary>
        /// <param name="remoteService">启用状态</param>
        /// <param name="setting">基础补丁更新文件夹内容</param>
        void SetRemoteServicStatus(bool remoteService, PushPatchSetting setting);
        /// <summary>
        /// 上传日志文件
        /// </summary>
        /// <param name="path">需要上传的文件路径</param>
        void UplaodLogFiles(string path);

        /// <summary>
        /// 取消任务(out of date)
        /// </summary>
        /// <param name="needSendToServer"></param>
        void CancelTask(bool needSendToServer);
        /// <summary>
        /// 更新API调用后的内容。
        /// </summary>
        void UpdateTerminalApi(string content,bool fail);
        /// <summary>
        /// client强制关闭连接
        /// </summary>
        void ForceDisconnect();

        /// <summary>
        /// 更新远控人相关信息
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        void UpdateAfterSalesInfo(string userId, string userName);

        /// <summary>
        /// 下载文件至指定路径
        /// </summary>
        /// <param name="fileToken"></param>
        /// <param name="filePath"></param>
        /// <param name="progress"></param>
        /// <param name="cancelTokenSource"></param>
        void GetFile(string fileToken,string filePath,Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);

        /// <summary>
        /// 由远程服务器上传文件，并返回其所在路径
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="progress"></param>
        /// <param name="cancelTokenSource"></param>
        /// <returns></returns>
        string UploadFile(string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null);


        /// <summary>
        /// Sends a raw protocol message and returns the reply.
        /// </summary>
        Message SendMessage(Message message);
        /// <summary>
        /// 获取脚本数据
        /// </summary>
        /// <param name="scriptName"></param>
        /// <param name="scriptVersion"></param>
        byte[] GetScriptFileData(string scriptName, string scriptVersion);
    }
}
