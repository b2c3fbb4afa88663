// Stands in for the vCloud server's database: the small data file the stand-in starts from.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace vCloudServer
{
    public class ServerData
    {
        public List<string> Organizations { get; set; } = new List<string>();

        public List<StudentAccount> Students { get; set; } = new List<StudentAccount>();

        public List<NamedItem> Doctors { get; set; } = new List<NamedItem>();

        public List<NamedItem> DiagnosisPackages { get; set; } = new List<NamedItem>();

        public List<UpgradePackage> UpgradePackages { get; set; } = new List<UpgradePackage>();

        public List<ScriptFile> Scripts { get; set; } = new List<ScriptFile>();

        public ServerSettings Settings { get; set; } = new ServerSettings();

        public static ServerData Load(string path)
        {
            return JsonSerializer.Deserialize<ServerData>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }

    public class StudentAccount
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }
    }

    public class NamedItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The package's bytes are Text repeated Repeat times.
    /// </summary>
    public class UpgradePackage
    {
        public int Platform { get; set; }

        public int Type { get; set; }

        public string Version { get; set; }

        public string Text { get; set; }

        public int Repeat { get; set; }
    }

    public class ScriptFile
    {
        public string FileToken { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string Content { get; set; }
    }

    public class ServerSettings
    {
        public string RequiredSoftwareVersion { get; set; }

        public bool PrivateNetwork { get; set; }

        public string LiveProtocol { get; set; }

        public int LiveAppId { get; set; }

        public string StorageSecret { get; set; }
    }
}
