// Stands in for Alsaren.vCloud.Common.Storage (not served by any registry): where a feature's files are stored.
namespace Alsaren.vCloud.Common.Storage.Upload
{
    public class StorageInfo
    {
        public string Url { get; set; }

        public string Config { get; set; }
    }
}
