// Stands in for Alsaren.IUS.Common.Utilities (not served by any registry): ids, the hash the SDK and the vStation box share,
// the DES of the QR-login fields, file and folder helpers, the host's language, the background FIFO worker, and saving
// received file data.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.IUS.Common.Utilities
{
    public static class HashEngine
    {
        /// <summary>MD5 of the string's bytes in the given encoding, as upper-case hex.</summary>
        public static string GetHashString(string input, Encoding encoding)
        {
            return Convert.ToHexString(MD5.HashData(encoding.GetBytes(input)));
        }
    }

    public static class IdHelper
    {
        /// <summary>A new unique id (a GUID without dashes); T is string.</summary>
        public static T Generate<T>() => (T)(object)Guid.NewGuid().ToString("N");
    }

    /// <summary>DES (CBC, PKCS7) of UTF-8 text as base64, with the key shared with the (stand-in) vCloud server for QR-login fields.</summary>
    public static class DesBuilder
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("vCloudQR");

        public static string Decrypt(string base64)
        {
            using var des = DES.Create();
            des.Key = Key;
            return Encoding.UTF8.GetString(des.DecryptCbc(Convert.FromBase64String(base64), Key));
        }
    }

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

    /// <summary>The host's translator: CurrentLanguage is the name of the language the host shows ("Chinese", "English",
    /// "Portuguese", "Romanian"), set by the host; null until it does.</summary>
    public static class TranslateHelper
    {
        public static string CurrentLanguage { get; set; }
    }
}

namespace Alsaren.IUS.Common.Utilities.Executors
{
    /// <summary>Runs the added jobs one after another, in order, on its own background thread.</summary>
    public class SequenceExecutor<T>
    {
        private readonly BlockingCollection<(Func<T, bool> Job, T Item)> _jobs = new BlockingCollection<(Func<T, bool>, T)>();
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();
        private readonly Thread _thread;

        public SequenceExecutor(string name)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = name };
            _thread.Start();
        }

        public void Add(Func<T, bool> job, T item)
        {
            _jobs.Add((job, item));
        }

        /// <summary>Drops the jobs not yet started and waits up to <paramref name="timeout"/> ms for the running one.</summary>
        public void Dispose(int timeout)
        {
            _disposed.Cancel();
            _thread.Join(timeout);
        }

        private void Run()
        {
            try
            {
                foreach (var (job, item) in _jobs.GetConsumingEnumerable(_disposed.Token))
                {
                    try
                    {
                        job(item);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLineError($"{_thread.Name} job failed: {e}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

namespace Alsaren.IUS.Common.Tools
{
    public static class BufferSaver
    {
        /// <summary>Writes the data at the stream's position.</summary>
        public static void Save(ByteBuffer data, Stream stream)
        {
            var bytes = data.GetBytes();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
