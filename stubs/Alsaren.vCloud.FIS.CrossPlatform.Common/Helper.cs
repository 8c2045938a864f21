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

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>Moves the files and folders of source into target (created if missing).</summary>
        public static void MoveDirectoryContent(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Move(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                Directory.Move(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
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

        public static void CopyFile(string source, string target, bool overwrite)
        {
            File.Copy(source, target, overwrite);
        }
    }
}
