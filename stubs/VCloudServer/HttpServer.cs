// The HTTP side of the stand-in vCloud server: JSON-RPC 2.0 by interface name (POST /<interface>), file storage
// (PUT and GET /storage/<name>) and the notification WebSocket (/notification/<token>), all on one loopback port.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WingInterfaceLibrary.Enum;

namespace VCloudServer
{
    /// <summary>An error answered to a JSON-RPC call.</summary>
    public class RpcError : Exception
    {
        public int Code { get; }

        public RpcError(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    public class HttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Func<JsonElement, object>> _methods = new ConcurrentDictionary<string, Func<JsonElement, object>>();
        private readonly ConcurrentDictionary<string, WebSocket> _sockets = new ConcurrentDictionary<string, WebSocket>();
        private readonly string _storageFolder;

        public int Port { get; }

        /// <summary>Whether storage takes an upload of this object name with this Authorization header.</summary>
        public Func<string, string, bool> Authorize { get; set; }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>Every JSON-RPC call received, as "interface.method".</summary>
        public ConcurrentQueue<(string Method, string Params)> Calls { get; } = new ConcurrentQueue<(string, string)>();

        public HttpServer(int port, string dataFolder)
        {
            Port = port;
            _storageFolder = Path.Combine(dataFolder, "storage");
            Directory.CreateDirectory(_storageFolder);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>Answers the method of an interface: the handler gets the request (params[0]) and returns the result.</summary>
        public void Rpc<TRequest>(string interfaceName, string method, Func<TRequest, object> handler)
        {
            if (!_methods.TryAdd(interfaceName + "." + method, p => handler(p.ValueKind == JsonValueKind.Undefined ? default : p.Deserialize<TRequest>())))
            {
                throw new InvalidOperationException($"{interfaceName}.{method} has an answer already");
            }
        }

        /// <summary>The URL under which storage keeps a file of this name.</summary>
        public string StorageUrl(string name) => $"{BaseUrl}/storage/{Uri.EscapeDataString(name)}";

        public byte[] ReadStorage(string name)
        {
            var path = Path.Combine(_storageFolder, Path.GetFileName(name));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public bool IsNotificationConnected(string token) => _sockets.ContainsKey(token);

        /// <summary>Sends a notification to the terminal whose token opened the WebSocket, as a binary frame of the flat JSON
        /// object FISWebSocket reads: the notification's fields plus NotificationType (its number). False when no socket is open.</summary>
        public bool Push(string token, NotificationEnum.NotificationTypeEnum type, object notification)
        {
            if (!_sockets.TryGetValue(token, out var socket))
            {
                return false;
            }
            var json = JsonSerializer.SerializeToNode(notification, notification.GetType()).AsObject();
            json["NotificationType"] = (int)type;
            lock (socket)
            {
                socket.SendAsync(Encoding.UTF8.GetBytes(json.ToJsonString()), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            return true;
        }

        /// <summary>Closes the port and the notification sockets, as a server that goes away; the answers stay registered.</summary>
        public void Stop()
        {
            foreach (var socket in _sockets.Values)
            {
                socket.Abort();
            }
            _listener.Stop();
        }

        /// <summary>Opens the port again, as a server that comes back.</summary>
        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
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
                _ = Task.Run(() => ServeOneAsync(context));
            }
        }

        private async Task ServeOneAsync(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Trim('/');
            try
            {
                if (path.StartsWith("notification/") && context.Request.IsWebSocketRequest)
                {
                    await KeepSocketAsync(Uri.UnescapeDataString(path.Substring(13)), context);
                    return;
                }
                if (path.StartsWith("storage/"))
                {
                    Storage(context, Path.GetFileName(Uri.UnescapeDataString(path.Substring(8))));
                    context.Response.Close();
                    return;
                }
                using var reader = new StreamReader(context.Request.InputStream);
                var answer = Call(path, await reader.ReadToEndAsync());
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(answer);
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"stand-in server: {path}: {ex.Message}");
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        private void Storage(HttpListenerContext context, string name)
        {
            var file = Path.Combine(_storageFolder, name);
            if (context.Request.HttpMethod == "GET")
            {
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                var bytes = File.ReadAllBytes(file);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                return;
            }
            if (Authorize != null && !Authorize(name, context.Request.Headers["Authorization"]))
            {
                context.Response.StatusCode = 403;
                return;
            }
            using var stream = File.Create(file);
            context.Request.InputStream.CopyTo(stream);
        }

        private string Call(string interfaceName, string body)
        {
            using var request = JsonDocument.Parse(body);
            var id = request.RootElement.GetProperty("id").GetRawText();
            var method = request.RootElement.GetProperty("method").GetString();
            var parameters = request.RootElement.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Array && p.GetArrayLength() > 0
                ? p[0].Clone() : default;
            Calls.Enqueue((interfaceName + "." + method, parameters.ValueKind == JsonValueKind.Undefined ? "" : parameters.GetRawText()));
            if (!_methods.TryGetValue(interfaceName + "." + method, out var handler))
            {
                return $"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"error\":{{\"code\":-32601,\"message\":\"Method not found\"}}}}";
            }
            try
            {
                var result = handler(parameters);
                return $"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"result\":{JsonSerializer.Serialize(result, result?.GetType() ?? typeof(object))}}}";
            }
            catch (RpcError error)
            {
                return $"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"error\":{{\"code\":{error.Code},\"message\":{JsonSerializer.Serialize(error.Message)}}}}}";
            }
        }

        private async Task KeepSocketAsync(string token, HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            _sockets[token] = socket;
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                }
            }
            catch (WebSocketException)
            {
            }
            _sockets.TryRemove(new System.Collections.Generic.KeyValuePair<string, WebSocket>(token, socket));
        }

        public void Dispose()
        {
            foreach (var socket in _sockets.Values)
            {
                socket.Abort();
            }
            _listener.Close();
        }
    }
}
