/*
 * Sends a file or a byte array to a storage URL with one synchronous HTTP PUT through a shared
 * HttpClient and reports success as a bool. The path overload reads the whole file into memory and
 * passes it to the byte overload.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.FIS.Helper
{
    internal static class UploadFileHelper
    {
        /// <summary>
        /// One client, created once for the class, serves every upload.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// 上传文件到服务器给出的存储地址（HTTP PUT，带Content-Type与Authorization）
        /// </summary>
        public static bool UploadFile(string url, string filePath, string contentType, string authorization,
            Action<double> progress, CancellationTokenSource cancellationTokenSource)
        {
            return UploadFile(url, File.ReadAllBytes(filePath), contentType, authorization, progress, cancellationTokenSource);
        }

        public static bool UploadFile(string url, byte[] data, string contentType, string authorization,
            Action<double> progress, CancellationTokenSource cancellationTokenSource)
        {
            // The request and its content are disposed when the call returns, whatever the
            // outcome.
            using (var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(data) })
            {
                // An empty contentType or authorization leaves that header off; values are added
                // without validation, so a nonstandard string is sent as given rather than
                // rejected.
                if (!string.IsNullOrEmpty(contentType))
                {
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                if (!string.IsNullOrEmpty(authorization))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }
                try
                {
                    // With a null token source the send cannot be cancelled; a cancellation or
                    // timeout throws past the catch below, which handles only
                    // HttpRequestException.
                    using (var response = HttpClient.Send(request, cancellationTokenSource?.Token ?? CancellationToken.None))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // Progress gets a single 1.0 on success and nothing on failure; there
                            // are no partial reports.
                            progress?.Invoke(1.0);
                        }
                        return response.IsSuccessStatusCode;
                    }
                }
                catch (HttpRequestException e)
                {
                    Logger.WriteLineError($"UploadFile {url} Error:{e.Message}");
                    return false;
                }
            }
        }
    }
}
