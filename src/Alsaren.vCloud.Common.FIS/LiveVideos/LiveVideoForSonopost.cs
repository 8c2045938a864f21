/*
 * Bridges network signalling and local camera settings to a live-stream pusher and a camera
 * preview for one terminal. Messages from the ClientLeaf are tried as start, close and push-config
 * notifications. Start and close become LiveEventArgs for the pusher manager, and a start also
 * carries protocol-specific extended data built from the notification plus the stored microphone
 * id and mute flag. ChangeCameraSettingsForSonopost runs under its own lock: it keeps a cloned
 * device list, drives the preview manager and forwards rainbow-image detection settings to the
 * shared detector. The detector's pause event gates start and close handling under the same lock
 * the signalling handlers use, and Dispose removes the three subscriptions made in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// <see cref="ILiveVideo"/>
    /// </summary>
#pragma warning disable S3881 // "IDisposable" should be implemented correctly
    internal partial class LiveVideoForSonopost : ILiveVideo
#pragma warning disable S3881 // "IDisposable" should be implemented correctly
    {
        /// <summary>
        /// Only push-config notifications are checked against this id; start and close
        /// notifications are handled whatever terminal they name.
        /// </summary>
        private readonly string _terminalId;
        private readonly string _terminalName;
        private readonly ClientLeaf _leaf;

        private readonly ILiveVideoPusherManager _liveVideoPusherManager;

        private readonly IPreviewManager _previewManager;

        /// <summary>
        /// Cloned snapshot of the last committed device list, compared with each incoming list to
        /// decide whether the preview manager must be updated.
        /// </summary>
        private readonly List<CPVideoDeviceInfo> _currentVideoDeviceInfoList;
        /// <summary>
        /// True until the first settings call, which is then treated as a device change so the
        /// first list is always committed, even when null or empty.
        /// </summary>
        private bool _firstCommit;
        private bool _disposed;

        /// <summary>
        /// Set to the service URL on start and cleared on close.
        /// </summary>
        private string _connectionUrl;

        /// <summary>
        /// Reused frame buffer, reallocated only when the frame byte size changes; the same array
        /// goes to every PreviewCameraCaptured subscriber and is overwritten by the next frame.
        /// </summary>
        private byte[] _previewBuffer;
        /// <summary>
        /// Last reported preview size, compared with each frame so CameraPreviewImageSizeChanged
        /// fires only on a change.
        /// </summary>
        private int _cameraPreviewWidth;
        private int _cameraPreviewHeight;
        /// <summary>
        /// Last microphone id from the settings call; read when a start notification builds its
        /// extended data.
        /// </summary>
        private string _micDeviceId;
        /// <summary>
        /// Camera id of the last started preview, used to stop a running preview before switching
        /// to another camera.
        /// </summary>
        private string _oldPreviewCameraId;
        private bool _isMute;
        /// <summary>
        /// Set from the detector's pause event; while true, start and close notifications are
        /// skipped.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Null until the first settings call; later calls copy changed fields into this same
        /// instance instead of replacing it.
        /// </summary>
        private RainbowImageDetectConfig _rainbowImageDetectConfig;

        /// <summary>
        /// <see cref="ILiveVideo.LiveProtocolChanged"/>
        /// </summary>
        public event EventHandler<LiveProtocol> LiveProtocolChanged;

        /// <summary>
        /// <see cref="ILiveVideo.LiveNotification"/>
        /// </summary>
        public event EventHandler<LiveNotificationArgs> LiveNotification;

        /// <summary>
        /// <see cref="ILiveVideo.PreviewCameraCaptured"/>
        /// </summary>
        public event EventHandler<byte[]> PreviewCameraCaptured;

        /// <summary>
        /// <see cref="ILiveVideo.CameraPreviewImageSizeChanged"/>
        /// </summary>
        public event EventHandler<ImageSize> CameraPreviewImageSizeChanged;

        /// <summary>
        /// Serializes signalling handlers and pause changes so a start or close cannot interleave
        /// with a pause transition.
        /// </summary>
        private readonly object _operateLocker = new object();
        /// <summary>
        /// Serializes settings changes only; it does not exclude the signalling handlers guarded by
        /// _operateLocker.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Wires three event sources (leaf messages, preview frames, the global detector pause
        /// event); all are released only by Dispose. The pusher manager is created first because
        /// the preview manager is built on it.
        /// </summary>
        public LiveVideoForSonopost(string terminalId,string terminalName, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _terminalName = terminalName;
            _firstCommit = true;
            _leaf = leaf;
            _leaf.MessageArrived += OnMessageArrived;
            _currentVideoDeviceInfoList = new List<CPVideoDeviceInfo>();

            _liveVideoPusherManager = new LiveVideoPusherManager(terminalId, terminalName, leaf);
            _previewManager = new PreviewManager(_liveVideoPusherManager);

            _previewManager.PreviewImageReceived += OnPreviewImageReceived;

            RainbowImageDetector.Instance.IsPaused += OnIsPaused;
        }

        /// <summary>
        /// Null frames are ignored. The size event is raised before the data event, so subscribers
        /// can resize before receiving bytes; e.g. a 1280x720 frame after 640x480 frames raises the
        /// size event once, then not again until the size changes.
        /// </summary>
        private void OnPreviewImageReceived(object sender, ImageFrameData e)
        {
            if (e ==  null)
            {
                return;
            }

            if (_cameraPreviewHeight != e.Height || _cameraPreviewWidth != e.Width)
            {
                _cameraPreviewHeight = e.Height;
                _cameraPreviewWidth = e.Width;
                CameraPreviewImageSizeChanged?.Invoke(this, new ImageSize(_cameraPreviewWidth, _cameraPreviewHeight));
            }

            // The buffer always ends up exactly e.Size bytes long, so subscribers can use its
            // Length as the frame size.
            if (_previewBuffer == null)
            {
                _previewBuffer = new byte[e.Size];
            }
            else if (_previewBuffer.Length != e.Size)
            {
                Array.Resize(ref _previewBuffer, e.Size);
            }
            // Copies e.Size bytes from the unmanaged pointer in e.Data into the managed buffer.
            System.Runtime.InteropServices.Marshal.Copy(e.Data, _previewBuffer, 0, e.Size);
            PreviewCameraCaptured?.Invoke(this, _previewBuffer);
        }

        /// <summary>
        /// <see cref="LiveVideoForSonopost"/>所订阅的<see cref="ClientLeaf"/>中传来的信令处理函数,此函数会对直播开始/停止等信令进行解释,
        /// 并委托<see cref="_liveVideoPusherManager"/>执行推流操作
        /// </summary>
        /// <param name="message">由网络服务发送的直通消息</param>
        /// <param name="sender">发送者</param>
        private void OnMessageArrived(object sender, Message message)
        {
            // Each converter returns null when the message is not of its type; the three checks
            // are independent, with no else between them.
            NewStartLiveNotification startLiveNotification = NewStartLiveNotification.Convert(message);
            if (startLiveNotification != null)
            {
                HandleNewStartLiveNotification(startLiveNotification);
            }
            CloseLiveNotification closeLiveNotification = CloseLiveNotification.Convert(message);
            if (closeLiveNotification != null)
            {
                HandleCloseLiveNotification(closeLiveNotification);
            }
            var configNotification = TerminalPushLiveConfigNotification.Convert(message);
            if (configNotification != null)
            {
                HandleTerminalPushLiveConfigNotification(configNotification);
            }
        }


        private void HandleTerminalPushLiveConfigNotification(
            TerminalPushLiveConfigNotification configNotification)
        {
            // The terminal filter runs before the lock is taken, so notifications for other
            // terminals never contend for it.
            if (_terminalId != configNotification.TerminalId) return;
            lock (_operateLocker)
            {
                Logger.WriteLineInfo("Receive TerminalPushLiveConfigNotification");
                _liveVideoPusherManager.PushModeChanged(configNotification.PushLiveMode, configNotification.LiveProtocol);
            }
        }

        private void HandleCloseLiveNotification(CloseLiveNotification closeLiveNotification)
        {
            lock (_operateLocker)
            {
                // A close received while paused is dropped, so the pusher keeps its current state
                // through the pause.
                if (_isPaused)
                {
                    Logger.WriteLineInfo("Receive CloseLiveNotification,but it is paused,so skipped it.");
                    return;
                }
                Logger.WriteLineInfo("Receive CloseLiveNotification");
                _connectionUrl = string.Empty;
                LiveEventArgs liveEventArgs = new LiveEventArgs(false, EnumLiveProtocol.RTMP, EnumLiveDataMode.Normal, null);
                // The close reaches the pusher only when the args report live or the pusher is
                // already pushing; a close received while idle is ignored.
                bool close = liveEventArgs.IsLive || _liveVideoPusherManager.IsPushing;
                if (!close)
                {
                    return;
                }
                _liveVideoPusherManager.LiveStateChanged(liveEventArgs);
            }
        }

        private void HandleNewStartLiveNotification(NewStartLiveNotification startLiveNotification)
        {
            lock (_operateLocker)
            {
                if (_isPaused)
                {
                    Logger.WriteLineInfo("Receive NewStartLiveNotification,but it is paused,so skipped it.");
                    return;
                }
                Logger.WriteLineInfo("Receive NewStartLiveNotification");
                // The start is not filtered by terminal id, unlike the push-config notification.
                _connectionUrl = startLiveNotification.LiveServiceUrl;

                LiveProtocol protocol = startLiveNotification.LiveProtocol;
                LiveDataMode mode = startLiveNotification.PushLiveMode;
                // Uses the mic id and mute flag stored by the last settings call; the result is
                // null when the protocol is neither RTMP nor RTC.
                var data = CreateExtendedData(protocol, startLiveNotification, _micDeviceId, _isMute);
                Logger.WriteLineInfo($"ExtendedData:{data}");
                LiveEventArgs liveEventArgs = new LiveEventArgs(true, protocol, mode, data);
                _liveVideoPusherManager.LiveStateChanged(liveEventArgs);
            }
        }

        /// <summary>
        /// 根据当前直播的状态创建扩展数据
        /// </summary>
        /// <param name="protocol">当前直播协议</param>
        /// <param name="micId">当前语音设备Id</param>
        /// <param name="isMute">是否启用静音</param>
        /// <returns>扩展数据</returns>
        private IExtendedData CreateExtendedData(LiveProtocol protocol, NewStartLiveNotification notification,string micId,bool isMute)
        {
            var channels = notification.PushChannels;
            if (protocol == LiveProtocol.RTMP)
            {
                RtmpExtendedData rtmpData = new RtmpExtendedData(notification.LiveServiceUrl, micId, isMute);
                if (notification.PushLiveMode == LiveDataMode.Normal)
                {
                    rtmpData.IsMergeChannel = true;
                    rtmpData.MergeType = EnumMergeType.PreviewMerge;
                }
                else if (notification.PushLiveMode == LiveDataMode.SideBySide)
                {
                    rtmpData.IsMergeChannel = false;
                    rtmpData.MergeType = EnumMergeType.NoMerge;
                }

                foreach (var channelMessage in channels)
                {
                    // Channels whose Name does not parse as an EnumLiveChannelCategory are
                    // skipped; Enum.TryParse is case-sensitive here and also accepts numeric text.
                    // E.g. with names valid, invalid, valid, two user infos are added.
                    if (!Enum.TryParse<EnumLiveChannelCategory>(channelMessage.Name, out var category)) continue;

                    rtmpData.UserInfos.Add(new RtmpUserInfo(category, channelMessage.Url, channelMessage.Width,
                        channelMessage.Height));
                }

                return rtmpData;
            }

            if (protocol == LiveProtocol.RTC)
            {
                var rtcData = new RtcExtendedData(notification.LiveServiceUrl, micId, isMute);
                // RTC needs the app id and integer room id from the notification in addition to
                // the service URL.
                rtcData.AppId = notification.AppId;
                rtcData.RoomId = notification.IntegerRoomId;
                if (notification.PushLiveMode == LiveDataMode.Normal)
                {
                    rtcData.IsMergeChannel = true;
                    rtcData.MergeType = EnumMergeType.PreviewMerge;
                }
                else if (notification.PushLiveMode == LiveDataMode.SideBySide)
                {
                    rtcData.IsMergeChannel = false;
                    rtcData.MergeType = EnumMergeType.NoMerge;
                }

                foreach (var channelMessage in channels)
                {
                    if (!Enum.TryParse<EnumLiveChannelCategory>(channelMessage.Name, out var category)) continue;

                    // The three trailing numbers are fixed values shared by every RTC channel.
                    rtcData.UserInfos.Add(new RtcUserInfo(category, channelMessage.UserId, channelMessage.UserSign,
                        channelMessage.Width, channelMessage.Height,
                        20, 2000,
                        1000));
                }

                return rtcData;
            }

            return null;
        }

        /// <summary>
        /// <see cref="ILiveVideo.ChangeCameraSettingsForSonopost"/>
        /// </summary>
        public void ChangeCameraSettingsForSonopost(bool showPreviewImage, EnumLiveChannelCategory previewLiveChannel, IEnumerable<CPVideoDeviceInfo> infos, RainbowImageDetectConfig rainbowImageDetectConfig,string micId,bool isMute)
        {
            // Order matters: the device list is committed first, then mute, then preview, so
            // StartPreview sees the updated list in the preview manager.
            lock (_locker)
            {
                bool deviceChanged = false;
                if (_firstCommit)
                {
                    _firstCommit = false;
                    deviceChanged = true;
                }

                // A microphone change counts as a device change and forces a commit even when the
                // camera list is identical.
                if (_micDeviceId != micId)
                {
                    _micDeviceId = micId;
                    deviceChanged = true;
                }
#pragma warning disable S107 // Methods should not have too many parameters
                void ClearCurrentInfos()
#pragma warning restore S107 // Methods should not have too many parameters
                {
                    _currentVideoDeviceInfoList.Clear();
                    _previewManager.UpdateCurrentVideoDeviceInfoList(new List<CPVideoDeviceInfo>());
                }

#pragma warning disable S107 // Methods should not have too many parameters
                // The snapshot stores clones, so later edits to the caller's objects cannot make
                // IsDifferent miss a change; the preview manager receives the caller's objects in
                // a new list.
                void CommitNewInfos()
#pragma warning restore S107 // Methods should not have too many parameters
                {
                    _currentVideoDeviceInfoList.Clear();
                    foreach (var deviceInfo in infos)
                    {
                        CPVideoDeviceInfo info = deviceInfo.Clone() as CPVideoDeviceInfo;
                        _currentVideoDeviceInfoList.Add(info);
                    }
                    _previewManager.UpdateCurrentVideoDeviceInfoList(infos.ToList());
                }

                // Null clears only if the snapshot is non-empty or the change is forced; a
                // different count commits; an equal count falls through to an element-wise
                // compare. E.g. two cameras before and two now, with one changed: the count
                // matches, IsDifferent reports the change and the list is committed.
                if (infos == null)
                {
                    if (_currentVideoDeviceInfoList.Count != 0 || deviceChanged)
                    {
                        ClearCurrentInfos();
                    }
                }
                else if (infos.Count() != _currentVideoDeviceInfoList.Count() || deviceChanged)
                {
                    CommitNewInfos();
                }
                else if (IsDifferent(infos.ToList()) || deviceChanged)
                {
                    CommitNewInfos();
                }

                // Mute is pushed to the pusher only on change; the stored flag also feeds the next
                // start notification.
                if (_isMute != isMute)
                {
                    _isMute = isMute;
                    _liveVideoPusherManager.SetMute(isMute);
                }

                // The preview uses the first device matching the requested channel; null infos or
                // no match leaves info null and stops the preview.
                CPVideoDeviceInfo info = infos?.FirstOrDefault(x => x.Category == previewLiveChannel);

                if (showPreviewImage && info != null)
                {
                    //如果正在预览且相机Id与当前不符时，停止预览
                    if (info.Id != _oldPreviewCameraId && _previewManager.IsPreviewing)
                    {
                        _previewManager.StopPreview(true);
                    }
                    _oldPreviewCameraId = info.Id;
                    _previewManager.StartPreview(info.Id,
                        info.Width, info.Height, info.FrameRate,
                        info.Category);
                }
                else
                {
                    _previewManager.StopPreview(true);
                }

                var updateConfig = false;
                var init = false;

                var updateEnable = false;

                // The first call stores the caller's object itself and applies init, intervals and
                // enable together; later calls compare field by field.
                if (_rainbowImageDetectConfig == null)
                {
                    init = true;
                    updateConfig = true;
                    updateEnable = true;
                    _rainbowImageDetectConfig = rainbowImageDetectConfig;
                }
                else
                {
                    // Only the enable flag triggers start or stop; interval changes only reset the
                    // timing.
                    if (_rainbowImageDetectConfig.IsDetectRainbowImage != rainbowImageDetectConfig.IsDetectRainbowImage)
                    {
                        _rainbowImageDetectConfig.IsDetectRainbowImage = rainbowImageDetectConfig.IsDetectRainbowImage;
                        updateEnable = true;
                    }

                    if (_rainbowImageDetectConfig.BeforeDisableIntervalTime != rainbowImageDetectConfig.BeforeDisableIntervalTime)
                    {
                        _rainbowImageDetectConfig.BeforeDisableIntervalTime = rainbowImageDetectConfig.BeforeDisableIntervalTime;
                        updateConfig = true;
                    }

                    if (_rainbowImageDetectConfig.BeforeEnableIntervalTime != rainbowImageDetectConfig.BeforeEnableIntervalTime)
                    {
                        _rainbowImageDetectConfig.BeforeEnableIntervalTime = rainbowImageDetectConfig.BeforeEnableIntervalTime;
                        updateConfig = true;
                    }

                    if (_rainbowImageDetectConfig.AfterEnableIntervalTime != rainbowImageDetectConfig.AfterEnableIntervalTime)
                    {
                        _rainbowImageDetectConfig.AfterEnableIntervalTime = rainbowImageDetectConfig.AfterEnableIntervalTime;
                        updateConfig = true;
                    }

                    if (_rainbowImageDetectConfig.ScanIntervalTime != rainbowImageDetectConfig.ScanIntervalTime)
                    {
                        _rainbowImageDetectConfig.ScanIntervalTime = rainbowImageDetectConfig.ScanIntervalTime;
                        updateConfig = true;
                    }
                }
                UpdateRainbowImageDetectConfig(updateEnable, init, updateConfig);
            }
        }

        /// <summary>
        /// Steps run in this order: capture cards are initialized, then the intervals set, then
        /// detection started or stopped, so detection begins with the current timing.
        /// </summary>
        private void UpdateRainbowImageDetectConfig(bool updateEnable, bool init, bool updateIntervalTime)
        {
            if (init)
            {
                CrossPlatformHelper.Instance.DriverHelper.InitializeCaptureCard(_rainbowImageDetectConfig.CaptureCardList);
            }
            if (updateIntervalTime)
            {
                RainbowImageDetector.Instance.SetIntervalTime(_rainbowImageDetectConfig.BeforeDisableIntervalTime,
                    _rainbowImageDetectConfig.BeforeEnableIntervalTime, _rainbowImageDetectConfig.AfterEnableIntervalTime, _rainbowImageDetectConfig.ScanIntervalTime);
            }
            if (updateEnable)
            {
                if (_rainbowImageDetectConfig.IsDetectRainbowImage)
                {
                    RainbowImageDetector.Instance.StartDetect();
                }
                else
                {
                    RainbowImageDetector.Instance.StopDetect();
                }
            }
        }

        /// <summary>
        /// Requires infos to have the same count as the snapshot, which the caller has already
        /// checked; items are compared pairwise by their ToString text, so only differences that
        /// ToString shows are detected.
        /// </summary>
        private bool IsDifferent(List<CPVideoDeviceInfo> infos)
        {
#pragma warning disable S127 // "for" loop stop conditions should be invariant
            for (int i = 0; i < infos.Count(); i++)
#pragma warning restore S127 // "for" loop stop conditions should be invariant
            {
                if (infos[i].ToString() != _currentVideoDeviceInfoList[i].ToString())
                {
                    return true;
                }
            }
            return false;
        }

        public List<string> GetBrandList()
        {
            // Brand, model and resolution queries are forwarded unchanged to the pusher manager.
            return _liveVideoPusherManager?.GetBrandList();
        }

        public List<string> GetModelList(string brand)
        {
            return _liveVideoPusherManager?.GetModelList(brand);
        }

        public DeviceRecommandResolution GetRecommandResolution(string brand, string model)
        {
            return _liveVideoPusherManager?.GetRecommandResolution(brand, model);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls no-ops. Detection is stopped through the shared
        /// detector instance before the pusher and preview managers are disposed.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                RainbowImageDetector.Instance.IsPaused -= OnIsPaused;
                RainbowImageDetector.Instance.StopDetect();
                _liveVideoPusherManager.Dispose();
                _previewManager.PreviewImageReceived -= OnPreviewImageReceived;
                _previewManager.Dispose();
                _leaf.MessageArrived -= OnMessageArrived;
                _disposed = true;
            }
        }

        /// <summary>
        /// The flag is set before the managers pause and cleared only after they resume, so it
        /// stays true for the whole transition.
        /// </summary>
        private void OnIsPaused(object sender, bool e)
        {
            lock (_operateLocker)
            {
                Logger.WriteLineInfo($"LiveVideoForSonopost Set IsPaused:{e}");
                if (e)
                {
                    _isPaused = true;
                    _liveVideoPusherManager.SetIsPaused(e);
                    _previewManager.SetIsPaused(e);
                }
                else
                {
                    _liveVideoPusherManager.SetIsPaused(e);
                    _previewManager.SetIsPaused(e);
                    _isPaused = false;
                }
            }
        }

        /// <summary>
        /// <see cref="ILiveVideo"/>
        /// </summary>
        public void Dispose()
        {
            // All cleanup happens in DoDispose, which is guarded against running twice.
            DoDispose();
            GC.SuppressFinalize(this);
        }
    }
}
