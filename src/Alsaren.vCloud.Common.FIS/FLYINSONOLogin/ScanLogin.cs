/*
 * Listens on a keep-alive connection for QR-code login notifications and raises ScanLoginEvent
 * with the decrypted user name and password. The constructor opens the connection at once, and a
 * ConnectionChecker watches it. When the connection goes offline, the handler tears it down and
 * rebuilds it, up to five times. Incoming messages are converted to QRLoginNotification, decrypted
 * with DesBuilder and wrapped in QRLoginInfo. Dispose closes the connection and marks the object
 * so that no further reconnects happen.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTermianl;
namespace Alsaren.vCloud.Common.FIS.FLYINSONOLogin
{
    /// <summary>
    /// Passed to ScanLoginEvent subscribers; EncryptedPassword receives the output of
    /// DesBuilder.Decrypt.
    /// </summary>
    class QRLoginInfo
    {
        public string UserName { get; set; }

        public string EncryptedPassword { get; set; }

        public QRLoginInfo(string userName, string encryptedPassword)
        {
            UserName = userName;
            EncryptedPassword = encryptedPassword;
        }
    }
    class ScanLogin : IDisposable
    {
        private string _url;
        private ClientLeaf _clientLeaf = null;
        private ConnectionChecker _connectionChecker = null;
        private int _connectionCheckCycle;
        private int _reconnectCounter = 0;
        private bool _disposed = false;

        public string LeafId => _clientLeaf?.Id.ToString();


        public event EventHandler<QRLoginInfo> ScanLoginEvent;

        public ScanLogin(string url)
        {
            _url = url;
            // Cycle value handed to every ConnectionChecker that this object creates.
            _connectionCheckCycle = 10;
            CreateLeaf();
        }

        private void CreateLeaf()
        {
            // Detaches and closes any previous leaf so that it no longer delivers messages here.
            if (_clientLeaf != null)
            {
                _clientLeaf.MessageArrived -= OnMessageArrived;
                _clientLeaf.Close();
            }

            _clientLeaf = new ClientLeaf(new LeafIdContext(), LeafMode.RealtimeKeepAlive, new TcpCreator(_url),
                "Flyinsono scan Login connection");

            _clientLeaf.MessageArrived += OnMessageArrived;
            // A leaf that fails to come online is closed and logged, but the checker below is
            // still created for it.
            if (!_clientLeaf.Online)
            {
                _clientLeaf.Close();
                Logger.WriteLineError("Scan Login Create Leaf Failed");
            }

            _connectionChecker = new ConnectionChecker(_clientLeaf, _connectionCheckCycle);
            _connectionChecker.Offlined += ConnectionCheckerOnOfflined;
            _connectionChecker.Start();
        }

        private void CloseLeaf()
        {
            if (_connectionChecker != null)
            {
                _connectionChecker.Offlined -= ConnectionCheckerOnOfflined;
                _connectionChecker.Stop();
                _connectionChecker = null;
            }

            if (_clientLeaf != null)
            {
                _clientLeaf.MessageArrived -= OnMessageArrived;
                _clientLeaf.Close();
                _clientLeaf = null;
            }
        }

        private void ConnectionCheckerOnOfflined(object sender, EventArgs e)
        {
            // The dead leaf and checker are released before the disposed check, so a disposed
            // object leaves nothing open.
            CloseLeaf();

            if (_disposed)
            {
                return;
            }

            // The counter is never reset, so reconnection happens at most five times over this
            // object's lifetime.
            if (_reconnectCounter < 5)
            {
                CreateLeaf();
                _reconnectCounter++;
            }
        }

        private void OnMessageArrived(object sender, Message e)
        {
            // Messages that are not QR login notifications convert to null and are ignored.
            var qrLoginNotification = QRLoginNotification.Convert(e);
            if (qrLoginNotification != null)
            {
                HandleQRLoginNotification(qrLoginNotification);
            }
        }

        private void HandleQRLoginNotification(QRLoginNotification qRLoginNotification)
        {
            var userName = DesBuilder.Decrypt(qRLoginNotification.UserName);
            var encryptedPassword = DesBuilder.Decrypt(qRLoginNotification.Password);

            var qrLoginInfo = new QRLoginInfo(userName, encryptedPassword);

            ScanLoginEvent?.Invoke(this, qrLoginInfo);
        }

        public void Dispose()
        {
            // Repeated calls skip closing, and the flag also stops the offline handler from
            // reconnecting.
            if (!_disposed)
            {
                CloseLeaf();
                _disposed = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}
