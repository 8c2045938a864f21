/*
 * Manages live-video pushing for one terminal by wrapping a single SonopostLiveVideoPusher and
 * deciding which of six RTMP or RTC pusher variants it should use. The construction order matters:
 * the wrapped pusher's state event is hooked first, then factories for each variant are
 * registered, then the server's push config fixes the initial type. When the device list or push
 * mode changes, the type is re-derived, each device's resolution is capped for that type, the
 * channel list is reported to the server, and the running pusher is stopped. Brand, model and
 * recommended-resolution queries each fetch the push-live config from the server again rather than
 * caching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware.Cameras;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.CCR;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// 推流管理
    /// 包含RTMP和RTC两种协议方式的推流
    /// </summary>
    class LiveVideoPusherManager : ILiveVideoPusherManager
    {
        private readonly string _terminalId;

        private readonly string _terminalName;
        private readonly ClientLeaf _leaf;

        /// <summary>
        /// Signalled during disposal; it is set there but never waited on here.
        /// </summary>
        private readonly ManualResetEvent _timingRefreshManualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Guards Dispose so teardown runs once even if both an explicit Dispose and the finalizer
        /// reach it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Drives the choice of pusher variant and also the resolution cap passed to the hardware
        /// detector, so it must be updated before UpdateDeviceResolution runs.
        /// </summary>
        private EnumPusherType _currentPushType;

        /// <summary>
        /// Nulled on disposal, after which every member that uses the null-conditional operator on
        /// it does nothing.
        /// </summary>
        private SonopostLiveVideoPusher _liveVideoPusher;

        /// <summary>
        /// Holds clones of the devices last given to UpdateCurrentVideoDeviceInfoList, so callers
        /// mutating their own list cannot change it. Its count decides between the Merge and Single
        /// variants.
        /// </summary>
        private readonly List<CPVideoDeviceInfo> _currentVideoDeviceInfoList;
        /// <summary>
        /// 是否正在推流
        /// </summary>
        public bool IsPushing => _liveVideoPusher?.IsPushing ?? false;

        /// <summary>
        /// 当前推送类型
        /// </summary>
        public EnumPusherType CurrentPushType => _currentPushType;

        /// <summary>
        /// 推送预览图片事件
        /// </summary>
        public event EventHandler<ImageFrameData> PreviewImageReceived;

        /// <summary>
        /// 推送状态改变
        /// </summary>
        public event EventHandler<PusherState> PusherStateChanged;


        /// <summary>
        /// If the server config names an unknown mode or protocol, SetCurrentPusherType throws and
        /// the exception escapes this constructor.
        /// </summary>
        public LiveVideoPusherManager(string terminalId, string terminalName, ClientLeaf leaf)
        {
            _terminalId = terminalId;
            _terminalName = terminalName;
            _leaf = leaf;
            // This default stays in effect only when the initial config request returns null;
            // otherwise InitCurrentPusherType overwrites it.
            _currentPushType = EnumPusherType.Sonopost_Rtc_Local_Merge;
            _currentVideoDeviceInfoList = new List<CPVideoDeviceInfo>();

            _liveVideoPusher = new SonopostLiveVideoPusher(leaf, terminalId, terminalName);
            // Subscribed before Init so any state change raised while registering or configuring
            // is already forwarded to this manager's listeners.
            _liveVideoPusher.PusherStateChanged += OnPusherStateChanged;
            Init();
        }

        private void Init()
        {
            RegisterPusherCreations();
            InitCurrentPusherType();
        }

        /// <summary>
        /// Registers factories rather than instances, so a pusher is only built when the wrapped
        /// pusher asks for that type, and CrossPlatformHelper.Instance is resolved at that moment.
        /// </summary>
        private void RegisterPusherCreations()
        {
            if (_liveVideoPusher != null)
            {
                _liveVideoPusher.RegisterPusher(EnumPusherType.Sonopost_Rtmp_Local_Merge,
                    () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTMPMergePusher());
                _liveVideoPusher.RegisterPusher(EnumPusherType.Sonopost_Rtmp_Local_Multi,
                    () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTMPMultiPusher());
                _liveVideoPusher.RegisterPusher(EnumPusherType.Sonopost_Rtmp_Local_Single,
                    () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTMPSinglePusher());
                _liveVideoPusher.RegisterPusher(EnumPusherType.Sonopost_Rtc_Local_Merge,
                    () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTCMergePusher());
                _liveVideoPusher.RegisterPusher(EnumPusherType.Sonopost_Rtc_Local_Multi,
                    () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTCMultiPusher());
                _liveVideoPusher.RegisterPusher(EnumPusherType.Sonopost_Rtc_Local_Single,
                    () => CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTCSinglePusher());
            }
        }


        /// <summary>
        /// 直播状态改变
        /// </summary>
        /// <param name="liveEventArgs">直播状态</param>
        public void LiveStateChanged(LiveEventArgs liveEventArgs)
        {
            // The current push type is passed along so the wrapped pusher can act on the variant
            // selected here.
            _liveVideoPusher?.LiveStateChanged(liveEventArgs, _currentPushType);
        }

        /// <summary>
        /// 直播资源类型改变
        /// </summary>
        /// <param name="pushLiveMode">推流模式</param>
        /// <param name="liveProtocol">推流协议</param>
        public void PushModeChanged(LiveDataMode pushLiveMode, LiveProtocol liveProtocol)
        {
            // The type must be set first, because UpdateDeviceResolution caps each device's size
            // against the new type before reporting channels and stopping the pusher.
            SetCurrentPusherType(pushLiveMode,liveProtocol);
            UpdateDeviceResolution(_currentVideoDeviceInfoList);
        }

        //设置当前推流类型
        private void SetCurrentPusherType(LiveDataMode pushLiveMode, LiveProtocol liveProtocol)
        {
            // Merge is downgraded to Single when at most one device is known. For example, with
            // two cached devices, RTC plus Merge gives Sonopost_Rtc_Local_Merge; with one or zero
            // devices it gives Sonopost_Rtc_Local_Single. During construction the list is still
            // empty, so a Merge config always starts as Single.
            if (liveProtocol == LiveProtocol.RTC)
            {
                if (pushLiveMode == LiveDataMode.Merge)
                {
                    if (_currentVideoDeviceInfoList.Count > 1)
                    {
                        _currentPushType = EnumPusherType.Sonopost_Rtc_Local_Merge;
                    }
                    else
                    {
                        _currentPushType = EnumPusherType.Sonopost_Rtc_Local_Single;
                    }
                }
                else if (pushLiveMode == LiveDataMode.Separate)
                {
                    _currentPushType = EnumPusherType.Sonopost_Rtc_Local_Multi;
                }
                else
                {
                    // Any mode other than Merge or Separate, under either protocol, and any
                    // protocol other than RTC or RTMP, throws instead of keeping the previous
                    // type.
                    throw new Exception($"Live Video Pusher Manager SetCurrentPusherType Error:Unknown Pusher Type:{pushLiveMode}|{liveProtocol}");
                }
            }
            else if (liveProtocol == LiveProtocol.RTMP)
            {
                if (pushLiveMode == LiveDataMode.Merge)
                {
                    if (_currentVideoDeviceInfoList.Count > 1)
                    {
                        _currentPushType = EnumPusherType.Sonopost_Rtmp_Local_Merge;
                    }
                    else
                    {
                        _currentPushType = EnumPusherType.Sonopost_Rtmp_Local_Single;
                    }
                }
                else if (pushLiveMode == LiveDataMode.Separate)
                {
                    _currentPushType = EnumPusherType.Sonopost_Rtmp_Local_Multi;
                }
                else
                {
                    throw new Exception($"Live Video Pusher Manager SetCurrentPusherType Error:Unknown Pusher Type:{pushLiveMode}|{liveProtocol}");
                }
            }
            else
            {
                throw new Exception($"Live Video Pusher Manager SetCurrentPusherType Error:Unknown Pusher Type:{pushLiveMode}|{liveProtocol}");
            }
            // Logged only after a successful selection, because each failure path has already
            // thrown.
            Logger.WriteLineInfo($"Live VideoManager Current Push Type:{_currentPushType}");
        }


        /// <summary>
        /// 重启推流
        /// </summary>
        public void RestartPusher()
        {
            // Does nothing once the manager has been disposed, because the pusher reference is
            // then null.
            _liveVideoPusher?.ReStartPusher();
        }

        //推送改变
        private void OnPusherStateChanged(object sender, PusherState e)
        {
            // Re-raised with this manager as the sender so subscribers never see the inner pusher
            // object.
            PusherStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// 设置暂停
        /// </summary>
        /// <param name="isPaused">是否暂停</param>
        public void SetIsPaused(bool isPaused)
        {
            _liveVideoPusher?.SetIsPaused(isPaused);
        }

        /// <summary>
        /// 更新分辨率
        /// </summary>
        /// <param name="videoDeviceInfos">视频设备列表</param>
        private void UpdateDeviceResolution(List<CPVideoDeviceInfo> videoDeviceInfos)
        {
            // Any failure is logged and swallowed, so a bad device or a failed server call leaves
            // the pusher running instead of stopped.
            try
            {
                Logger.WriteLineInfo($"LiveVideo PusherManager UpdateDeviceResoution");
                // Works on clones so capping width and height does not alter the cached device
                // list or the caller's objects.
                List<CPVideoDeviceInfo> tempDeviceInfoList = new List<CPVideoDeviceInfo>();
                if (videoDeviceInfos != null)
                {
                    foreach (CPVideoDeviceInfo deviceInfo in videoDeviceInfos)
                    {
                        CPVideoDeviceInfo tempDeviceInfo = deviceInfo.Clone() as CPVideoDeviceInfo;
                        // Asks the hardware detector for the largest capture size allowed for this
                        // device under the current push type. A null answer keeps the device's own
                        // width and height.
                        CameraCaptureCapability captureCapability = CrossPlatformHelper.Instance
                            .HardwareDetector.GetMaxResolutionUnderTheSpecial(tempDeviceInfo.Id, tempDeviceInfo.Width, tempDeviceInfo.Height, _currentPushType,deviceInfo.Category);
                        if (captureCapability != null)
                        {
                            tempDeviceInfo.Width = captureCapability.Width;
                            tempDeviceInfo.Height = captureCapability.Height;
                        }
                        tempDeviceInfoList.Add(tempDeviceInfo);
                    }
                }
                // A null input still reports an empty channel list to the server.
                UpdateLiveChannelInfos(tempDeviceInfoList);
                // The pusher is stopped after the channel update so that, when pushing resumes,
                // the first frame is encoded as an IDR frame at the new resolution.
                _liveVideoPusher?.StopPusher(); //此时需要停止推送，重新开启推送，首帧进行IDR帧编码
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"UpdateDeviceResoution Error:{ex}");
            }
        }

        /// <summary>
        /// 设置静音
        /// </summary>
        /// <param name="isMute">是否静音</param>
        public void SetMute(bool isMute)
        {
            _liveVideoPusher?.SetMute(isMute);
        }

        /// <summary>
        /// 获取品牌列表
        /// </summary>
        /// <returns>品牌列表</returns>
        public List<string> GetBrandList()
        {
            // Returns an empty list when the config result is null; each config entry adds one
            // brand, so repeated brands appear more than once.
            List<string> brandList = new List<string>();
            using (var getPushLiveConfigRequest = MessagePool.GetMessage<GetPushLiveConfigRequest>())
            {
                getPushLiveConfigRequest.TerminalId = _terminalId;
                var getPushLiveConfigResult = GetPushLiveConfigResult.Convert(_leaf.Send(getPushLiveConfigRequest,10000));
                if (getPushLiveConfigResult != null)
                {
                    foreach (var pushLiveConfig in getPushLiveConfigResult.PushLiveConfigs)
                    {
                        brandList.Add(pushLiveConfig.Brand);
                    }
                }
            }
            return brandList;
        }

        /// <summary>
        /// 获取设备型号列表
        /// </summary>
        /// <param name="brand">品牌</param>
        /// <returns>设备型号列表</returns>
        public List<string> GetModelList(string brand)
        {
            // Blank or whitespace-only brands are rejected before any server request is made.
            if (string.IsNullOrWhiteSpace(brand))
            {
                Logger.WriteLineError("LiveVideoPusherManager GetModelList Error:brand is null");
                return new List<string>();
            }
            List<string> modelList = new List<string>();
            using (var getPushLiveConfigRequest = MessagePool.GetMessage<GetPushLiveConfigRequest>())
            {
                getPushLiveConfigRequest.TerminalId = _terminalId;
                var getPushLiveConfigResult = GetPushLiveConfigResult.Convert(_leaf.Send(getPushLiveConfigRequest, 10000));
                if (getPushLiveConfigResult != null)
                {
                    // Only the first config entry whose brand matches exactly is used, and a
                    // missing entry or a null model list gives an empty result.
                    PushLiveConfigMessage brandPushLiveConfigMessage =
                        getPushLiveConfigResult.PushLiveConfigs.FirstOrDefault(x => x.Brand == brand);
                    if (brandPushLiveConfigMessage != null && brandPushLiveConfigMessage.PushLiveModelConfigs != null)
                    {
                        foreach (var brandPushLiveModelConfigMessage in brandPushLiveConfigMessage.PushLiveModelConfigs)
                        {
                            modelList.Add(brandPushLiveModelConfigMessage.Model);
                        }
                    }
                }
            }
            return modelList;
        }

        /// <summary>
        /// 获取推荐分辨率
        /// </summary>
        /// <param name="brand">品牌</param>
        /// <param name="model">设备型号</param>
        /// <returns>推荐分辨率</returns>
        public DeviceRecommandResolution GetRecommandResolution(string brand, string model)
        {
            try
            {
                // Every failure path, including blank arguments, an unknown brand or model, a null
                // result and a thrown exception, returns null, so callers must check for it.
                if (string.IsNullOrWhiteSpace(brand))
                {
                    Logger.WriteLineError("LiveVideoPusherManager GetRecommandResolution Error:brand is null");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(model))
                {
                    Logger.WriteLineError("LiveVideoPusherManager GetRecommandResolution Error:model is null");
                    return null;
                }
                using (var getPushLiveConfigRequest = MessagePool.GetMessage<GetPushLiveConfigRequest>())
                {
                    getPushLiveConfigRequest.TerminalId = _terminalId;
                    var getPushLiveConfigResult = GetPushLiveConfigResult.Convert(_leaf.Send(getPushLiveConfigRequest,10000));
                    if (getPushLiveConfigResult != null)
                    {
                        PushLiveConfigMessage brandPushLiveConfigMessage =
                            getPushLiveConfigResult.PushLiveConfigs.FirstOrDefault(x => x.Brand == brand);
                        if (brandPushLiveConfigMessage != null && brandPushLiveConfigMessage.PushLiveModelConfigs != null)
                        {
                            PushLiveModelConfigMessage brandPushLiveModelConfigMessage =
                                brandPushLiveConfigMessage.PushLiveModelConfigs.FirstOrDefault(x => x.Model == model);
                            if (brandPushLiveModelConfigMessage != null)
                            {
                                // The second constructor argument is always null here; the width
                                // and height are the server's recommendation for the first
                                // matching model.
                                return new DeviceRecommandResolution(brand,null, model,
                                    brandPushLiveModelConfigMessage.RecommendWidth,
                                    brandPushLiveModelConfigMessage.RecommendHeight);
                            }
                            else
                            {
                                Logger.WriteLineError(
                                    $"LiveVideoPusherManager GetRecommandResolution Error:Model Didn't find RecommandResolution");
                            }
                        }
                        else
                        {
                            Logger.WriteLineError(
                                $"LiveVideoPusherManager GetRecommandResolution Error:Brand Didn't find");
                        }
                    }
                }
                // Reached when the config request returns null, without an error log.
                return null;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveVideoPusherManager GetRecommandResolution Error:{ex}");
                return null;
            }
        }

        //初始化当前推流类型
        private void InitCurrentPusherType()
        {
            // Called only from the constructor; it fixes the initial type from the server's
            // configured mode and protocol.
            using (var getPushLiveConfigRequest = MessagePool.GetMessage<GetPushLiveConfigRequest>())
            {
                getPushLiveConfigRequest.TerminalId = _terminalId;
                var getPushLiveConfigResult = GetPushLiveConfigResult.Convert(_leaf.Send(getPushLiveConfigRequest,10000));
                // When the request returns null, the constructor's default type is left in place.
                if (getPushLiveConfigResult != null)
                {
                    LiveDataMode pushLiveMode = getPushLiveConfigResult.PushLiveMode;
                    LiveProtocol liveProtocol  = getPushLiveConfigResult.LiveProtocol;
                    SetCurrentPusherType(pushLiveMode,liveProtocol);
                }
            }
        }

        //更新直播信息  报文：NewUpdateTerminalMultiRelatedInfo
        private void UpdateLiveChannelInfos(IEnumerable<CPVideoDeviceInfo> infos)
        {
            // The version reported is the one from this assembly's metadata.
            var softwareVersion = Assembly.GetExecutingAssembly().GetName().Version;
            using (NewUpdateTerminalMultiRelatedInfoRequest request =
                MessagePool.GetMessage<NewUpdateTerminalMultiRelatedInfoRequest>())
            {
                request.TerminalName = _terminalName;
                request.Version = softwareVersion.ToString();
                var terminalChannels = new List<TerminalChannelInfoMessage>();
                foreach (CPVideoDeviceInfo info in infos)
                {
                    Logger.WriteLineInfo($"Update Channel Info:{info}");
                    var terminalChannel = new TerminalChannelInfoMessage();
                    terminalChannel.Width = info.Width;
                    terminalChannel.Height = info.Height;
                    // The channel name is the category's enum name, so two devices of the same
                    // category are reported under the same name.
                    terminalChannel.Name = info.Category.ToString();
                    // A channel counts as enabled only when the device is both enabled and
                    // available.
                    terminalChannel.Enable = info.IsEnable && info.IsAvailable;
                    terminalChannel.Fps = info.FrameRate;
                    terminalChannel.Bitrate = info.Bitrate;
                    terminalChannel.Brand = info.Brand;
                    terminalChannel.ModelId = info.ModelId;
                    terminalChannel.Category = info.Category;
                    terminalChannels.Add(terminalChannel);
                }

                request.TerminalChannels = terminalChannels;
                // The outcome only decides which log line is written; a failed update is not
                // retried and raises nothing.
                var result = ResultMessage.Convert(_leaf.Send(request,10000));
                // Builds a log string by concatenating each device's text form, without
                // separators.
                string infosStr = string.Empty;
                if (infos != null)
                {
                    foreach (CPVideoDeviceInfo info in infos)
                    {
                        infosStr += info;
                    }
                }

                // Success means the converted result equals OK.Ok; any other value, including a
                // failed conversion, is logged as a failure.
                if (result == OK.Ok)
                {
                    Logger.WriteLineInfo("UpdateLiveChannelInfos Success! " + infosStr);
                }
                else
                {
                    Logger.WriteLineError("UpdateLiveChannelInfos Fail! " + infosStr);
                }
            }
        }

        /// <summary>
        /// 开始预览
        /// </summary>
        public void StartPreview(EnumLiveChannelCategory category)
        {
            // Preview only works when the active pusher derives from PusherBase; otherwise the
            // call does nothing.
            PusherBase pusherBase = _liveVideoPusher?.LivePusher as PusherBase;
            if (pusherBase != null)
            {
                // The handler is added on each call, so every StartPreview should be matched by a
                // StopPreview.
                pusherBase.PreviewImageReceived += OnPreviewImageReceived;
                pusherBase.StartPreview(category);
            }
        }

        /// <summary>
        /// 停止预览
        /// </summary>
        public void StopPreview()
        {
            // Removes the handler from whatever pusher is active now, which may differ from the
            // one that was started.
            PusherBase pusherBase = _liveVideoPusher?.LivePusher as PusherBase;
            if (pusherBase != null)
            {
                pusherBase.PreviewImageReceived -= OnPreviewImageReceived;
                pusherBase.StopPreview();
            }
        }

        /// <summary>
        /// The original sender, the inner pusher, is passed on unchanged.
        /// </summary>
        private void OnPreviewImageReceived(object sender, ImageFrameData e)
        {
            PreviewImageReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// Disposal runs once; suppressing finalization stops the finalizer from repeating the
        /// teardown.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                DoDispose();
                GC.SuppressFinalize(this);
                _disposed = true;
            }
        }

        /// <summary>
        /// The order matters: preview is stopped while the pusher still exists, and the state
        /// handler is removed before the pusher is disposed so that no events arrive during
        /// teardown.
        /// </summary>
        public void DoDispose()
        {
            _timingRefreshManualResetEvent.Set();
            StopPreview();
            if (_liveVideoPusher != null)
            {
                _liveVideoPusher.PusherStateChanged -= OnPusherStateChanged;
                _liveVideoPusher.Dispose();
                // Clearing the reference makes the later null-conditional calls into no-ops.
                _liveVideoPusher = null;
            }
        }

        /// <summary>
        /// The cache is cleared first, so a null argument leaves it empty and later Merge
        /// selections become Single.
        /// </summary>
        public void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceInfo> infos)
        {
            _currentVideoDeviceInfoList.Clear();
            if (infos != null)
            {
                foreach (CPVideoDeviceInfo info in infos)
                {
                    CPVideoDeviceInfo tempInfo = info.Clone() as CPVideoDeviceInfo;
                    _currentVideoDeviceInfoList.Add(tempInfo);
                }
            }
            // The wrapped pusher gets the caller's original list, while this manager keeps clones.
            _liveVideoPusher.UpdateCurrentVideoDeviceInfoList(infos);
            // Maps the current type back to its mode and protocol and re-applies them so the new
            // device count can switch Merge and Single. For example, Sonopost_Rtc_Local_Single
            // with two new devices becomes Sonopost_Rtc_Local_Merge. Each branch also re-reports
            // channels and stops the pusher.
            if (_currentPushType == EnumPusherType.Sonopost_Rtc_Local_Single ||
                _currentPushType == EnumPusherType.Sonopost_Rtc_Local_Merge)
            {
                PushModeChanged(LiveDataMode.Merge,LiveProtocol.RTC);
            }
            else if (_currentPushType == EnumPusherType.Sonopost_Rtc_Local_Multi)
            {
                PushModeChanged(LiveDataMode.Separate, LiveProtocol.RTC);
            }
            else if (_currentPushType == EnumPusherType.Sonopost_Rtmp_Local_Single ||
                     _currentPushType == EnumPusherType.Sonopost_Rtmp_Local_Merge)
            {
                PushModeChanged(LiveDataMode.Merge,LiveProtocol.RTMP);
            }
            else if (_currentPushType == EnumPusherType.Sonopost_Rtmp_Local_Multi)
            {
                PushModeChanged(LiveDataMode.Separate,LiveProtocol.RTMP);
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~LiveVideoPusherManager()
        {
            Dispose();
        }
    }
    
}
