/*
 * Drives a single local video preview. During a live push it asks the push manager to switch its
 * own preview; otherwise it creates a local capturer and relays that capturer's frames. Frames
 * from both the push manager and the capturer reach callers through PreviewImageReceived. The push
 * manager's state events stop the preview when pushing stops and, if a preview was running,
 * restart it with the last stored device settings once the pusher is Prepared again. Pausing stops
 * the preview but remembers the wish to preview, and resuming replays the Prepared path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// 多分辨率-视频预览预览管理类.用于直播预览
    /// </summary>
    class PreviewManager : IPreviewManager, IDisposable
    {

        #region Feild

        /// <summary>
        /// Serializes StartPreview and StopPreview so the preview flag, the capturer and the stored
        /// device info change together.
        /// </summary>
        private readonly object _locker = new object();
        private readonly ILiveVideoPusherManager _liveVideoPushManager;
        /// <summary>
        /// Private copies of the device list; StartPreview looks up the requested device here to
        /// decide whether the push manager can switch to it.
        /// </summary>
        private readonly List<CPVideoDeviceInfo> _currentVideoDeviceInfoList;
        /// <summary>
        /// Holds the settings of the last successful StartPreview, which are reused to restart the
        /// preview after the pusher becomes Prepared or pausing ends.
        /// </summary>
        private readonly CPVideoDeviceInfo _currentVideoDeviceInfo;

        //是否disposed
        private bool _disposed;

        //采集器
        private ICapturer _capturer;
        //是否正在预览缓存
        private bool _isPreviewingCache;
        //是否暂停预览
        private bool _isPaused;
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
        public PreviewManager(ILiveVideoPusherManager liveVideoPushManager)
        {
            _liveVideoPushManager = liveVideoPushManager;

            // These handlers stay attached for the life of the instance until DoDispose removes
            // them.
            _liveVideoPushManager.PusherStateChanged += OnPusherStateChanged;
            _liveVideoPushManager.PreviewImageReceived += OnPreviewImageReceived;

            _currentVideoDeviceInfo = new CPVideoDeviceInfo();
            _currentVideoDeviceInfoList = new List<CPVideoDeviceInfo>();
        }

        /// <summary>
        /// 摄像头设备列表信息更新。
        /// </summary>
        /// <param name="infos">设备列表</param>
        public void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceInfo> infos)
        {
            // Each entry is cloned, so later changes to the caller's objects do not affect lookups
            // here. A null list just leaves the copy empty, and the original list, null included,
            // is still passed on to the push manager.
            _currentVideoDeviceInfoList.Clear();
            if (infos != null)
            {
                foreach (var info in infos)
                {
                    var cloneObj = info.Clone() as CPVideoDeviceInfo;
                    _currentVideoDeviceInfoList.Add(cloneObj);
                }
            }
            _liveVideoPushManager?.UpdateCurrentVideoDeviceInfoList(infos);
        }

        /// <summary>
        /// 推流状态改变事件
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">状态</param>
        private void OnPusherStateChanged(object sender, PusherState e)
        {
            // Stoped saves whether a preview was running and then stops with false, which keeps
            // that saved flag; a later Prepared restarts the preview only if the flag is set.
            if (e == PusherState.Stoped)
            {
                _isPreviewingCache = IsPreviewing;
                StopPreview(false);
            }
            else if (e == PusherState.Prepared && _isPreviewingCache)
            {
                // Restarts with the stored id, size, frame rate and category; StartPreview returns
                // at once if still paused or already previewing.
                StartPreview(_currentVideoDeviceInfo.Id, _currentVideoDeviceInfo.Width, _currentVideoDeviceInfo.Height, _currentVideoDeviceInfo.FrameRate, _currentVideoDeviceInfo.Category);
            }
        }

        /// <summary>
        /// 设置是否暂停预览
        /// </summary>
        /// <param name="isPaused">是否暂停</param>
        public void SetIsPaused(bool isPaused)
        {
            Logger.WriteLineInfo($"Preview Manager Set IsPaused:{isPaused}");
            _isPaused = isPaused;
            if (isPaused)
            {
                // Stopping with false keeps the saved wish to preview, so unpausing can bring it
                // back.
                StopPreview(false);
            }
            else
            {
                // Resuming goes through the Prepared branch, which restarts the preview only when
                // _isPreviewingCache is set.
                OnPusherStateChanged(this, PusherState.Prepared);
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
                // While paused nothing starts and only the wish is remembered; the parameters of
                // this call are not stored, so the later restart uses those of the last successful
                // start.
                if (_isPaused)
                {
                    Logger.WriteLineInfo("Preview Manager is Paused,Start Preview later");
                    _isPreviewingCache = true;
                    return;
                }
                if (IsPreviewing || string.IsNullOrEmpty(deviceId))
                {
                    return; //已经处于预览状态或deivcdId为空不往下进行
                }

                Logger.WriteLineInfo("Start Preview:" + deviceId);
                // Only an enabled and available device from the cloned list counts; if none
                // matches, the local capturer path is taken even during a live push.
                var tempDevice = _currentVideoDeviceInfoList.FirstOrDefault(d => d.IsEnable && d.IsAvailable && d.Id == deviceId);
                if (_liveVideoPushManager.IsPushing && tempDevice != null)//直播中变更预览
                {
                    // The push manager's preview is restarted for the device's stored category
                    // rather than for the category argument.
                    _liveVideoPushManager.StopPreview();
                    _liveVideoPushManager.StartPreview(tempDevice.Category);
                }
                else //未直播，手动获取图像
                {
                    // An existing capturer is unhooked, stopped and disposed before a new one is
                    // made, so only one capturer feeds frames at a time.
                    if (_capturer != null)
                    {
                        _capturer.ImageFrameReceived -= OnPreviewImageReceived;
                        _capturer.StopCapture();
                        _capturer.Dispose();
                        _capturer = null;
                    }
                    // Capture runs at 20 fps for the Main category and 15 otherwise, independent
                    // of frameRate, which is only stored below; the output size equals the capture
                    // size.
                    _capturer = CrossPlatformHelper.Instance.CapturerCreator.CreateCapturer(deviceId, width, height, category == EnumLiveChannelCategory.Main ? 20 : 15, category, width, height);
                    _capturer.ImageFrameReceived += OnPreviewImageReceived;
                    _capturer.StartCapture();
                }

                //设置当前视频设备信息
                _currentVideoDeviceInfo.Id = deviceId;
                _currentVideoDeviceInfo.Width = width;
                _currentVideoDeviceInfo.Height = height;
                _currentVideoDeviceInfo.FrameRate = frameRate;
                _currentVideoDeviceInfo.Category = category;

                // The preview flag is mirrored into the shared LiveVideoStatusChecker, so other
                // code sees the same state.
                IsPreviewing = true;
                LiveVideoStatusChecker.Instance.IsPreviewing = true;
            }
        }

        /// <summary>
        /// 停止本地视频预览
        /// </summary>
        public void StopPreview(bool setPreviewCacheFalse)
        {
            lock (_locker)
            {
                // Passing true also forgets the saved wish to preview, so a later Prepared event
                // or unpause does not restart it.
                if (setPreviewCacheFalse)
                {
                    _isPreviewingCache = false;
                }
                // When no preview is running, the call only updates the saved flag, so repeated
                // stops change nothing else.
                if (IsPreviewing)
                {
                    Logger.WriteLineInfo("Stop Preview");
                    // The pusher's preview is stopped only during a live push; the local capturer,
                    // if any, is torn down in either case.
                    if (_liveVideoPushManager.IsPushing)
                    {
                        _liveVideoPushManager.StopPreview();
                    }

                    if (_capturer != null)
                    {
                        _capturer.ImageFrameReceived -= OnPreviewImageReceived;
                        _capturer.StopCapture();
                        _capturer.Dispose();
                        _capturer = null;
                    }
                    IsPreviewing = false;
                    LiveVideoStatusChecker.Instance.IsPreviewing = false;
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
            // Frames are re-raised with this manager as sender, whichever source produced them.
            PreviewImageReceived?.Invoke(this, e);
        }

        #endregion

        #region IDisposable和析构
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // _disposed makes a second Dispose do nothing, and SuppressFinalize keeps the
            // finalizer from running after an explicit call.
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
            // Stopping with true clears the saved wish to preview before the pusher handlers are
            // removed, so no restart follows; calling DoDispose directly does not set _disposed.
            StopPreview(true);
            _liveVideoPushManager.PusherStateChanged -= OnPusherStateChanged;
            _liveVideoPushManager.PreviewImageReceived -= OnPreviewImageReceived;
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~PreviewManager()
        {
            // The finalizer takes the same Dispose path, which stops the preview and unsubscribes
            // from the push manager.
            Dispose();
        }
        #endregion
    }
}
