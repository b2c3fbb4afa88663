// Stands in for the maker's storage library: where and how a terminal uploads its files.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.Storage.Upload
{
    public class StorageInfo
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private string _config;
        private List<StorageNodeItem> _storageNodeItems = new List<StorageNodeItem>();

        public string Url { get; set; }

        public StorageType StorageType { get; set; }

        // A JSON object: {"Nodes":[{"Name":"...","Url":"..."}, ...]}. Empty or unreadable text gives
        // no nodes.
        public string Config
        {
            get { return _config; }
            set
            {
                _config = value;
                _storageNodeItems = ParseNodes(value);
            }
        }

        public List<StorageNodeItem> StorageNodeItems
        {
            get { return _storageNodeItems; }
        }

        private static List<StorageNodeItem> ParseNodes(string config)
        {
            if (string.IsNullOrWhiteSpace(config))
            {
                return new List<StorageNodeItem>();
            }
            try
            {
                var parsed = JsonSerializer.Deserialize<StorageConfig>(config, _jsonOptions);
                return parsed?.Nodes ?? new List<StorageNodeItem>();
            }
            catch (JsonException ex)
            {
                Logger.WriteLineError($"Storage config is not readable: {ex.Message}");
                return new List<StorageNodeItem>();
            }
        }

        private class StorageConfig
        {
            public List<StorageNodeItem> Nodes { get; set; }
        }
    }
}
