// The stand-in vStation box: a plain HTTP stand-in for the local vStation device that vStation.cs uploads video files to.
// It checks the hashed handshakes, hands out a token on Connect and keeps the bytes of every file uploaded with that token.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Utilities;

namespace VCloudServer
{
    public class VStationBox : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
        private readonly string _folder;

        /// <summary>The files received, in the order they arrived.</summary>
        public ConcurrentQueue<byte[]> ReceivedFiles { get; } = new ConcurrentQueue<byte[]>();

        public int Port { get; }

        public VStationBox(int port, string dataFolder)
        {
            Port = port;
            _folder = Path.Combine(dataFolder, "vStation");
            Directory.CreateDirectory(_folder);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private static string Hash(string input)
        {
            return HashEngine.GetHashString($"CYVEREL{input}vStation", Encoding.Unicode).ToLower();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var (status, answer) = Answer(context.Request.Headers, body.ToArray());
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private (int, string) Answer(System.Collections.Specialized.NameValueCollection headers, byte[] body)
        {
            var today = DateTime.Now.ToString("yyyyMMdd");
            var text = Encoding.UTF8.GetString(body);
            switch (headers["Action"])
            {
                case "TestConnection" when text == Hash("TestConnection" + today):
                    return (200, Hash("TestConnectionSuccess"));
                case "Connect" when text == Hash("Connect" + today):
                    var token = Guid.NewGuid().ToString("N");
                    _tokens[token] = true;
                    return (200, "ConnectSuccess;" + token);
                case "UploadFile" when headers["Token"] != null && _tokens.ContainsKey(headers["Token"]):
                    ReceivedFiles.Enqueue(body);
                    File.WriteAllBytes(Path.Combine(_folder, $"{ReceivedFiles.Count}.vid"), body);
                    return (200, Hash("200 - OK."));
                default:
                    return (403, "Refused");
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
