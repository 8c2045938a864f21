// Stands in for Alsaren.vCloud.FIS.CrossPlatform.Common.Helper (not served by any registry): file and folder helpers.
using System.IO;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Helper
{
    public static class DirectoryHelper
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }

    public static class FileHelper
    {
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
