// The V1 side of the stand-in vCloud server: a TCP port speaking the JSON-lines link of DESIGN.md. On connect it writes the
// connection id; each request line is answered by the handler registered for its message class (no handler: no answer).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Network.Transfer.JsonProtocol;

namespace VCloudServer
{
    /// <summary>One terminal connection.</summary>
    public class V1Session
    {
        private readonly StreamWriter _writer;
        private long _lastId;

        public long Id { get; }

        /// <summary>The account name this connection logged on with, if any.</summary>
        public string Account { get; set; }

        public bool Closed { get; internal set; }

        internal TcpClient Client { get; }

        internal V1Session(long id, TcpClient client)
        {
            Id = id;
            Client = client;
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>The first line of the link: the connection id.</summary>
        internal void Hello()
        {
            lock (_writer)
            {
                _writer.WriteLine($"{{\"Id\":{Id}}}");
            }
        }

        internal void Write(long replyTo, Message message)
        {
            lock (_writer)
            {
                _writer.WriteLine(JsonEnvelope.Write(Interlocked.Increment(ref _lastId), replyTo, message));
            }
        }

        /// <summary>Pushes a notification (a line with ReplyTo 0).</summary>
        public void Push(Message notification) => Write(0, notification);
    }

    public class V1Server : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<Type, Func<V1Session, Message, IEnumerable<Message>>> _handlers = new Dictionary<Type, Func<V1Session, Message, IEnumerable<Message>>>();
        private long _lastSessionId;

        public int Port { get; }

        public ConcurrentDictionary<long, V1Session> Sessions { get; } = new ConcurrentDictionary<long, V1Session>();

        /// <summary>Every request received, in order.</summary>
        public ConcurrentQueue<Message> Received { get; } = new ConcurrentQueue<Message>();

        public V1Server(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Handle<EchoMessage>((s, m) => new EchoMessage());
            Task.Run(AcceptAsync);
        }

        /// <summary>Answers requests of this class with one reply.</summary>
        public void Handle<T>(Func<V1Session, T, Message> handler) where T : Message
        {
            MessageTags.Register(typeof(T));
            _handlers[typeof(T)] = (s, m) => new[] { handler(s, (T)m) };
        }

        /// <summary>Answers requests of this class with several replies (a streamed answer).</summary>
        public void HandleStream<T>(Func<V1Session, T, IEnumerable<Message>> handler) where T : Message
        {
            MessageTags.Register(typeof(T));
            _handlers[typeof(T)] = (s, m) => handler(s, (T)m);
        }

        public IEnumerable<V1Session> SessionsOf(string account)
        {
            foreach (var session in Sessions.Values)
            {
                if (session.Account == account && !session.Closed)
                {
                    yield return session;
                }
            }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var session = new V1Session(Interlocked.Increment(ref _lastSessionId), client);
                Sessions[session.Id] = session;
                _ = Task.Run(() => Serve(session));
            }
        }

        private void Serve(V1Session session)
        {
            try
            {
                session.Hello();
                using var reader = new StreamReader(session.Client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var envelope = JsonEnvelope.Read(line);
                    var message = envelope.GetMessage();
                    if (message == null || !_handlers.TryGetValue(message.GetType(), out var handler))
                    {
                        Console.Error.WriteLine($"stand-in server: no handler for {envelope.Type}");
                        continue;
                    }
                    Received.Enqueue(message);
                    foreach (var reply in handler(session, message))
                    {
                        if (reply != null)
                        {
                            session.Write(envelope.Id, reply);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                session.Closed = true;
                session.Client.Dispose();
                Sessions.TryRemove(session.Id, out _);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            foreach (var session in Sessions.Values)
            {
                session.Client.Dispose();
            }
        }
    }
}
