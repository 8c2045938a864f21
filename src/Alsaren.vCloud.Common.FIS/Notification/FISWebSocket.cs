/*
 * Keeps a WebSocket4Net connection to one URI and turns incoming JSON frames into typed
 * NotificationArgs raised through NotificationReceived. The constructor only builds the socket;
 * Connect must be called to open it. Each payload is deserialized twice: first to learn the
 * notification type, then again into the concrete notification class chosen by a switch. When the
 * socket errors or closes, the wrapper disposes it, builds a fresh one and reconnects. At most two
 * such reconnects follow each successful open, because OnOpened resets the retry counter.
 */
using System;
using System.Text;
using Alsaren.IUS.Common.Log;
using WebSocket4Net;
using Newtonsoft.Json;
using SuperSocket.ClientEngine;
using System.Security.Authentication;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Notifications;
using WingInterfaceLibrary.Notifications.Consultation;
using WingInterfaceLibrary.Notifications.Education;
using WingInterfaceLibrary.Notifications.Live;
using WingInterfaceLibrary.Notifications.Remote;

namespace Alsaren.vCloud.Common.FIS.Notification
{
    internal class FISWebSocket : IDisposable
    {
        private readonly string _uri;

        /// <summary>
        /// Reconnect attempts since the last successful open. It is reset to 0 in OnOpened and
        /// capped at 2 by Retry.
        /// </summary>
        private int _retryCount;

        /// <summary>
        /// Set to null by Dispose; CreateWebSocket builds a new socket only while this is null.
        /// </summary>
        private WebSocket _webSocket;

        /// <summary>
        /// A public delegate field, raised with this wrapper as sender once a payload has been
        /// parsed.
        /// </summary>
        public EventHandler<NotificationArgs> NotificationReceived;

        /// <summary>
        /// Only builds the socket and wires its events; nothing is opened until Connect.
        /// </summary>
        public FISWebSocket(string uri)
        {
            _uri = uri;
            CreateWebSocket();
        }

        /// <summary>
        /// The null check keeps a live socket from being replaced or subscribed twice. The socket
        /// allows TLS 1.0, 1.1 and 1.2 and uses a 10240-byte receive buffer.
        /// </summary>
        private void CreateWebSocket()
        {
            if (_webSocket == null)
            {
                _webSocket = new WebSocket(_uri, sslProtocols: (SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12), receiveBufferSize: 10240);
                _webSocket.Opened += OnOpened;
                _webSocket.Error += OnError;
                _webSocket.DataReceived += OnDataReceived;
                _webSocket.Closed += OnClosed;
            }
        }

        /// <summary>
        /// Dispose runs first: it detaches every handler before closing the old socket, so that
        /// close cannot re-enter this method. Retry then builds and opens a replacement.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                Logger.WriteLineInfo($"FISWebsocket OnClosed Invoked");
                Dispose();
                Retry();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FISWebsocket OnClosed Error:{ex}");
            }
        }

        /// <summary>
        /// Trace: after an open the count is 0; the first failure makes it 1 and reconnects, the
        /// second makes it 2 and reconnects, and a third finds 2 and gives up. A Connect that
        /// throws at once is only logged; another attempt happens only if the new socket raises
        /// Error or Closed.
        /// </summary>
        private void Retry()
        {
            if (_retryCount < 2)
            {
                _retryCount++;
                CreateWebSocket();
                Connect();
            }
        }

        /// <summary>
        /// Decodes the frame bytes as UTF-8. Whitespace-only payloads are ignored, and every other
        /// payload is logged in full before parsing.
        /// </summary>
        private void OnDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                string msg = Encoding.UTF8.GetString(e.Data, 0, e.Data.Length);
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    Logger.WriteLineInfo($"FISWebSocket Received: {msg}");
                    try
                    {
                        // This first pass uses only NotificationType; Params has not yet been set
                        // from the payload.
                        NotificationArgs notification = JsonConvert.DeserializeObject<NotificationArgs>(msg);
                        // Each known type deserializes the whole message again into its concrete
                        // class, so the notification's fields sit at the top level of the same
                        // JSON as the type. For example, a payload whose type is
                        // RestartDeviceNotification gets a RestartDeviceNotification built from
                        // that text as Params.
                        switch (notification.NotificationType)
                        {
                            case NotificationEnum.NotificationTypeEnum.ConnectionNotification:
                                ConnectionNotification connectionNotification =
                                    JsonConvert.DeserializeObject<ConnectionNotification>(msg);
                                notification.Params = connectionNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.DisconnectNotification:
                                DisconnectNotification disconnectNotification =
                                    JsonConvert.DeserializeObject<DisconnectNotification>(msg);
                                notification.Params = disconnectNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.StartLiveToDeviceNotification:
                                StartLiveToDeviceNotification startLiveToDeviceNotification =
                                    JsonConvert.DeserializeObject<StartLiveToDeviceNotification>(msg);
                                notification.Params = startLiveToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.CloseLiveToDeviceNotification:
                                CloseLiveToDeviceNotification closeLiveToDeviceNotification =
                                    JsonConvert.DeserializeObject<CloseLiveToDeviceNotification>(msg);
                                notification.Params = closeLiveToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.StartConsolutionHeartRateToDeviceNotification:
                                StartConsolutionHeartRateToDeviceNotification startConsolutionHeartRateToDeviceNotification 
                                    = JsonConvert.DeserializeObject<StartConsolutionHeartRateToDeviceNotification>(msg);
                                notification.Params = startConsolutionHeartRateToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.CloseConsolutionHeartRateToDeviceNotification:
                                CloseConsolutionHeartRateToDeviceNotification closeConsolutionHeartRateToDeviceNotification
                                    = JsonConvert.DeserializeObject<CloseConsolutionHeartRateToDeviceNotification>(msg);
                                notification.Params = closeConsolutionHeartRateToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.ModifyDeviceMergedVideoSizeNotification:
                                ModifyDeviceMergedVideoSizeNotification modifyDeviceMergedVideoSizeNotification =
                                    JsonConvert.DeserializeObject<ModifyDeviceMergedVideoSizeNotification>(msg);
                                notification.Params = modifyDeviceMergedVideoSizeNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.DeviceControlledParametersNotification:
                                // Written in full so the class from
                                // WingInterfaceLibrary.Notifications is the one used.
                                WingInterfaceLibrary.Notifications.DeviceControlledParametersNotification
                                    deviceControlledParametersNotification =
                                        JsonConvert.DeserializeObject<WingInterfaceLibrary.Notifications
                                            .DeviceControlledParametersNotification>(msg);
                                notification.Params = deviceControlledParametersNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.ChangeConsultationToDeviceNotification:
                                ChangeConsultationToDeviceNotification changeConsultationToDeviceNotification = 
                                    JsonConvert.DeserializeObject<ChangeConsultationToDeviceNotification>(msg);
                                notification.Params = changeConsultationToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.ConnectStatusToDeviceNotification:
                                ConnectStatusToDeviceNotification connectStatusToDeviceNotification =
                                    JsonConvert.DeserializeObject<ConnectStatusToDeviceNotification>(msg);
                                notification.Params = connectStatusToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.PushDevicePatchToDeviceNotification:
                                PushDevicePatchToDeviceNotification pushDevicePatchToDeviceNotification 
                                    = JsonConvert.DeserializeObject<PushDevicePatchToDeviceNotification>(msg);
                                notification.Params = pushDevicePatchToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.GetRemoteLogToDeviceNotification:
                                GetRemoteLogToDeviceNotification getRemoteLogToDeviceNotification =
                                    JsonConvert.DeserializeObject<GetRemoteLogToDeviceNotification>(msg);
                                notification.Params = getRemoteLogToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.CancelLogDownloadNotification:
                                CancelLogDownloadNotification cancelLogDownloadNotification =
                                    JsonConvert.DeserializeObject<CancelLogDownloadNotification>(msg);
                                notification.Params = cancelLogDownloadNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.DevicePrinterRequestNotification:
                                DevicePrinterRequestNotification devicePrinterRequestNotification =
                                    JsonConvert.DeserializeObject<DevicePrinterRequestNotification>(msg);
                                notification.Params = devicePrinterRequestNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.SendCommandToDeviceNotification:
                                SendCommandToDeviceNotification sendCommandToDeviceNotification = 
                                    JsonConvert.DeserializeObject<SendCommandToDeviceNotification>(msg);
                                notification.Params = sendCommandToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.RestartDeviceNotification:
                                RestartDeviceNotification restartDeviceNotification =
                                    JsonConvert.DeserializeObject<RestartDeviceNotification>(msg);
                                notification.Params = restartDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.ApplyProbeApplicationSettingNotification:
                                ApplyProbeApplicationSettingNotification applyProbeApplicationSettingNotification =
                                    JsonConvert.DeserializeObject<ApplyProbeApplicationSettingNotification>(msg);
                                notification.Params = applyProbeApplicationSettingNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.StartEducationHeartRateToDeviceNotification:
                                StartEducationHeartRateToDeviceNotification educationHeartRateToDeviceNotification =
                                    JsonConvert.DeserializeObject<StartEducationHeartRateToDeviceNotification>(msg);
                                notification.Params = educationHeartRateToDeviceNotification;
                                break;
                            case NotificationEnum.NotificationTypeEnum.CloseCourseHeartRateToDeviceNotification:
                                CloseCourseHeartRateToDeviceNotification closeCourseHeartRateToDeviceNotification =
                                    JsonConvert.DeserializeObject<CloseCourseHeartRateToDeviceNotification>(msg);
                                notification.Params = closeCourseHeartRateToDeviceNotification;
                                break;
                            // Unrecognized types keep the raw JSON string as Params, so handlers
                            // must check Params' runtime type before casting.
                            default:
                                notification.Params = msg;
                                break;
                        }
                        // Reached only when both deserialization passes succeed. A payload that
                        // deserializes to null throws at the switch, is caught below, and raises
                        // no event.
                        NotificationReceived?.Invoke(this, notification);
                    }
                    catch (Exception ex)
                    {
                        // Conversion failures are logged here and the frame is dropped; the
                        // connection stays up.
                        Logger.WriteLineError($"Params Type Convert Error:{ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FISWebsocket OnDataReceived Error:{ex}");
            }
        }

        /// <summary>
        /// A successful open restores the full allowance of two reconnects.
        /// </summary>
        private void OnOpened(object sender, EventArgs e)
        {
            _retryCount = 0;
            Logger.WriteLineInfo($"FISWebsocket OnOpened Invoked");
        }

        /// <summary>
        /// Handled the same way as a close: tear down the socket and retry. Because Dispose
        /// detaches handlers first, a Closed event that follows from the old socket is not handled
        /// again.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            try
            {
                Logger.WriteLineInfo($"FISWebsocket OnError Invoked");
                Dispose();
                Retry();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FISWebsocket OnError Error:{ex}");
            }
        }

        /// <summary>
        /// Must follow construction or a retry. If the socket is null because Dispose ran without a
        /// rebuild, the resulting exception is caught and logged.
        /// </summary>
        public void Connect()
        {
            try
            {
                _webSocket.Open();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FISWebSocket Connect Error:{ex}");
            }
        }

        /// <summary>
        /// Handlers are removed before Close so closing raises no OnClosed and no retry. The field
        /// is then nulled so CreateWebSocket can build a new socket. A second call finds null and
        /// does nothing, and failures are logged rather than thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_webSocket != null)
                {
                    _webSocket.Opened -= OnOpened;
                    _webSocket.Error -= OnError;
                    _webSocket.Closed -= OnClosed;
                    _webSocket.DataReceived -= OnDataReceived;
                    _webSocket.Close();
                    _webSocket.Dispose();
                    _webSocket = null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"FISWebsocket Dispose Error:{ex}");
            }
        }
    }
}
