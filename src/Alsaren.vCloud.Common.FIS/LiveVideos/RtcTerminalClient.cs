/*
 * Holds one TCP client connection for an RTC chat room, used to tell the server that an account
 * joined the room and to report when the connection drops. The constructor connects right away and
 * throws if the connection is not online. Otherwise it starts a connection checker whose offline
 * event is forwarded as Disconnected, carrying the room id. Dispose stops the checker and closes
 * the connection.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Rtc;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
	/// <summary>
	/// Carries a room id, user sign and live video command type, all fixed at construction.
	/// </summary>
	public class RtcLiveEventArgs : EventArgs
	{
		public string  RoomId { get; }
		
		public string  UserSign { get; }
		
		public LiveVideoCommandType  CommandType { get; }

		public RtcLiveEventArgs(string roomId, string userSign, LiveVideoCommandType commandType)
		{
			RoomId = roomId;
			UserSign = userSign;
			CommandType = commandType;
		}
	}
	
	class RtcTerminalClient:IDisposable
	{
		public event EventHandler<string>? Disconnected;
		public string ChatRoomId { get; }

		public bool ClientIsOnline
		{
			get
			{
				if(_clientLeaf == null)
				{
					return false;
				}
				else
				{
					return _clientLeaf.Online == true;
				}
			}
		}

		private ClientLeaf? _clientLeaf;
		private ConnectionChecker? _connectionKeeper;

		public RtcTerminalClient(string url, string roomId)
		{
			ChatRoomId = roomId;

			var tcpCreator = new TcpCreator(url);
			Logger.WriteLineInfo("RtcTerminalClient:" + tcpCreator.Url);

			_clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.Client, tcpCreator, null);

			// The leaf is closed before throwing, so a failed connection is not left open, and no
			// checker is started in that case.
			if (_clientLeaf.Online == false)
			{
				_clientLeaf.Close();
				throw new Exception("RtcClient not connect");
			}

			//定期检查链接心跳
			_connectionKeeper = new ConnectionChecker(_clientLeaf, 5);
			_connectionKeeper.Offlined += OnOfflined;
			_connectionKeeper.Start();
		}

		public void NotifyServerJoinRoomSuccess(string roomId,string accountId,Protocol.Infrastructures.AccountType accountType)
		{
			try
			{
				Logger.WriteLineInfo("RequestRtcChatLive Start");

				if (_clientLeaf == null || _clientLeaf.Online == false)
				{
					Logger.WriteLineError($"RtcTerminalClient is not online");
					return;
				}

				if (_clientLeaf.IsClosed)
				{
					Logger.WriteLineError($"RtcTerminalClient is Closed");
					return;
				}

				// Sends an RtcChatRequest and waits up to 10000 for a reply. A null result logs
				// nothing, and any exception is logged rather than thrown.
				using (var request = MessagePool.GetMessage<RtcChatRequest>())
				{
					request.RoomId = roomId;
					request.SubscriberId = accountId;
					request.SubscriberType = accountType;

					var result = _clientLeaf?.Send(request, 10000);
					if (result !=null)
					{
						if (ResultMessage.Convert(result) != CCR.OK)
						{
							Logger.WriteLineError($"RequestRtcChatLive Fail");
						}
						else
						{
							Logger.WriteLineInfo($"RequestRtcChatLive Success");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.WriteLineError($"RequestRtcChatLive error:{ex}");
			}
		}

		private void OnOfflined(object sender, EventArgs e)
		{
			Disconnected?.Invoke(sender, ChatRoomId);
		}

		/// <summary>
		/// Unsubscribes before stopping, so the checker cannot raise Disconnected during teardown.
		/// Both fields are set to null, so a second call does nothing and ClientIsOnline then
		/// returns false.
		/// </summary>
		public void Dispose()
		{
			if (_connectionKeeper != null)
			{
				_connectionKeeper.Offlined -= OnOfflined;
				_connectionKeeper.Stop();
				_connectionKeeper = null;
			}
			if (_clientLeaf != null)
			{
				_clientLeaf.Close();
				_clientLeaf = null;
			}
		}
	}
}
