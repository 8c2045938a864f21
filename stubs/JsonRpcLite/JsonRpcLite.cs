// Stands in for JsonRpcLite (an open-source JSON-RPC library that no registry here serves): a JSON-RPC 2.0 client over HTTP.
// A proxy of a service interface POSTs {"jsonrpc":"2.0","id":n,"method":"<method name>","params":[...]} to
// <baseUrl>/<interface name>; "result" is the task's result, "error" throws RpcException.
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JsonRpcLite.Network;
using JsonRpcLite.Services;

namespace JsonRpcLite.Network
{
    public class JsonRpcHttpClientEngine : IDisposable
    {
        private readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public JsonRpcHttpClientEngine(string baseUrl)
        {
            BaseUrl = baseUrl.TrimEnd('/');
        }

        public string BaseUrl { get; }

        internal async Task<string> PostAsync(string serviceName, string body, int timeout)
        {
            using (var cts = new CancellationTokenSource(timeout))
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = await _httpClient.PostAsync($"{BaseUrl}/{serviceName}", content, cts.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}

namespace JsonRpcLite.Services
{
    public class RpcException : Exception
    {
        public RpcException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
            InternalMessage = message;
        }

        public int ErrorCode { get; }

        public string InternalMessage { get; }
    }
}

namespace JsonRpcLite.Rpc
{
    public class JsonRpcClient : IDisposable
    {
        private JsonRpcHttpClientEngine _engine;

        public void UseEngine(JsonRpcHttpClientEngine engine)
        {
            _engine = engine;
        }

        /// <summary>A proxy of service interface T; timeout in milliseconds (-1: none); serviceName defaults to the interface name.</summary>
        public T CreateProxy<T>(int timeout = Timeout.Infinite, string serviceName = null) where T : class
        {
            var proxy = DispatchProxy.Create<T, JsonRpcProxy>();
            var rpc = (JsonRpcProxy)(object)proxy;
            rpc.Engine = _engine;
            rpc.ServiceName = serviceName ?? typeof(T).Name;
            rpc.Timeout = timeout;
            return proxy;
        }

        public void Dispose()
        {
            _engine?.Dispose();
        }
    }

    public class JsonRpcProxy : DispatchProxy
    {
        private static int _lastId;

        private static readonly MethodInfo CallMethod = typeof(JsonRpcProxy).GetMethod(nameof(CallAsync), BindingFlags.NonPublic | BindingFlags.Instance);

        internal JsonRpcHttpClientEngine Engine { get; set; }

        internal string ServiceName { get; set; }

        internal int Timeout { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var resultType = targetMethod.ReturnType.GetGenericArguments()[0];
            return CallMethod.MakeGenericMethod(resultType).Invoke(this, new object[] { targetMethod.Name, args ?? new object[0] });
        }

        private async Task<TResult> CallAsync<TResult>(string method, object[] args)
        {
            var request = new { jsonrpc = "2.0", id = Interlocked.Increment(ref _lastId), method, @params = args };
            var text = await Engine.PostAsync(ServiceName, JsonSerializer.Serialize(request), Timeout).ConfigureAwait(false);
            using (var document = JsonDocument.Parse(text))
            {
                if (document.RootElement.TryGetProperty("error", out var error))
                {
                    throw new RpcException(error.GetProperty("code").GetInt32(), error.TryGetProperty("message", out var message) ? message.GetString() : null);
                }
                return document.RootElement.GetProperty("result").Deserialize<TResult>();
            }
        }
    }
}
