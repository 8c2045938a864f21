/*
 * Drives live streaming for one terminal. It owns a LiveClient, listens on the leaf connection for
 * start-live and close-live messages, and writes push settings into the shared
 * CPCombineSmartPushConfiguration singleton before starting or stopping that client. The singleton
 * instance is also the lock object, so the message handlers, settings changes and disposal here
 * run one at a time. ChangeCameraSettings records whether screen and camera push are enabled. A
 * later start notification reads those flags to pick the push mode and does nothing when neither
 * is enabled. Client events are re-raised to this object's subscribers, and the preview size is
 * tracked from incoming frames.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.LiveVideos;

internal class LiveVideo : ILiveVideo
{
    private readonly string _terminalId;
    private readonly string _terminalName;
    private readonly ClientLeaf _leaf;
    /// <summary>
    /// Set only at the end of DoDispose, so Dispose and the finalizer run the teardown at most
    /// once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Both flags start false, so start notifications are ignored until ChangeCameraSettings
    /// enables at least one source.
    /// </summary>
    private bool _isCameraLiveEnabled;
    private bool _isLiveVideoEnabled;

    private LiveClient? _liveClient;
    private bool _cameraMute;
    /// <summary>
    /// Last preview state handed to the client; compared with the config's ShowPreviewImage so the
    /// client is only told on a change.
    /// </summary>
    private bool _previewCameraEnabled;

    public event EventHandler<LiveProtocol>? LiveProtocolChanged;

    public event EventHandler<LiveNotificationArgs>? LiveNotification;

    public event EventHandler<byte[]>? PreviewCameraCaptured;

    public event EventHandler<ImageSize>? CameraPreviewImageSizeChanged;

    /// <summary>
    /// Swapping clients unhooks and disposes the old one and hooks the new one. It resets the
    /// cached preview size so the new client's first frame raises CameraPreviewImageSizeChanged.
    /// Assigning the same instance does nothing.
    /// </summary>
    private LiveClient? LiveClient
    {
        get => _liveClient;
        set
        {
            if (_liveClient != value)
            {
                if (_liveClient != null)
                {
                    _liveClient.PreviewCameraCapured -= OnPreviewCameraCaptured;

                    _liveClient.LiveProtocolChanged -= OnLiveProtocolChanged;
                    _liveClient.LiveNotification -= OnLiveNotification;

                    _liveClient.Dispose();
                }

                _liveClient = value;
                if (_liveClient != null)
                {
                    _liveClient.PreviewCameraCapured += OnPreviewCameraCaptured;

                    _liveClient.LiveProtocolChanged += OnLiveProtocolChanged;
                    _liveClient.LiveNotification += OnLiveNotification;

                    _cameraPreviewWidth = 0;
                    _cameraPreviewHeight = 0;
                }
            }
        }
    }

    /// <summary>
    /// The client is created before subscribing to leaf messages, so handlers always find
    /// LiveClient set at that point.
    /// </summary>
    public LiveVideo(string terminalId, string terminalName, ClientLeaf leaf, int usScreenWidth, int usScreenHeight)
    {
        _terminalId = terminalId;
        _terminalName = terminalName;
        _leaf = leaf;
        _liveProtocol = LiveProtocol.TRTC;

        LiveClient = new LiveClient(_leaf, usScreenWidth, usScreenHeight);
        _leaf.MessageArrived += OnMessageArrived;
    }

    /// <summary>
    /// Runs the same teardown when Dispose was never called.
    /// </summary>
    ~LiveVideo()
    {
        DoDispose();
    }

    /// <summary>
    /// Each message is tried as both notification kinds; a null from Convert means the message is
    /// not that kind, so unrelated messages pass through untouched.
    /// </summary>
    private void OnMessageArrived(object? sender, Message e)
    {
        var startLiveNotification = StartLiveNotification.Convert(e);
        if (startLiveNotification != null)
        {
            HandleStartLiveNotification(startLiveNotification);
        }

        var closeLiveNotification = CloseLiveNotification.Convert(e);
        if (closeLiveNotification != null)
        {
            HandleCloseLiveNotification(closeLiveNotification);
        }
    }

    /// <summary>
    /// Clears the push URL, marks the push inactive and stops the client. The finally block empties
    /// LiveServiceUrl even if stopping throws, and exceptions are only logged.
    /// </summary>
    private void HandleCloseLiveNotification(CloseLiveNotification closeLiveNotification)
    {
        lock (CPCombineSmartPushConfiguration.Instance)
        {
            try
            {
                Logger.WriteLineInfo("Handle CloseLiveNotification begin");
                CPCombineSmartPushConfiguration.Instance.PushUrl = string.Empty;
                if (LiveClient != null)
                {
                    LiveClient.SetPushStatus(EnumLivePushStatus.Inactived);
                    LiveClient.Stop();
                }

                Logger.WriteLineInfo("Handle CloseLiveNotification end");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Handle CloseLiveNotification ex:{ex}");
            }
            finally
            {
                CPCombineSmartPushConfiguration.Instance.LiveServiceUrl = string.Empty;
            }
        }
    }

    /// <summary>
    /// All settings are written to the config before LiveClient.Start, so the client starts with
    /// the new room, user sign and service URL.
    /// </summary>
    private void HandleStartLiveNotification(StartLiveNotification startLiveNotification)
    {
        lock (CPCombineSmartPushConfiguration.Instance)
        {
            try
            {
                var cbspc = CPCombineSmartPushConfiguration.Instance;
                var messageContent =
                    $"LiveProtocol:{startLiveNotification.LiveProtocol},TerminalId:{startLiveNotification.TerminalId},IntegerRoomId:{startLiveNotification.IntegerRoomId},TerminalPushUrl:{startLiveNotification.TerminalPushUrl},LiveServiceUrl:{startLiveNotification.LiveServiceUrl},AppId:{startLiveNotification.AppId}";
                Logger.WriteLineInfo("Handle StartLiveNotification begin," + messageContent);
                string terminalPushUrl = startLiveNotification.TerminalPushUrl;

                // Neither source enabled means the notification is logged and otherwise ignored.
                if (_isLiveVideoEnabled || _isCameraLiveEnabled)
                {
                    // Example: screen live on and camera live off gives Screen mode; both on gives
                    // CameraAndScreen.
                    if (_isLiveVideoEnabled && !_isCameraLiveEnabled)
                    {
                        cbspc.PushDataSourceType = EnumPushDataSourceType.Screen;
                        cbspc.Mode = EnumPushMode.Screen;
                    }
                    else if (!_isLiveVideoEnabled && _isCameraLiveEnabled)
                    {
                        cbspc.PushDataSourceType = EnumPushDataSourceType.Camera;
                        cbspc.Mode = EnumPushMode.Camera;
                    }
                    else if (_isLiveVideoEnabled && _isCameraLiveEnabled)
                    {
                        cbspc.PushDataSourceType = EnumPushDataSourceType.CameraAndScreen;
                        cbspc.Mode = EnumPushMode.CameraAndScreen;
                    }

                    LiveProtocol liveProtocol = startLiveNotification.LiveProtocol;

                    // Only RTMP copies the push URL; for other protocols PushUrl keeps its
                    // previous value.
                    if (liveProtocol == LiveProtocol.RTMP)
                    {
                        cbspc.PushUrl = terminalPushUrl;
                    }

                    cbspc.ShouldPushData = true;

                    cbspc.LiveServiceUrl = startLiveNotification.LiveServiceUrl;
                    cbspc.AppId = startLiveNotification.AppId;

                    int integerRoomId = startLiveNotification.IntegerRoomId;
                    string terminalId = startLiveNotification.TerminalId;
                    string userSign = startLiveNotification.UserSign;
                    // The signed room id is reinterpreted as unsigned, e.g. -1 becomes 4294967295.
                    cbspc.RoomId = (uint)integerRoomId;
                    cbspc.TerminalId = terminalId;
                    cbspc.UserSign = userSign;

                    LiveClient!.Start(startLiveNotification.LiveProtocol);
                    // Subscribers hear about the protocol only when it differs from the last known
                    // one.
                    if (_liveProtocol != liveProtocol)
                    {
                        _liveProtocol = liveProtocol;
                        InvokeLiveProtocolChanged(_liveProtocol);
                    }
                }

                Logger.WriteLineInfo("Handle StartLiveNotification end");
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Handle StartLiveNotification ex:{ex}");
            }
        }
    }

    /// <summary>
    /// Null frames or frames without data are dropped. The size event is raised before the frame
    /// event, so subscribers learn new dimensions first. Example: after a client swap the cached
    /// size is 0x0, so a 1280x720 frame raises the size event once, then only frames.
    /// </summary>
    private void OnPreviewCameraCaptured(object? sender, CPVideoFrameData data)
    {
        if (data == null)
        {
            return;
        }

        if (data.Data == null)
        {
            return;
        }

        if (_cameraPreviewHeight != data.Height || _cameraPreviewWidth != data.Width)
        {
            _cameraPreviewHeight = data.Height;
            _cameraPreviewWidth = data.Width;

            CameraPreviewImageSizeChanged?.Invoke(this, new ImageSize(_cameraPreviewWidth, _cameraPreviewHeight));
        }

        PreviewCameraCaptured?.Invoke(this, data.Data);
    }

    /// <summary>
    /// Same stop sequence as the close handler, plus releasing the client. Nulling LiveClient goes
    /// through the setter, which detaches this object's handlers. The leaf subscription is removed
    /// outside the lock.
    /// </summary>
    private void DoDispose()
    {
        if (!_disposed)
        {
            lock (CPCombineSmartPushConfiguration.Instance)
            {
                try
                {
                    Logger.WriteLineInfo("DoDispose:Handle CloseLiveNotification begin");
                    CPCombineSmartPushConfiguration.Instance.PushUrl = string.Empty;
                    if (LiveClient != null)
                    {
                        LiveClient.SetPushStatus(EnumLivePushStatus.Inactived);
                        LiveClient.Stop();
                        LiveClient.Dispose();
                        LiveClient = null;
                    }

                    Logger.WriteLineInfo("DoDispose:Handle CloseLiveNotification end");
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Handle CloseLiveNotification ex:{ex}");
                }
                finally
                {
                    CPCombineSmartPushConfiguration.Instance.LiveServiceUrl = string.Empty;
                }
            }

            _leaf.MessageArrived -= OnMessageArrived;
            _disposed = true;
        }
    }

    /// <summary>
    /// The finalizer is suppressed because teardown has already run.
    /// </summary>
    public void Dispose()
    {
        DoDispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reports the current enable flags to the server with a 10000 ms timeout. A non-OK result or
    /// an exception is only logged, so the caller carries on regardless.
    /// </summary>
    private void NotifyLiveEnabledChanged()
    {
        try
        {
            using var request = new ChangeTerminalLiveEnabledRequest
            {
                TerminalLiveEnabled = _isLiveVideoEnabled, TerminalName = _terminalName,
                CameraLiveEnabled = _isCameraLiveEnabled
            };
            var responseMessage = _leaf.Send(request, 10000);
            if (ResultMessage.Convert(responseMessage) != CCR.OK)
            {
                Logger.WriteLineError(
                    $"On_isCameraLiveEnabledChanged notification failed, _isCameraLiveEnabled:{_isCameraLiveEnabled}");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineError(
                $"On_isCameraLiveEnabledChanged notification, _isCameraLiveEnabled:{_isCameraLiveEnabled}, ex: {ex}");
        }
    }

    /// <summary>
    /// Order matters: restart needs are computed against the old cached device ids and flags, the
    /// client is stopped if needed, and only then are the cached fields updated and the remaining
    /// changes applied.
    /// </summary>
    public void ChangeCameraSettings(bool enableCameraLive, string cameraId, string micId, bool showPreviewImage,
        bool enableLiveVideo, bool isMute)
    {
        lock (CPCombineSmartPushConfiguration.Instance)
        {
            var cbspc = CPCombineSmartPushConfiguration.Instance;
            bool isEnabledChanged = false;
            bool isNotifyLiveEnabledChanged = false;

            // With both flags false the mode still falls to Camera.
            if (enableCameraLive && enableLiveVideo)
            {
                cbspc.Mode = EnumPushMode.CameraAndScreen;
                cbspc.PushDataSourceType = EnumPushDataSourceType.CameraAndScreen;
            }
            else if (enableLiveVideo)
            {
                cbspc.Mode = EnumPushMode.Screen;
                cbspc.PushDataSourceType = EnumPushDataSourceType.Screen;
            }
            else
            {
                cbspc.Mode = EnumPushMode.Camera;
                cbspc.PushDataSourceType = EnumPushDataSourceType.Camera;
            }

            cbspc.VideoDevicePath = cameraId;

            if (!enableCameraLive) //关闭摄像头推送,就不需要摄像头图像
            {
                cameraId = null;
                showPreviewImage = false;
            }

            cbspc.AudioDevicePath = micId;

            bool needRestart = false;
            // A restart is needed when screen push is switched off, when camera is added while
            // screen is on, when screen is added while camera is on, or when camera is removed
            // while screen stays on. Example: previously screen only, now both, so the second
            // branch matches.
            if (_isLiveVideoEnabled != enableLiveVideo && enableLiveVideo == false)
            {
                needRestart = true;
            }
            else if (_isCameraLiveEnabled != enableCameraLive && enableCameraLive && enableLiveVideo)
            {
                needRestart = true;
                Logger.WriteLineInfo("LiveVideo Screen to ScreenAndCamera");
            }
            else if (_isLiveVideoEnabled != enableLiveVideo && enableCameraLive && enableLiveVideo)
            {
                needRestart = true;
                Logger.WriteLineInfo("LiveVideo Camera to ScreenAndCamera");
            }
            else if (_isCameraLiveEnabled != enableCameraLive && enableCameraLive == false && enableLiveVideo)
            {
                needRestart = true;
                Logger.WriteLineInfo("LiveVideo ScreenAndCamera to Screen");
            }

            // A device change forces a restart only while data is being pushed; otherwise it is
            // applied directly further down.
            if (_cameraId != cbspc.VideoDevicePath)
            {
                if (cbspc.ShouldPushData)
                {
                    needRestart = true;
                    Logger.WriteLineInfo("LiveVideo Change Camera");
                }
            }

            if (_micId != cbspc.AudioDevicePath)
            {
                if (cbspc.ShouldPushData)
                {
                    needRestart = true;
                    Logger.WriteLineInfo("LiveVideo Change Mic");
                }
            }

            // The stop is issued before any cached state changes. Later ChangeCamera, ChangeMic
            // and SetPreviewCamera calls are skipped when a restart was triggered.
            if (needRestart)
            {
                cbspc.ShowPreviewImage = false;
                cbspc.IsMute = true;
                LiveClient?.Stop();
                LiveClient?.SetPushStatus(EnumLivePushStatus.Inactived);
            }

            // With camera push off, audio is muted whatever isMute says.
            if (!enableCameraLive)
            {
                isMute = true;
            }

            bool mute = isMute;
            cbspc.IsMute = mute;
            if (!mute)
            {
                cbspc.AudioMode = EnumAudioMode.Normal;
            }

            // Preview is shown only when both pushes are on and preview is requested; the status
            // checker's flag mirrors the result.
            if (enableCameraLive && enableLiveVideo && showPreviewImage)
            {
                cbspc.ShowPreviewImage = showPreviewImage;
                LiveVideoStatusChecker.Instance.IsPreviewing = true;
            }
            else
            {
                cbspc.ShowPreviewImage = false;
                LiveVideoStatusChecker.Instance.IsPreviewing = false;
            }

            // When not pushing, turning preview on uses StartOnlyPreviewImage. Turning it off, or
            // any change while pushing, goes through SetPreviewCamera unless a restart was
            // triggered.
            if (_previewCameraEnabled != cbspc.ShowPreviewImage)
            {
                _previewCameraEnabled = cbspc.ShowPreviewImage;
                if (!cbspc.ShouldPushData)
                {
                    if (_previewCameraEnabled)
                    {
                        LiveClient?.StartOnlyPreviewImage();
                    }
                    else if (!needRestart)
                    {
                        LiveClient?.SetPreviewCamera(_previewCameraEnabled);
                    }
                }
                else if (!needRestart)
                {
                    LiveClient?.SetPreviewCamera(_previewCameraEnabled);
                }
            }

            //_cameraId
            if (_cameraId != cbspc.VideoDevicePath)
            {
                // Cached ids are updated only here, after the restart checks above have compared
                // against the old values.
                _cameraId = cbspc.VideoDevicePath;
                isEnabledChanged = true;
                if (!needRestart)
                {
                    LiveClient?.ChangeCamera(_cameraId);
                }

                Logger.WriteLineInfo("Change Camera Setting: Camera Id Changed:" + _cameraId);
            }

            //_micId
            if (_micId != cbspc.AudioDevicePath)
            {
                _micId = cbspc.AudioDevicePath;
                isEnabledChanged = true;
                if (!needRestart)
                {
                    LiveClient?.ChangeMic(_micId);
                }

                Logger.WriteLineInfo("Change Camera Setting: Audio Id Changed:" + _micId);
            }

            // Mute is pushed to the client only when it differs from the last value sent.
            if (_cameraMute != mute)
            {
                _cameraMute = mute;
                _liveClient?.SetMute(_cameraMute);
                Logger.WriteLineInfo(
                    string.Format($"Change Camera Setting: Camera Mute Changed:{_cameraMute}"));
            }

            if (_isLiveVideoEnabled != enableLiveVideo)
            {
                isEnabledChanged = true;
                isNotifyLiveEnabledChanged = true;
                _isLiveVideoEnabled = enableLiveVideo;
                Logger.WriteLineInfo(
                    string.Format($"Change Camera Setting: Live Video Enabled Changed:{_isLiveVideoEnabled}"));
            }

            if (_isCameraLiveEnabled != enableCameraLive)
            {
                isNotifyLiveEnabledChanged = true;
                isEnabledChanged = true;
                _isCameraLiveEnabled = enableCameraLive;
                Logger.WriteLineInfo(
                    string.Format($"Change Camera Setting: Camera Live Enabled Changed:{_isCameraLiveEnabled}"));
            }

            // The server is told after the fields are updated, so the request carries the new
            // flags.
            if (isNotifyLiveEnabledChanged)
            {
                NotifyLiveEnabledChanged();
            }

            // Status and resolutions are reported only when something changed and screen live is
            // on.
            if (isEnabledChanged && _isLiveVideoEnabled)
            {
                _liveClient?.NotifyStatusAndResolutions(_terminalId);
            }
        }
    }

    private void OnLiveNotification(object? sender, LiveNotificationArgs e)
    {
        LiveNotification?.Invoke(this, e);
    }

    /// <summary>
    /// Returns false when there is no client.
    /// </summary>
    public bool StartSpeedTest()
    {
        bool willStart = false;
        if (_liveClient != null)
        {
            willStart = _liveClient.StartSpeedTest();
        }

        return willStart;
    }

    private void InvokeLiveProtocolChanged(LiveProtocol liveProtocol)
    {
        LiveProtocolChanged?.Invoke(this, liveProtocol);
    }

    /// <summary>
    /// Changes raised by the client are always forwarded, even if the value equals the cached one.
    /// </summary>
    private void OnLiveProtocolChanged(object? sender, LiveProtocol liveProtocol)
    {
        _liveProtocol = liveProtocol;
        InvokeLiveProtocolChanged(_liveProtocol);
    }

    /// <summary>
    /// Last known protocol; starts as TRTC and is compared in the start handler.
    /// </summary>
    private LiveProtocol _liveProtocol;
    private string _cameraId;
    private string _micId;

    public void ChangeCameraSettingsForSonopost(bool showPreviewImage, EnumLiveChannelCategory previewLiveChannel,
        IEnumerable<CPVideoDeviceInfo> infos, RainbowImageDetectConfig rainbowImageCheckConfig, string micId,
        bool isMute)
    {
    }

    /// <summary>
    /// Last preview frame size reported to subscribers; reset to 0 when the client is swapped.
    /// </summary>
    private int _cameraPreviewWidth;
    private int _cameraPreviewHeight;

    public List<string> GetBrandList()
    {
        return new List<string>();
    }

    public List<string> GetModelList(string brand)
    {
        return new List<string>();
    }

    public DeviceRecommandResolution? GetRecommandResolution(string brand, string model)
    {
        return null;
    }
}
