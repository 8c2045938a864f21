// Stands in for the messages and the TCP endpoints of Alsaren.IUS.Common.Network (not served by any registry). A message
// travels as one JSON line (DESIGN.md, "V1 link"): {"Id":n,"ReplyTo":m,"Type":"<message class full name>","Body":{...}}.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Alsaren.IUS.Common.Network.Transfer;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Alsaren.IUS.Common.Network
{
    public class ConnectionTimeoutException : Exception
    {
        public ConnectionTimeoutException(string message) : base(message)
        {
        }
    }
}

namespace Alsaren.IUS.Common.Network.Tcp
{
    public interface ITcpCreator
    {
        /// <summary>Opens a connected TCP client.</summary>
        TcpClient Create();
    }

    public class TcpCreator : ITcpCreator
    {
        private const int ConnectTimeout = 5000;

        public string Host { get; }

        public int Port { get; }

        public string Url => Host + ":" + Port;

        /// <param name="url">"host:port"</param>
        public TcpCreator(string url) : this(url.Substring(0, url.LastIndexOf(':')), int.Parse(url.Substring(url.LastIndexOf(':') + 1)))
        {
        }

        public TcpCreator(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public TcpClient Create()
        {
            var client = new TcpClient();
            if (!client.ConnectAsync(Host, Port).Wait(ConnectTimeout))
            {
                client.Dispose();
                throw new ConnectionTimeoutException("Connect to " + Url + " timed out.");
            }
            return client;
        }
    }
}

namespace Alsaren.IUS.Common.Network.Transfer
{
    public class Message : IDisposable
    {
        /// <summary>Messages are not pooled here: nothing to give back.</summary>
        public virtual void Dispose()
        {
        }
    }

    /// <summary>Gives each message class its static Convert.</summary>
    public abstract class Message<T> : Message where T : Message
    {
        public static T Convert(Message message) => message as T;
    }

    public static class MessagePool
    {
        public static T GetMessage<T>() where T : Message, new() => new T();
    }

    public class ResultMessage : Message<ResultMessage>
    {
        public int ResultCode { get; set; }

        public static bool operator ==(ResultMessage a, ResultMessage b) => a is null ? b is null : b is not null && a.ResultCode == b.ResultCode;

        public static bool operator !=(ResultMessage a, ResultMessage b) => !(a == b);

        public override bool Equals(object obj) => obj is ResultMessage other && other.ResultCode == ResultCode;

        public override int GetHashCode() => ResultCode;
    }

    /// <summary>Common result codes.</summary>
    public static class CCR
    {
        public static ResultMessage OK => new ResultMessage { ResultCode = 0 };
    }

    /// <summary>The keep-alive round trip of <c>ClientLeaf.Echo()</c>: the server answers it with an EchoMessage.</summary>
    public class EchoMessage : Message<EchoMessage>
    {
    }

    /// <summary>Binary field of a message (file data, hashes, images).</summary>
    public class ByteBuffer
    {
        public byte[] Data { get; set; }

        public byte[] GetBytes() => Data;
    }

    /// <summary>The message classes that can be read from the wire, by full name (the Protocol initializers fill it).</summary>
    public static class MessageTags
    {
        private static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();

        static MessageTags()
        {
            Register(typeof(ResultMessage));
            Register(typeof(EchoMessage));
        }

        public static void Register(Type type) => Types[type.FullName] = type;

        public static Type Find(string name) => name != null && Types.TryGetValue(name, out var type) ? type : null;
    }
}

namespace Alsaren.IUS.Common.Network.Transfer.JsonProtocol
{
    /// <summary>One line of the link. On connect the server first writes {"Id":&lt;connection id&gt;} (no Type).</summary>
    public class JsonEnvelope
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new VersionConverter() } });

        public long Id { get; set; }

        public long ReplyTo { get; set; }

        public string Type { get; set; }

        public JObject Body { get; set; }

        public static string Write(long id, long replyTo, Message message)
        {
            var envelope = new JsonEnvelope { Id = id, ReplyTo = replyTo, Type = message.GetType().FullName, Body = JObject.FromObject(message, Serializer) };
            return JsonConvert.SerializeObject(envelope, Formatting.None);
        }

        public static JsonEnvelope Read(string line) => JsonConvert.DeserializeObject<JsonEnvelope>(line);

        /// <summary>The body as the message class named by Type; null when Type is not a registered message class.</summary>
        public Message GetMessage()
        {
            var type = MessageTags.Find(Type);
            return type == null ? null : (Message)(Body ?? new JObject()).ToObject(type, Serializer);
        }
    }
}
