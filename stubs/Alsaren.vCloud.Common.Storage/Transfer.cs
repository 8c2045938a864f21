// Stands in for the uploads and downloads of Alsaren.vCloud.Common.Storage (not served by any registry): an upload is an HTTP
// PUT of the file's bytes to <storage url>/<object name>, a download a GET; a file token is "<StorageType number>!U$<object url>".
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.Storage.Upload;

namespace Alsaren.vCloud.Common.Storage
{
    public static class UploadHelper
    {
        internal static readonly HttpClient Http = new HttpClient();

        internal const string TokenSplitor = "!U$";

        /// <summary>Gives the Authorization header for an object name (the terminal asks the server for it).</summary>
        public static Func<string, string> GetAuthorization { get; set; }

        /// <summary>Uploads the file and returns its file token, or null when the server refused it.</summary>
        /// <param name="fileName">object name to use when not renaming; empty for the file's own name</param>
        /// <param name="isRechristen">store under a new unique name (keeping the extension)</param>
        /// <param name="unused">callers pass false; no effect here</param>
        public static string UploadFile(StorageInfo storageInfo, string filePath, string fileName, Action<double> progress = null,
            CancellationTokenSource cancellationTokenSource = null, bool isRechristen = true, bool unused = false)
        {
            var name = isRechristen ? Guid.NewGuid().ToString("N") + Path.GetExtension(filePath)
                : string.IsNullOrEmpty(fileName) ? Path.GetFileName(filePath) : fileName;
            var url = storageInfo.Url.TrimEnd('/') + "/" + name;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(File.ReadAllBytes(filePath)) };
                var authorization = GetAuthorization?.Invoke(name);
                if (!string.IsNullOrEmpty(authorization))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }
                using var response = Http.Send(request, cancellationTokenSource?.Token ?? CancellationToken.None);
                response.EnsureSuccessStatusCode();
                progress?.Invoke(1.0);
                return (int)storageInfo.StorageType + TokenSplitor + url;
            }
            catch (HttpRequestException e)
            {
                Logger.WriteLineError($"Upload {filePath} to {url} failed: {e.Message}");
                return null;
            }
        }
    }
}

namespace Alsaren.vCloud.Common.Storage.Download
{
    public static class DownloadHelper
    {
        /// <summary>Downloads a file token (or a plain URL) to filePath, reporting progress from 0 to 1.</summary>
        /// <param name="unused">callers pass true; no effect here</param>
        public static void GetFile(string token, string filePath, Action<double> progress, CancellationTokenSource cancellationTokenSource, bool unused = false)
        {
            GetFileAsync(token, filePath, progress, cancellationTokenSource).GetAwaiter().GetResult();
        }

        public static async Task GetFileAsync(string token, string filePath, Action<double> progress, CancellationTokenSource cancellationTokenSource)
        {
            var index = token.IndexOf(UploadHelper.TokenSplitor, StringComparison.Ordinal);
            var url = index < 0 ? token : token.Substring(index + UploadHelper.TokenSplitor.Length);
            var cancellationToken = cancellationTokenSource?.Token ?? CancellationToken.None;
            using var response = await UploadHelper.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var target = File.Create(filePath);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                if (length > 0)
                {
                    progress?.Invoke((double)target.Length / length.Value);
                }
            }
            progress?.Invoke(1.0);
        }
    }
}
