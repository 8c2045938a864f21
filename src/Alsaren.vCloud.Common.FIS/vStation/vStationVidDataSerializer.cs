/*
 * Persists vStationVidData records as small INI-style text files and reads them back. Serialize
 * writes one [vStationVidData] section with Id, VidFilePath and Status lines. Deserialize parses
 * that text with ConfigLoader and rebuilds the record through its constructor.
 */
using System;
using System.IO;
using System.Text;
using Alsaren.IUS.Common.Configuration;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.vStation
{
    internal static class vStationVidDataSerializer
    {
        /// <summary>
        /// Overwrites any existing file; Status is written by enum name so Enum.TryParse can read
        /// it back.
        /// </summary>
        public static void Serialize(this vStationVidData data, string filePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[vStationVidData]");
            sb.AppendLine("Id = " + data.Id);
            sb.AppendLine("VidFilePath = " + data.VidFilePath);
            
            sb.AppendLine($"Status = {data.Status}");
            File.WriteAllText(filePath, sb.ToString());
        }

        public static vStationVidData Deserialize(string filePath)
        {
            if (File.Exists(filePath) == false)
            {
                return null;
            }

            try
            {
                var content = File.ReadAllText(filePath);
                var configSections = new ConfigLoader().LoadConfig(content);
                var id = string.Empty;
                var file = string.Empty;
                var status = UploadStatus.Idle;
                foreach (var cs in configSections)
                {
                    if (cs.Name == "vStationVidData")
                    {
                        foreach (var item in cs.Items)
                        {
                            switch (item.Key)
                            {
                                case "Id":
                                    id = item.Value;
                                    break;
                                case "VidFilePath":
                                    file = item.Value;
                                    break;

                                case "Status":
                                    // An unparseable Status leaves the enum's default value;
                                    // missing keys keep an empty Id or path and Idle.
                                    Enum.TryParse(item.Value, out status);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                // The constructor saves the record again at the path for its status, so loading
                // rewrites the file; a Deleted status throws there, which is logged and yields
                // null.
                return new vStationVidData(id, file,status);
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Load scan data error: {ex}");
            }

            return null;
        }
    }
}
