/*
 * Connects a terminal's remote after-sales service to the server over one leaf. Notifications from
 * the server are converted and raised as events, and the public methods send requests over that
 * same leaf. Three pieces of state are shared. _remoteService decides whether commands other than
 * a master change or a cancel may run. _detailTypes records which file tokens came from patch or
 * script commands, so a later GetFile reports progress under that type. _runningTransfer is the
 * transfer that CancelTask stops. Every upload and download goes through Transfer, which asks for
 * storage info before it moves any bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Terminal.AfterSaleses.Model;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.AfterSales;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses
{
    /// <summary>
    /// 远程售后服务：服务器的命令以通知到达并引发事件，方法是发给服务器的请求
    /// </summary>
    class AfterSales : IAfterSales, IDisposable
    {
        private readonly string _terminalId;
        private readonly ClientLeaf _leaf;
        /// <summary>
        /// The detail type of a file the server's commands named, by file token.
        /// </summary>
        private readonly ConcurrentDictionary<string, DetailType> _detailTypes = new ConcurrentDictionary<string, DetailType>();
        /// <summary>
        /// The cancellation source of the transfer in progress. Transfer sets it when it begins,
        /// and clears it at the end only if it still holds that same source.
        /// </summary>
        private CancellationTokenSource _runningTransfer;
        /// <summary>
        /// Starts true, so every command runs until SetRemoteServicStatus turns the service off. It
        /// is volatile because the message handler reads it and a caller's thread writes it.
        /// </summary>
        private volatile bool _remoteService = true;
        private bool _disposed;

        public event EventHandler<MasterInfo> MasterChanged;
        public event EventHandler<PatchInfo> PushPatchEvent;
        public event EventHandler<ProcessInfo> ProcessChanged;
        public event EventHandler<string> CommandFailed;
        public event EventHandler<GetLogInfo> GetLogEvent;
        public event EventHandler<ApiCommandInfo> ExcuteApiEvent;
        public event EventHandler<RunScriptInfo> RunScriptEvent;

        public AfterSales(string terminalId, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _leaf = leaf;
            // The handler stays attached until Dispose removes it.
            _leaf.MessageArrived += OnMessageArrived;
        }

        /// <summary>
        /// The master change and the cancel are always handled; the other commands fail while the
        /// remote service is disabled.
        /// </summary>
        private void OnMessageArrived(object sender, Message e)
        {
            // Each converter is tried on every message. A null result means the message is not of
            // that kind.
            var master = AfterSalesMasterChangedNotification.Convert(e);
            if (master != null)
            {
                MasterChanged?.Invoke(this, new MasterInfo(master.UserId, master.UserName));
            }
            if (CancelAfterSalesTaskNotification.Convert(e) != null)
            {
                // Passing false cancels only the local transfer and does not send a cancel request
                // back to the server.
                CancelTask(false);
            }
            var patch = PushPatchNotification.Convert(e);
            if (patch != null && CanRun("PushPatch"))
            {
                // A null token is stored under the empty string. GetFile looks tokens up the same
                // way, so a null token still finds its Patch type.
                _detailTypes[patch.FileToken ?? string.Empty] = DetailType.Patch;
                PushPatchEvent?.Invoke(this, new PatchInfo(patch.FileToken, patch.PatchName));
            }
            var log = GetLogNotification.Convert(e);
            if (log != null && CanRun("GetLog"))
            {
                GetLogEvent?.Invoke(this, new GetLogInfo(log.StartTime, log.EndTime));
            }
            var api = ExcuteApiNotification.Convert(e);
            if (api != null && CanRun("ExcuteApi"))
            {
                ExcuteApiEvent?.Invoke(this, new ApiCommandInfo(api.Path, api.Args, api.Loops));
            }
            var script = RunScriptNotification.Convert(e);
            if (script != null && CanRun("RunScript"))
            {
                _detailTypes[script.FileToken ?? string.Empty] = DetailType.Script;
                // A missing parameter list becomes an empty one, so handlers never receive null
                // parameters.
                var parameters = (script.Parameters ?? new List<ScriptParameter>()).Select(p => new AdditionParameter(p.Name, p.TypeName, p.Value)).ToList();
                RunScriptEvent?.Invoke(this, new RunScriptInfo(script.FileToken, script.ScriptName, script.ScriptVersion, parameters));
            }
        }

        /// <summary>
        /// When the service is disabled, this logs the refusal, raises CommandFailed with the
        /// translated text, and returns false so the caller skips the event.
        /// </summary>
        private bool CanRun(string command)
        {
            if (_remoteService)
            {
                return true;
            }
            Logger.WriteLineError($"AfterSales {_terminalId}: {command} refused, remote service is disabled");
            CommandFailed?.Invoke(this, AfterSalesTranslateHelper.Translate("RemoteServiceDisabled"));
            return false;
        }

        public void UpdateTerminalInfo(string softwareVersion, string model, string capability)
        {
            // Forwards with isSonopost set to false.
            UpdateTerminalInfo(softwareVersion, model, capability, false);
        }

        public void UpdateTerminalInfo(string softwareVersion, string model, string capability, bool isSonopost = false)
        {
            using (var req = MessagePool.GetMessage<UpdateAfterSalesTerminalInfoRequest>())
            {
                req.SoftwareVersion = softwareVersion;
                req.Model = model;
                req.Capability = capability;
                req.IsSonopost = isSonopost;
                _leaf.Send(req);
            }
        }

        public Task UpdateTerminalInfoAsync(string softwareVersion, string model, string capability)
        {
            // Runs the synchronous send on the thread pool and completes when that send returns.
            return Task.Run(() => UpdateTerminalInfo(softwareVersion, model, capability));
        }

        public void SetRemoteServicStatus(bool remoteService, PushPatchSetting setting)
        {
            // The flag changes before the request goes out, so notifications handled from now on
            // are gated by the new value.
            _remoteService = remoteService;
            using (var req = MessagePool.GetMessage<SetRemoteServiceStatusRequest>())
            {
                req.RemoteService = remoteService;
                // A null setting sends both folders as null.
                req.RemoteUpgradeFolder = setting?.RemoteUpgradeFolder;
                req.RemoteUpgradeExtraFolder = setting?.RemoteUpgradeExtraFolder;
                _leaf.Send(req);
            }
        }

        /// <summary>
        /// Tells the server the token only when the upload succeeded.
        /// </summary>
        public void UplaodLogFiles(string path)
        {
            // No caller source is given, so Transfer makes its own. That source becomes the
            // running transfer, which CancelTask can stop.
            var fileToken = Transfer(DetailType.Log, null, null, (info, report, source) => TerminalStorageHelper.UploadFile(path, info, report, source));
            // A null or empty token means the upload failed or was cancelled. In that case
            // Transfer has already raised its events and no request is sent.
            if (string.IsNullOrEmpty(fileToken))
            {
                return;
            }
            using (var req = MessagePool.GetMessage<UploadAfterSalesLogRequest>())
            {
                req.FileToken = fileToken;
                req.FileName = Path.GetFileName(path);
                _leaf.Send(req);
            }
        }

        public void CancelTask(bool needSendToServer)
        {
            // Only the latest transfer can be cancelled. With none running, this step does
            // nothing.
            _runningTransfer?.Cancel();
            if (needSendToServer)
            {
                using (var req = MessagePool.GetMessage<CancelAfterSalesTaskRequest>())
                {
                    _leaf.Send(req);
                }
            }
        }

        public void UpdateTerminalApi(string content, bool fail)
        {
            using (var req = MessagePool.GetMessage<UpdateTerminalApiRequest>())
            {
                req.Content = content;
                req.Fail = fail;
                _leaf.Send(req);
            }
        }

        public void ForceDisconnect()
        {
            using (var req = MessagePool.GetMessage<ForceDisconnectAfterSalesRequest>())
            {
                _leaf.Send(req);
            }
        }

        public void UpdateAfterSalesInfo(string userId, string userName)
        {
            using (var req = MessagePool.GetMessage<UpdateAfterSalesInfoRequest>())
            {
                req.UserId = userId;
                req.UserName = userName;
                _leaf.Send(req);
            }
        }

        /// <summary>
        /// The download counts as done once the progress reaches 1; the object store path of
        /// TerminalStorageHelper returns quietly on failure.
        /// </summary>
        public void GetFile(string fileToken, string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            // Tokens named by a patch or script command report under that type, and all other
            // tokens report as File. Example: a token from PushPatch gives ProcessInfo with
            // DetailType.Patch.
            var detailType = _detailTypes.TryGetValue(fileToken ?? string.Empty, out var type) ? type : DetailType.File;
            Transfer(detailType, progress, cancelTokenSource, (info, report, source) =>
            {
                var done = false;
                // The progress wrapper sets done once a value of 1 or more arrives.
                TerminalStorageHelper.GetFile(fileToken, filePath, info, p => { report(p); done = p >= 1; }, source);
                // When progress never reached 1, the lambda returns null and Transfer counts the
                // download as failed.
                return done ? filePath : null;
            });
        }

        /// <summary>
        /// Returns the file token, or null when the upload failed or was cancelled.
        /// </summary>
        public string UploadFile(string filePath, Action<double> progress = null, CancellationTokenSource cancelTokenSource = null)
        {
            return Transfer(DetailType.File, progress, cancelTokenSource, (info, report, source) => TerminalStorageHelper.UploadFile(filePath, info, report, source));
        }

        public Message SendMessage(Message message)
        {
            return _leaf.Send(message);
        }

        /// <summary>
        /// Null when the server has no such script.
        /// </summary>
        public byte[] GetScriptFileData(string scriptName, string scriptVersion)
        {
            using (var req = MessagePool.GetMessage<GetScriptFileDataRequest>())
            {
                req.ScriptName = scriptName;
                req.ScriptVersion = scriptVersion;
                // Null when the reply is not this result, when it has no file data, or when
                // GetBytes returns null.
                return GetScriptFileDataResult.Convert(_leaf.Send(req))?.FileData?.GetBytes();
            }
        }

        /// <summary>
        /// Runs one transfer with the storage the server names and reports it through
        /// ProcessChanged. The transfer is the running one that a cancel stops; the progress
        /// callback throws once it is cancelled, because TerminalStorageHelper does not hand the
        /// cancellation to every path. Returns the transfer's result, or null when it failed.
        /// </summary>
        private string Transfer(DetailType detailType, Action<double> progress, CancellationTokenSource cancelTokenSource, Func<UFileStorageInfo, Action<double>, CancellationTokenSource, string> transfer)
        {
            // A source from the caller lets the caller cancel too. Otherwise a new one is made.
            var source = cancelTokenSource ?? new CancellationTokenSource();
            // Holds the last reported progress, so the Canceled or Failed event shows how far the
            // transfer got.
            var percent = 0.0;
            // Replaces any earlier running transfer. From here on, CancelTask reaches only this
            // one.
            _runningTransfer = source;
            try
            {
                ProcessChanged?.Invoke(this, new ProcessInfo(percent, ProgressStatus.Progressing, detailType));
                // If no storage info arrives, the result stays null and the method falls through
                // to the failure path.
                var storageInfo = GetStorageInfo();
                var result = storageInfo == null ? null : transfer(storageInfo, p =>
                {
                    // Throwing here stops the transfer even where the storage helper does not
                    // watch the token. The exception is caught below and only logged.
                    source.Token.ThrowIfCancellationRequested();
                    percent = p;
                    progress?.Invoke(p);
                    ProcessChanged?.Invoke(this, new ProcessInfo(p, ProgressStatus.Progressing, detailType));
                }, source);
                // An empty string counts as failure, just like null.
                if (!string.IsNullOrEmpty(result))
                {
                    ProcessChanged?.Invoke(this, new ProcessInfo(1.0, ProgressStatus.Finished, detailType));
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"AfterSales {_terminalId}: {detailType} transfer error {ex.Message}");
            }
            finally
            {
                // The swap happens only if the field still holds this source. A newer transfer
                // that started meanwhile keeps its own entry.
                Interlocked.CompareExchange(ref _runningTransfer, null, source);
            }
            // The source's state alone tells a cancel from a failure. Example: a cancel at 0.4
            // raises Canceled with 0.4 and no CommandFailed. A failure at 0.4 raises Failed with
            // 0.4 followed by CommandFailed.
            if (source.IsCancellationRequested)
            {
                ProcessChanged?.Invoke(this, new ProcessInfo(percent, ProgressStatus.Canceled, detailType));
            }
            else
            {
                ProcessChanged?.Invoke(this, new ProcessInfo(percent, ProgressStatus.Failed, detailType));
                CommandFailed?.Invoke(this, AfterSalesTranslateHelper.Translate("FileTransferFailed"));
            }
            return null;
        }

        private UFileStorageInfo GetStorageInfo()
        {
            using (var req = MessagePool.GetMessage<GetAfterSalesStorageInfoRequest>())
            {
                // Null when the reply is not a storage info result, and the caller treats that as
                // a failed transfer.
                var result = GetAfterSalesStorageInfoResult.Convert(_leaf.Send(req));
                if (result == null)
                {
                    return null;
                }
                return new UFileStorageInfo
                {
                    StorageType = result.StorageType,
                    StorageServerUrl = result.StorageServerUrl,
                    UFileConfig = result.UFileConfig
                };
            }
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the handler is not removed twice.
            if (!_disposed)
            {
                _leaf.MessageArrived -= OnMessageArrived;
                _disposed = true;
            }
        }
    }
}
