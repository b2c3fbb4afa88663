// Stands in for the vCloud server's remote examination service: exam records, the files added to them and where terminals store those files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialReords;

namespace vCloudServer
{
    internal class RemedicalRecord
    {
        public string Id { get; set; }

        public string PatientId { get; set; }

        /// <summary>
        /// The object names of the files added to the record.
        /// </summary>
        public List<string> FileTokens { get; } = new List<string>();
    }

    public partial class StandInServer
    {
        private readonly List<RemedicalRecord> _remedicalRecords = new List<RemedicalRecord>();

        partial void RegisterRemedical()
        {
            On<AddRecordRequest>((connection, req) =>
            {
                if (FindTerminalById(req.TerminalId) == null)
                {
                    return Error($"Terminal {req.TerminalId} does not exist.");
                }

                var record = new RemedicalRecord { Id = Guid.NewGuid().ToString("N"), PatientId = req.PatientId };
                _remedicalRecords.Add(record);
                return new AddRecordSuccess { TerminalRecordId = record.Id };
            });

            On<GetRecordRequest>((connection, req) =>
            {
                var record = _remedicalRecords.FirstOrDefault(r => r.Id == req.TerminalRecordId);
                return record == null ? Error($"Record {req.TerminalRecordId} does not exist.") : new GetRecordSuccess { TerminalRecordId = record.Id };
            });

            On<AddRecordDataRequest1>((connection, req) =>
            {
                var record = _remedicalRecords.FirstOrDefault(r => r.Id == req.TerminalRecordId);
                if (record == null)
                {
                    return Error($"Record {req.TerminalRecordId} does not exist.");
                }

                if (GetObject(req.ImageFileToken) == null)
                {
                    return Error($"File {req.ImageFileToken} was not stored.");
                }

                record.FileTokens.Add(req.ImageFileToken);
                return new AddRecordDataSuccess();
            });

            On<GetRemedicalStorageInfoRequest>((connection, req) => ExamStorageInfo("remedical"));

            _reportImagesOf = patientId => _remedicalRecords
                .Where(r => !string.IsNullOrEmpty(patientId) && r.PatientId == patientId)
                .SelectMany(r => r.FileTokens)
                .Select(GetObject)
                .Where(b => b != null)
                .ToList();
        }

        /// <summary>
        /// Where a terminal uploads: the object store, with one storage node of that name.
        /// </summary>
        private Message ExamStorageInfo(string nodeName)
        {
            var config = new { Nodes = new[] { new { Name = nodeName, Url = ObjectStoreUrl } } };
            return new GetServiceStorageInfoResult
            {
                StorageServerUrl = ObjectStoreUrl,
                StorageType = StorageType,
                Config = JsonSerializer.Serialize(config)
            };
        }
    }
}
