// Stands in for Alsaren.IUS.Common.Network.Leaf (not served by any registry): the V1 link to the vCloud server, a TCP
// connection carrying one JSON message a line (Transfer.JsonProtocol.JsonEnvelope). A request waits for the line whose ReplyTo
// is its Id; lines with ReplyTo 0 are notifications, raised in order through MessageArrived.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Network.Transfer.JsonProtocol;

namespace Alsaren.IUS.Common.Network.Leaf
{
    public class LeafIdContext
    {
    }

    public enum LeafMode
    {
        ChangeIdAsServer,
        Persistent,
        Sequence,
        LongConnection,
        ActiveSender,
        RealtimeKeepAlive,
        KeepAlive,
        Activate,
        UnCompress,
        Client
    }

    /// <summary>One reply of a streamed answer.</summary>
    public class SendResult
    {
        public Message Result { get; }

        public SendResult(Message result)
        {
            Result = result;
        }
    }

    public class ClientLeaf
    {
        private const int DefaultTimeout = 10000;
        private readonly string _name;
        private readonly TcpClient _client;
        private readonly StreamWriter _writer;
        private readonly object _writeLocker = new object();
        private readonly ConcurrentDictionary<long, BlockingCollection<Message>> _waiting = new ConcurrentDictionary<long, BlockingCollection<Message>>();
        private readonly BlockingCollection<Message> _notifications = new BlockingCollection<Message>();
        private Func<Message, Message> _setAccountData;
        private long _lastId;

        public event EventHandler<Message> MessageArrived;

        /// <summary>The connection id that the server gave on connect.</summary>
        public long Id { get; }

        public bool Online { get; private set; }

        public bool IsClosed { get; private set; }

        public ClientLeaf(LeafIdContext idContext, LeafMode mode, ITcpCreator tcpCreator, string name = null)
        {
            _name = name ?? "Leaf";
            try
            {
                _client = tcpCreator.Create();
                _client.ReceiveTimeout = DefaultTimeout;
                var reader = new StreamReader(_client.GetStream(), Encoding.UTF8);
                _writer = new StreamWriter(_client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                Id = JsonEnvelope.Read(reader.ReadLine()).Id;
                _client.ReceiveTimeout = 0;
                Online = true;
                new Thread(() => Receive(reader)) { IsBackground = true, Name = _name + " receiver" }.Start();
                new Thread(Dispatch) { IsBackground = true, Name = _name + " dispatcher" }.Start();
            }
            catch (Exception e)
            {
                Logger.WriteLineWarn($"{_name} can not connect: {e.GetBaseException().Message}");
                Close();
            }
        }

        public void RegisterSetAccountDataMessageFunc(Func<Message, Message> setAccountData)
        {
            _setAccountData = setAccountData;
        }

        public long ApplyToken() => Interlocked.Increment(ref _lastId);

        public Message Send(Message message) => Send(ApplyToken(), message, DefaultTimeout);

        public Message Send(Message message, int timeout) => Send(ApplyToken(), message, timeout);

        /// <summary>Sends the request under the given token (its Id) and waits for the reply; null on timeout or when offline.</summary>
        public Message Send(long token, Message message, int timeout)
        {
            try
            {
                var replies = Request(token, message);
                return replies != null && replies.TryTake(out var reply, timeout) ? reply : null;
            }
            finally
            {
                _waiting.TryRemove(token, out _);
            }
        }

        /// <summary>Sends the request and hands each reply to <paramref name="received"/> until a ResultMessage ends the answer
        /// or none comes within the timeout.</summary>
        public void Send(Message message, Action<SendResult> received, int timeout = DefaultTimeout)
        {
            var token = ApplyToken();
            try
            {
                var replies = Request(token, message);
                Message reply;
                do
                {
                    if (replies == null || !replies.TryTake(out reply, timeout))
                    {
                        return;
                    }
                    received(new SendResult(reply));
                } while (!(reply is ResultMessage));
            }
            finally
            {
                _waiting.TryRemove(token, out _);
            }
        }

        public bool Echo() => Send(new EchoMessage()) is EchoMessage;

        public void Close()
        {
            Online = false;
            IsClosed = true;
            _client?.Dispose();
            _notifications.CompleteAdding();
            foreach (var replies in _waiting.Values)
            {
                replies.CompleteAdding();
            }
        }

        private BlockingCollection<Message> Request(long id, Message message)
        {
            if (!Online)
            {
                return null;
            }
            var replies = _waiting[id] = new BlockingCollection<Message>();
            try
            {
                var line = JsonEnvelope.Write(id, 0, _setAccountData?.Invoke(message) ?? message);
                lock (_writeLocker)
                {
                    _writer.WriteLine(line);
                }
                return replies;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"{_name} send {message.GetType().Name} failed: {e.Message}");
                if (e is IOException || e is ObjectDisposedException)
                {
                    Close();
                }
                return null;
            }
        }

        private void Receive(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var envelope = JsonEnvelope.Read(line);
                    var message = envelope.GetMessage();
                    if (message == null)
                    {
                        Logger.WriteLineWarn($"{_name} dropped a message of unknown type {envelope.Type}");
                    }
                    else if (envelope.ReplyTo == 0)
                    {
                        _notifications.Add(message);
                    }
                    else if (_waiting.TryGetValue(envelope.ReplyTo, out var replies))
                    {
                        replies.TryAdd(message);
                    }
                }
            }
            catch (Exception e)
            {
                if (Online)
                {
                    Logger.WriteLineWarn($"{_name} connection lost: {e.Message}");
                }
            }
            finally
            {
                Close();
            }
        }

        private void Dispatch()
        {
            foreach (var message in _notifications.GetConsumingEnumerable())
            {
                try
                {
                    MessageArrived?.Invoke(this, message);
                }
                catch (Exception e)
                {
                    Logger.WriteLineError($"{_name} message handler failed: {e}");
                }
            }
        }
    }

    public static class ClientLeafExtension
    {
        public static Message Send(ClientLeaf leaf, Message message, int timeout) => leaf.Send(message, timeout);
    }
}
