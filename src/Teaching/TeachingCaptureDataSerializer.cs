/*
 * Stores a capture as a one-section text record of key=value lines. Deserialize reads it back with
 * ConfigLoader into a new TeachingCaptureData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alsaren.IUS.Common.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Terminal.Remedicals;

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
    static class TeachingCaptureDataSerializer
    {
        /// <summary>
        /// The status is written by its enum name, which Enum.TryParse reads back.
        /// File.WriteAllText replaces any older record at the path.
        /// </summary>
        public static void Serialize(this TeachingCaptureData data, string filePath)
        {
            var content = new StringBuilder();
            content.AppendLine(@"[TeachingCaptureData]");
            content.AppendLine(@"Id = " + data.Id);
            content.AppendLine(@"UserId=" + data.UserId);
            content.AppendLine($@"UploadStatus={data.Status}");
            content.AppendLine(@"OrginalFilePath = " + data.OrginalFilePath);
            File.WriteAllText(filePath, content.ToString());
        }

        public static TeachingCaptureData Deserialize(ClientLeaf leaf,string captureDataFilePath)
        {
            if (File.Exists(captureDataFilePath))
            {
                try
                {
                    string content = File.ReadAllText(captureDataFilePath);
                    ConfigLoader loader = new ConfigLoader();
                    List<ConfigSection> sections = loader.LoadConfig(content);
                    // A file with no section or with several sections is not taken as a capture
                    // record and yields null.
                    if (sections.Count != 1)
                    {
                        return null;
                    }
                    ConfigSection section = sections[0];
                    string id = string.Empty;
                    string filepath = string.Empty;
                    string userId = string.Empty;
                    UploadStatus status = UploadStatus.Idle;

                    // Unknown keys are ignored and missing ones stay empty. If the status text
                    // does not parse, TryParse sets the enum's default value, replacing the Idle
                    // set above.
                    foreach (var item in section.Items)
                    {
                        switch (item.Key)
                        {
                            case "Id":
                                id = item.Value;
                                break;
                            case "UserId":
                                userId = item.Value;
                                break;
                            case "UploadStatus":
                                Enum.TryParse(item.Value, out status);
                                break;
                            case "OrginalFilePath":
                                filepath = item.Value;
                                break;
                        }
                    }

                    // Construction copies the source file into the status folder when no copy
                    // exists and writes the record again, so reading also writes to disk.
                    return new TeachingCaptureData(leaf, filepath, id, userId, status);

                }
                catch (Exception ex)
                {
                    // Any read, parse or construction error is logged and turns into null for the
                    // caller.
                    Logger.WriteLineError($"Load Capture data error: {ex}");
                }
            }
            return null;
        }
    }
}
