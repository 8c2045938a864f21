/*
 * Manages local video preview for the Main channel and Channel1 to Channel3, and can keep the Main
 * device capturing as a backfill stream alongside another channel's preview. During a live push it
 * switches previews inside the push manager; otherwise it owns a primary capturer, whose frames go
 * out through PreviewImageReceived, and an extra capturer on the Main device. RealTimeCapture
 * decides the backfill from the shared real-time-capture flag, the preview state and whether
 * pushing is under way; it re-runs after preview starts or stops, on Prepared and when the setting
 * changes. A pusher Stoped event stops everything, and Prepared restores either the preview or the
 * backfill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    ///  多分辨率-视频预览预览管理类.用于直播预览 V2，支持2路+
    /// </summary>
    class PreviewManagerV2 : IPreviewManagerV2, IDisposable
    {

        #region Feild

        /// <summary>
        /// Serializes StartPreview and StopPreview; both call RealTimeCapture while holding it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Holds the settings of the last successful StartPreview, including the source type and
        /// server id picked from its category. It is used to restart the preview and to tell
        /// whether Main is the channel being previewed.
        /// </summary>
        private readonly CPVideoDeviceOutputInfo _currentVideoDeviceInfo;
        /// <summary>
        /// Cloned device list; StartPreview requires the device id to be present here, and
        /// RealTimeCapture takes the Main-category entry as the backfill source.
        /// </summary>
        private readonly List<CPVideoDeviceOutputInfo> _currentVideoDeviceInfoList;
        /// <summary>
        /// Server id given to the Main category in StartPreview.
        /// </summary>
        private readonly string _uniqueId;
        private readonly ILiveVideoPusherManagerV2 _liveVideoPusherManager;

        //是否disposed
        private bool _disposed;

        //采集器
        private ICapturer _capturer;
        //采集器，用于补流
        private ICapturer _extraCapturer;
        //是否正在预览缓存
        private bool _isPreviewingCache;
        //是否暂停预览
        private bool _isPaused;
        //最近进行RealTimeCapture时的设置
        private bool _oldCaptureEnabled;
        #endregion

        #region Property

        /// <summary>
        /// 是否正在本地视频预览
        /// </summary>
        public bool IsPreviewing { get; private set; }

        #endregion

        #region Event

        /// <summary>
        /// 预览的图像帧数据事件，通知调用方
        /// </summary>
        public event EventHandler<ImageFrameData> PreviewImageReceived;

        #endregion

        #region Constructor

        /// <summary>
        /// 构造函数
        /// </summary>
        public PreviewManagerV2(ILiveVideoPusherManagerV2 liveVideoPusherManager, string uniqueId)
        {
            _uniqueId = uniqueId;
            _liveVideoPusherManager = liveVideoPusherManager;

            // These handlers stay attached until DoDispose removes them.
            _liveVideoPusherManager.PusherStateChanged += OnPusherStateChanged;
            _liveVideoPusherManager.PreviewImageReceived += OnPreviewImageReceived;

            _currentVideoDeviceInfo = new CPVideoDeviceOutputInfo();
            _currentVideoDeviceInfoList = new List<CPVideoDeviceOutputInfo>();
        }

        /// <summary>
        /// 摄像头设备列表信息更新。
        /// </summary>
        /// <param name="infos">设备列表</param>
        public void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceOutputInfo> infos)
        {
            _currentVideoDeviceInfoList.Clear();
            if (infos != null)
            {
                foreach (var info in infos)
                {
                    // Entries are cloned; a null list leaves the copy empty and is passed on to
                    // the push manager unchanged.
                    var cloneObj = info.Clone() as CPVideoDeviceOutputInfo;
                    _currentVideoDeviceInfoList.Add(cloneObj);
                }
            }
            _liveVideoPusherManager.UpdateCurrentVideoDeviceInfoList(infos);
        }

        /// <summary>
        /// 推流状态改变事件
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">状态</param>
        private void OnPusherStateChanged(object sender, PusherState e)
        {
            if (e == PusherState.Stoped)
            {
                // Stoped saves whether a preview was running, then stops with true, which also
                // shuts the backfill capturer; no backfill is tried on this path.
                _isPreviewingCache = IsPreviewing;
                StopPreview(true);
            }
            else if (e == PusherState.Prepared)
            {
                if (_isPreviewingCache)
                {
                    // The restart uses the stored device, output size and category with a fixed
                    // rate argument of 20; StartPreview then runs RealTimeCapture itself.
                    StartPreview(_currentVideoDeviceInfo.VideoDeviceId, _currentVideoDeviceInfo.OutputWidth, _currentVideoDeviceInfo.OutputHeight, 20, _currentVideoDeviceInfo.Category);
                }
                else//预览恢复时，判断采集类型是否改变
                {

                    // With no preview to restore, only the backfill is re-evaluated, for example
                    // to restart the Main capture that a Stoped event shut down.
                    RealTimeCapture();
                }
            }
        }

        /// <summary>
        /// 用于开启预览
        /// </summary>
        /// <param name="deviceId">开启预览的设备Id</param>
        /// <param name="width">采集的图像的宽度</param>
        /// <param name="height">采集的图像的高度</param>
        /// <param name="frameRate">采集图像时的帧率</param>
        /// <param name="category">直播类型</param>
        public void StartPreview(string deviceId, int width, int height, int frameRate, EnumLiveChannelCategory category)
        {
            lock (_locker)
            {
                // There is no pause check here, and a device missing from the list ends the call
                // below before any state changes.
                if (IsPreviewing || string.IsNullOrEmpty(deviceId))
                {
                    return; //已经处于预览状态或deivcdId为空不往下进行
                }

                Logger.WriteLineInfo("Start Preview:" + deviceId);
                // Any device with a matching id counts; there is no enabled or available check.
                var tempDevice = _currentVideoDeviceInfoList.FirstOrDefault(d => d.VideoDeviceId == deviceId);
                if (tempDevice == null)
                {
                    Logger.WriteLineInfo("PreviewManagerV2 Start Preview Failed:DeviceId " + deviceId + " is not exist");
                    return;
                }
                if (_liveVideoPusherManager.IsPushing && tempDevice != null)//直播中变更预览
                {
                    // During a push, the push manager restarts its preview for the device's stored
                    // category, not for the category argument.
                    _liveVideoPusherManager.StopPreview();
                    _liveVideoPusherManager.StartPreview(tempDevice.Category);
                }
                else //未直播，手动获取图像
                {
                    if (category == EnumLiveChannelCategory.Main)//主路
                    {
                        // When Main becomes the previewed channel, the primary capturer already
                        // covers the Main device, so the backfill capturer is closed first.
                        StopExtraCapturer();
                    }

                    // Stopping before starting keeps at most one primary capturer alive.
                    StopCapturer();//先停止采集
                    StartCapturer(deviceId, width, height, category);
                }

                //设置当前视频设备信息
                _currentVideoDeviceInfo.VideoDeviceId = deviceId;
                _currentVideoDeviceInfo.OutputWidth = width;
                _currentVideoDeviceInfo.OutputHeight = height;
                _currentVideoDeviceInfo.Category = category;
                // Main reports its source as screen plus camera under the unique id, and Channel1
                // to Channel3 report a single camera under Camera1 to Camera3; any other category
                // keeps the source type and server id from the previous start.
                switch (category)
                {
                    case EnumLiveChannelCategory.Main:
                        _currentVideoDeviceInfo.VideoDeviceSourceType = EnumVideoDeviceSourceType.MainScreenAndCamera;
                        _currentVideoDeviceInfo.IdForServer = _uniqueId;
                        break;
                    case EnumLiveChannelCategory.Channel1:
                        _currentVideoDeviceInfo.VideoDeviceSourceType = EnumVideoDeviceSourceType.SingleCamera;
                        _currentVideoDeviceInfo.IdForServer = "Camera1";
                        break;
                    case EnumLiveChannelCategory.Channel2:
                        _currentVideoDeviceInfo.VideoDeviceSourceType = EnumVideoDeviceSourceType.SingleCamera;
                        _currentVideoDeviceInfo.IdForServer = "Camera2";
                        break;
                    case EnumLiveChannelCategory.Channel3:
                        _currentVideoDeviceInfo.VideoDeviceSourceType = EnumVideoDeviceSourceType.SingleCamera;
                        _currentVideoDeviceInfo.IdForServer = "Camera3";
                        break;
                }

                IsPreviewing = true;
                LiveVideoStatusChecker.Instance.IsPreviewing = true;
                // This runs after IsPreviewing and the category are updated, because
                // RealTimeCapture reads both.
                RealTimeCapture();//尝试补流
            }
        }

        /// <summary>
        /// 停止本地视频预览
        /// </summary>
        /// <param name="closeAll">是否关闭所有采集器</param>
        public void StopPreview(bool closeAll)
        {
            lock (_locker)
            {
                // With true, the backfill capturer is stopped even if no preview is running; with
                // false it stays and may be restarted below.
                if (closeAll)
                {
                    //全部关闭，需关闭补流器
                    StopExtraCapturer();
                }
                if (IsPreviewing)
                {
                    Logger.WriteLineInfo("Stop Preview");
                    if (_liveVideoPusherManager.IsPushing)
                    {
                        _liveVideoPusherManager.StopPreview();
                    }

                    StopCapturer();//停止采集
                    IsPreviewing = false;
                    LiveVideoStatusChecker.Instance.IsPreviewing = false;
                    // After a partial stop, RealTimeCapture sees IsPreviewing false and may start
                    // the Main backfill, for example when real-time capture is on and no push is
                    // running.
                    if (!closeAll)
                    {
                        RealTimeCapture();//尝试补流
                    }
                }
            }
        }
        /// <summary>
        /// 预览器收到图像事件
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">数据</param>
        private void OnPreviewImageReceived(object sender, ImageFrameData e)
        {
            // Frames from the push manager and the primary capturer are re-raised with this
            // manager as sender; the backfill capturer has no handler attached, so its frames do
            // not arrive here.
            PreviewImageReceived?.Invoke(this, e);
        }
        #endregion
        #region IDisposable和析构
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // _disposed stops repeated disposal, and SuppressFinalize keeps the finalizer from
            // disposing again after an explicit call.
            if (!_disposed)
            {
                DoDispose();
                GC.SuppressFinalize(this);
                _disposed = true;
            }
        }

        /// <summary>
        /// 实际资源释放方法
        /// </summary>
        public void DoDispose()
        {
            // All capturers are closed before the handlers are removed, so no pusher event can
            // restart capture afterwards; calling DoDispose directly does not set _disposed.
            StopPreview(true);
            _liveVideoPusherManager.PusherStateChanged -= OnPusherStateChanged;
            _liveVideoPusherManager.PreviewImageReceived -= OnPreviewImageReceived;
        }
        /// <summary>
        /// 设置是否暂停预览
        /// </summary>
        /// <param name="isPaused">是否暂停</param>
        public void SetIsPaused(bool isPaused)
        {
            Logger.WriteLineInfo($"Preview ManagerV2 Set IsPaused:{isPaused}");
            _isPaused = isPaused;
            if (isPaused)
            {
                // Pausing stops both the primary capturer and the backfill capturer.
                StopPreview(true);
            }
            else
            {
                // Resuming replays the Prepared branch, which restores the saved preview if one
                // was running and otherwise re-evaluates the backfill.
                OnPusherStateChanged(this, PusherState.Prepared);
            }
        }
        /// <summary>
        /// 根据用户设置和预览设备情况更改实时采集状态
        /// </summary>
        public void ChangeRealTimeCaptureSetting(bool isStart)
        {
            try
            {
                // Only a change from the last value triggers a re-run, and the first call with
                // false does nothing because the field starts false. The backfill decision itself
                // reads LiveVideoStatusChecker.Instance.IsRealTimeCapturing, not isStart.
                if (_oldCaptureEnabled != isStart)
                {
                    _oldCaptureEnabled = isStart;
                    RealTimeCapture();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so this method never throws to its caller.
                Logger.WriteLineError($"PreviewManager ChangeRealTimeCaptureSetting {isStart} Error:{ex}");
            }
        }
        /// <summary>
        /// 用于补流的实时采集。当前预览通道不是1/2/3时，开启补流器Channel1，如果Channel1存在，则停止采集或推流补流
        /// </summary>
        private void RealTimeCapture()
        {
            // The shared flag picks the branch, then IsPreviewing, the current category and
            // IsPushing pick the action; when Main itself is being previewed, neither branch
            // changes anything.
            if (LiveVideoStatusChecker.Instance.IsRealTimeCapturing)
            {
                // The Main-category device in the list is the backfill source; if there is none,
                // the backfill is stopped.
                var ch1Device = _currentVideoDeviceInfoList.FirstOrDefault(x => x.Category == EnumLiveChannelCategory.Main);
                if (ch1Device != null)
                {
                    if (IsPreviewing)//预览中且启用实时采集
                    {
                        if (_currentVideoDeviceInfo.Category != EnumLiveChannelCategory.Main)//未切换Channel1预览
                        {
                            if (_liveVideoPusherManager.IsPushing)//直播中，推流补流
                            {
                                // The push manager is told to preview Main and then the current
                                // channel, so both streams run.
                                _liveVideoPusherManager.StartOnlyPreview(EnumLiveChannelCategory.Main);
                                _liveVideoPusherManager.StartOnlyPreview(_currentVideoDeviceInfo.Category);
                            }
                            else//截图补流
                            {
                                // Without a push, the backfill capturer is recreated from scratch
                                // on the Main device.
                                StopExtraCapturer();
                                StartExtraCapturer(ch1Device);
                            }
                        }
                    }
                    else//预览关闭且启用实时采集
                    {
                        // With no preview running, only the Main stream is needed: through the
                        // push manager when pushing, otherwise through the backfill capturer.
                        if (_liveVideoPusherManager.IsPushing)//直播中，推流补流
                        {
                            _liveVideoPusherManager.StartOnlyPreview(EnumLiveChannelCategory.Main);
                        }
                        else//截图补流
                        {
                            StopExtraCapturer();
                            StartExtraCapturer(ch1Device);
                        }
                    }
                }
                else
                {
                    StopExtraCapturer();//预览设备不存在，直接停止补流
                }
            }
            else//未启用实时采集，直接停止补流，不改变Channel1的预览状态
            {
                // With real-time capture off, any backfill is removed: during a push by restarting
                // the push manager's preview for the current channel alone, otherwise by closing
                // the backfill capturer.
                if (IsPreviewing)//正在预览
                {
                    if (_currentVideoDeviceInfo.Category != EnumLiveChannelCategory.Main)//当前通道不是Channel1
                    {
                        if (_liveVideoPusherManager.IsPushing)//直播中
                        {
                            _liveVideoPusherManager.StopPreview();
                            _liveVideoPusherManager.StartPreview(_currentVideoDeviceInfo.Category);//推流预览恢复切换
                        }
                        else//非直播中
                        {
                            StopExtraCapturer();//关掉补流
                        }
                    }
                }
                else
                {
                    if (_liveVideoPusherManager.IsPushing)//直播中
                    {
                        _liveVideoPusherManager.StopPreview();//停止Channel1预览
                    }
                    else
                    {
                        StopExtraCapturer();//关掉补流
                    }
                }
            }
        }
        private void StartCapturer(string deviceId, int width, int height, EnumLiveChannelCategory category)
        {
            // Capture runs at 20 fps for Main and 15 otherwise, with output size equal to capture
            // size; callers stop any existing capturer first because this overwrites the field.
            _capturer = CrossPlatformHelper.Instance.CapturerCreator.CreateCapturer(deviceId, width, height, category == EnumLiveChannelCategory.Main ? 20 : 15, category, width, height);
            _capturer.ImageFrameReceived += OnPreviewImageReceived;
            _capturer.StartCapture();
        }
        private void StopCapturer()
        {
            if (_capturer != null)
            {
                _capturer.ImageFrameReceived -= OnPreviewImageReceived;
                _capturer.StopCapture();
                _capturer.Dispose();
                _capturer = null;
            }
        }
        private void StartExtraCapturer(CPVideoDeviceOutputInfo mainDevice)
        {
            // Uses the Main device's own output size, and because the source has the Main category
            // the rate is 20 fps; no frame handler is attached.
            _extraCapturer = CrossPlatformHelper.Instance.CapturerCreator.CreateCapturer(mainDevice.VideoDeviceId, mainDevice.OutputWidth, mainDevice.OutputHeight, mainDevice.Category == EnumLiveChannelCategory.Main ? 20 : 15, mainDevice.Category, mainDevice.OutputWidth, mainDevice.OutputHeight);
            _extraCapturer.StartCapture();
        }

        private void StopExtraCapturer()
        {
            if (_extraCapturer != null)
            {
                _extraCapturer.StopCapture();
                _extraCapturer.Dispose();
                _extraCapturer = null;
            }
        }
        /// <summary>
        /// 析构函数
        /// </summary>
        ~PreviewManagerV2()
        {
            // Finalization takes the same Dispose path.
            Dispose();
        }
        #endregion
    }
}
