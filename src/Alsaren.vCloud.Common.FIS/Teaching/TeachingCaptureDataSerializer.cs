/*
 * Writes a capture data item to its .tcd file as one bracketed section of key/value lines and
 * rebuilds items from such files. Deserialize constructs a new TeachingCaptureData, so loading
 * also copies the video again if needed and rewrites the record.
 */
using System;
using System.IO;
using System.Text;
using Alsaren.IUS.Common.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.Teaching
{
    internal static class TeachingCaptureDataSerializer
    {
        /// <summary>
        /// The original path is stored rather than the working copy, whose location follows from Id
        /// and status.
        /// </summary>
        public static void Serialize(this TeachingCaptureData data, string filePath)
        {
            var builder = new StringBuilder();
            builder.AppendLine("[TeachingCaptureData]");
            builder.AppendLine("Id = " + data.Id);
            builder.AppendLine("UserId=" + data.UserId);
            builder.AppendLine($"UploadStatus={data.Status}");
            builder.AppendLine("OrginalFilePath = " + data.OrginalFilePath);

            File.WriteAllText(filePath, builder.ToString());
        }

        public static TeachingCaptureData Deserialize(ClientLeaf leaf, string captureDataFilePath)
        {
            if (File.Exists(captureDataFilePath))
                try
                {
                    var captureDataString = File.ReadAllText(captureDataFilePath);
                    var configLoader = new ConfigLoader();
                    var configs = configLoader.LoadConfig(captureDataString);
                    // The text must parse to exactly one section; anything else yields null.
                    if (configs.Count != 1) return null;

                    var config = configs[0];
                    var id = string.Empty;
                    var vidPath = string.Empty;
                    var userId = string.Empty;
                    var uploadStatus = UploadStatus.Idle;
                    // Unknown keys are ignored and missing ones stay empty, with the status left
                    // at Idle.
                    foreach (var item in config.Items)
                        switch (item.Key)
                        {
                            case "Id":
                                id = item.Value;
                                break;

                            case "UserId":
                                userId = item.Value;
                                break;
                            case "UploadStatus":
                                // If parsing fails, Enum.TryParse sets the status to the enum's
                                // default value rather than keeping Idle.
                                Enum.TryParse(item.Value, out uploadStatus);
                                break;

                            case "OrginalFilePath":
                                vidPath = item.Value;
                                break;
                        }

                    // Read errors and constructor exceptions are logged and turn into null.
                    return new TeachingCaptureData(leaf, vidPath,id, userId, uploadStatus);
                }
                catch (Exception exp)
                {
                    Logger.WriteLineError($"Load Capture data error: {exp}");
                }

            return null;
        }
    }
}
