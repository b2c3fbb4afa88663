// Stands in for the maker's protocol library: the after-sales commands the server pushes to a terminal and the requests a terminal answers with.
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.ObjectStorage.Authorization;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Terminal.AfterSales
{
    public class ScriptParameter
    {
        public string Name { get; set; }

        public string TypeName { get; set; }

        public string Value { get; set; }
    }

    public class AfterSalesMasterChangedNotification : Message
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public static AfterSalesMasterChangedNotification Convert(Message message) { return message as AfterSalesMasterChangedNotification; }
    }

    public class PushPatchNotification : Message
    {
        public string FileToken { get; set; }

        public string PatchName { get; set; }

        public static PushPatchNotification Convert(Message message) { return message as PushPatchNotification; }
    }

    public class GetLogNotification : Message
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public static GetLogNotification Convert(Message message) { return message as GetLogNotification; }
    }

    public class ExcuteApiNotification : Message
    {
        public string Path { get; set; }

        // The arguments as the server's text, for example JSON.
        public string Args { get; set; }

        public int Loops { get; set; }

        public static ExcuteApiNotification Convert(Message message) { return message as ExcuteApiNotification; }
    }

    public class RunScriptNotification : Message
    {
        public string FileToken { get; set; }

        public string ScriptName { get; set; }

        public string ScriptVersion { get; set; }

        public List<ScriptParameter> Parameters { get; set; }

        public static RunScriptNotification Convert(Message message) { return message as RunScriptNotification; }
    }

    public class CancelAfterSalesTaskNotification : Message
    {
        public static CancelAfterSalesTaskNotification Convert(Message message) { return message as CancelAfterSalesTaskNotification; }
    }

    public class UpdateAfterSalesTerminalInfoRequest : Message
    {
        public string SoftwareVersion { get; set; }

        public string Model { get; set; }

        public string Capability { get; set; }

        public bool IsSonopost { get; set; }

        public static UpdateAfterSalesTerminalInfoRequest Convert(Message message) { return message as UpdateAfterSalesTerminalInfoRequest; }
    }

    public class SetRemoteServiceStatusRequest : Message
    {
        public bool RemoteService { get; set; }

        public string RemoteUpgradeFolder { get; set; }

        public string RemoteUpgradeExtraFolder { get; set; }

        public static SetRemoteServiceStatusRequest Convert(Message message) { return message as SetRemoteServiceStatusRequest; }
    }

    public class UploadAfterSalesLogRequest : Message
    {
        public string FileToken { get; set; }

        public string FileName { get; set; }

        public static UploadAfterSalesLogRequest Convert(Message message) { return message as UploadAfterSalesLogRequest; }
    }

    public class CancelAfterSalesTaskRequest : Message
    {
        public static CancelAfterSalesTaskRequest Convert(Message message) { return message as CancelAfterSalesTaskRequest; }
    }

    public class UpdateTerminalApiRequest : Message
    {
        public string Content { get; set; }

        public bool Fail { get; set; }

        public static UpdateTerminalApiRequest Convert(Message message) { return message as UpdateTerminalApiRequest; }
    }

    public class ForceDisconnectAfterSalesRequest : Message
    {
        public static ForceDisconnectAfterSalesRequest Convert(Message message) { return message as ForceDisconnectAfterSalesRequest; }
    }

    public class UpdateAfterSalesInfoRequest : Message
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public static UpdateAfterSalesInfoRequest Convert(Message message) { return message as UpdateAfterSalesInfoRequest; }
    }

    public class GetAfterSalesStorageInfoRequest : Message
    {
        public static GetAfterSalesStorageInfoRequest Convert(Message message) { return message as GetAfterSalesStorageInfoRequest; }
    }

    public class GetAfterSalesStorageInfoResult : Message
    {
        public StorageType StorageType { get; set; }

        // The storage server's TCP "host:port".
        public string StorageServerUrl { get; set; }

        // The object store's URL and key pair; only for StorageType.UFile.
        public UFileConfig UFileConfig { get; set; }

        public static GetAfterSalesStorageInfoResult Convert(Message message) { return message as GetAfterSalesStorageInfoResult; }
    }

    public class GetScriptFileDataRequest : Message
    {
        public string ScriptName { get; set; }

        public string ScriptVersion { get; set; }

        public static GetScriptFileDataRequest Convert(Message message) { return message as GetScriptFileDataRequest; }
    }

    public class GetScriptFileDataResult : Message
    {
        public IBuffer FileData { get; set; }

        public static GetScriptFileDataResult Convert(Message message) { return message as GetScriptFileDataResult; }
    }
}
