// Stands in for the vCloud server's after-sales service: the commands it pushes to a terminal, the requests it keeps and the scripts it hands out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.AfterSales;

namespace vCloudServer
{
    public partial class StandInServer
    {
        // Each after-sales request a terminal sent, with the terminal's name, in arrival order.
        private readonly List<KeyValuePair<string, Message>> _afterSalesRequests = new List<KeyValuePair<string, Message>>();

        partial void RegisterAfterSales()
        {
            Keep<UpdateAfterSalesTerminalInfoRequest>();
            Keep<SetRemoteServiceStatusRequest>();
            Keep<UploadAfterSalesLogRequest>();
            Keep<CancelAfterSalesTaskRequest>();
            Keep<UpdateTerminalApiRequest>();
            Keep<ForceDisconnectAfterSalesRequest>();
            Keep<UpdateAfterSalesInfoRequest>();

            // The stand-in is its own storage server, so both storage types name its address.
            On<GetAfterSalesStorageInfoRequest>((connection, req) => new GetAfterSalesStorageInfoResult
            {
                StorageType = StorageType,
                StorageServerUrl = $"{Host}:{Port}",
                UFileConfig = StorageType == StorageType.UFile ? StoreConfig : null
            });

            On<GetScriptFileDataRequest>((connection, req) =>
            {
                var script = Data.Scripts.FirstOrDefault(s => s.Name == req.ScriptName && s.Version == req.ScriptVersion);
                if (script == null)
                {
                    return Error($"Script {req.ScriptName} {req.ScriptVersion} does not exist.");
                }

                return new GetScriptFileDataResult { FileData = new ByteBuffer(Encoding.UTF8.GetBytes(script.Content ?? string.Empty)) };
            });

            Command("master <terminal> <user id> <user name>", args => ChangeMaster(args[0], args[1], string.Join(" ", args.Skip(2))));
            Command("pushpatch <terminal> <file token> <patch name>", args => PushPatch(args[0], args[1], string.Join(" ", args.Skip(2))));
            Command("getlog <terminal> <start> <end>  (times as 2024-05-01T08:00)", args => RequestLog(args[0], DateTime.Parse(args[1], CultureInfo.InvariantCulture), DateTime.Parse(args[2], CultureInfo.InvariantCulture)));
            Command("api <terminal> <path> <loops> [args]", args => ExcuteApi(args[0], args[1], string.Join(" ", args.Skip(3)), int.Parse(args[2])));
            Command("runscript <terminal> <script name> [name:type=value ...]", args => RunScript(args[0], args[1], args.Skip(2).Select(ParseScriptParameter).ToList()));
            Command("cancel <terminal>", args => CancelAfterSalesTask(args[0]));
            Command("aftersales <terminal>", args => PrintAfterSalesRequests(args[0]));
            Command("storagetype <Default|UFile>", args =>
            {
                lock (Sync)
                {
                    StorageType = (StorageType)Enum.Parse(typeof(StorageType), args[0], true);
                }
            });
        }

        public void ChangeMaster(string terminal, string userId, string userName)
        {
            NotifyTerminal(terminal, new AfterSalesMasterChangedNotification { UserId = userId, UserName = userName });
        }

        public void PushPatch(string terminal, string fileToken, string patchName)
        {
            NotifyTerminal(terminal, new PushPatchNotification { FileToken = fileToken, PatchName = patchName });
        }

        public void RequestLog(string terminal, DateTime start, DateTime end)
        {
            NotifyTerminal(terminal, new GetLogNotification { StartTime = start, EndTime = end });
        }

        public void ExcuteApi(string terminal, string path, string args, int loops)
        {
            NotifyTerminal(terminal, new ExcuteApiNotification { Path = path, Args = args, Loops = loops });
        }

        /// <summary>
        /// The script's file token and version come from the data file.
        /// </summary>
        public void RunScript(string terminal, string scriptName, List<ScriptParameter> parameters)
        {
            lock (Sync)
            {
                var script = Data.Scripts.FirstOrDefault(s => s.Name == scriptName);
                if (script == null)
                {
                    throw new InvalidOperationException($"Script {scriptName} does not exist.");
                }

                NotifyTerminal(terminal, new RunScriptNotification { FileToken = script.FileToken, ScriptName = script.Name, ScriptVersion = script.Version, Parameters = parameters });
            }
        }

        public void CancelAfterSalesTask(string terminal)
        {
            NotifyTerminal(terminal, new CancelAfterSalesTaskNotification());
        }

        /// <summary>
        /// The after-sales requests of one kind that the terminal sent, oldest first.
        /// </summary>
        public List<T> AfterSalesRequests<T>(string terminal) where T : Message
        {
            lock (Sync)
            {
                return _afterSalesRequests.Where(r => r.Key == terminal).Select(r => r.Value).OfType<T>().ToList();
            }
        }

        private void Keep<T>() where T : Message
        {
            On<T>((connection, req) =>
            {
                if (!(connection.State is TerminalAccount account))
                {
                    return Error("Not logged in.");
                }

                _afterSalesRequests.Add(new KeyValuePair<string, Message>(account.Name, req));
                return CCR.OK;
            });
        }

        private void NotifyTerminal(string terminal, Message notification)
        {
            lock (Sync)
            {
                var account = _terminals.FirstOrDefault(t => t.Name == terminal);
                if (account?.Connection == null || !account.Connection.Connected)
                {
                    throw new InvalidOperationException($"Terminal {terminal} is not connected.");
                }

                account.Connection.Notify(notification);
            }
        }

        private void PrintAfterSalesRequests(string terminal)
        {
            lock (Sync)
            {
                foreach (var request in _afterSalesRequests.Where(r => r.Key == terminal).Select(r => r.Value))
                {
                    Console.WriteLine($"{request.GetType().Name} {JsonSerializer.Serialize(request, request.GetType())}");
                }
            }
        }

        // "name:type=value"; a missing type or value is empty.
        private static ScriptParameter ParseScriptParameter(string text)
        {
            var nameAndRest = text.Split(new[] { ':' }, 2);
            var typeAndValue = (nameAndRest.Length > 1 ? nameAndRest[1] : string.Empty).Split(new[] { '=' }, 2);
            return new ScriptParameter { Name = nameAndRest[0], TypeName = typeAndValue[0], Value = typeAndValue.Length > 1 ? typeAndValue[1] : string.Empty };
        }
    }
}
