/*
 * Second internal pusher contract, built around CPVideoDeviceOutputInfo device lists instead of
 * CPVideoDeviceInfo. It has no CurrentPushType or PushModeChanged. It adds a heart-rate keeper,
 * switching the microphone on its own, a speed test, preview-only start, and its own
 * LiveVideoNotification event. The pusher still reports readiness through PusherStateChanged, and
 * live state is fed in through LiveStateChanged.
 */
using System;
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    internal interface ILiveVideoPusherManagerV2 : IPreview
    {

        List<string> GetBrandList();

        List<string> GetModelList(string brand);

        DeviceRecommandResolution GetRecommandResolution(string brand, string model);

        event EventHandler<PusherState> PusherStateChanged;
        /// <summary>
        /// 获得当前推流摄像头和麦克风信息
        /// </summary>
        void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceOutputInfo> infos);


        /// <summary>
        /// 是否开始推流
        /// </summary>
        bool IsPushing { get; }


        /// <summary>
        /// 重新开始推流
        /// </summary>
        void RestartPusher();

        void LiveStateChanged(LiveEventArgs liveEventArgs);

        event EventHandler<LiveNotificationArgs> LiveVideoNotification;

        /// <summary>
        /// 直播期间更改会诊码，只用于切换演示场次
        /// </summary>
        /// <param name="consultationCode"></param>
        void ChangeHeartRateCode(string consultationCode);


        /// <summary>
        /// 开始补时
        /// </summary>
        /// <param name="heartRateCode">直播码</param>
        /// <param name="interval">补时器时间间隔(单位/毫秒)</param>
        /// <param name="heartRateType">会话类型</param>
        void StartHeartRateKeeper(string heartRateCode, int interval,
            EnumHeartRateType heartRateType);
        /// <summary>
        /// 停止补时
        /// </summary>
        void StopHeartRateKeeper();

        void SetMute(bool isMute);

        /// <summary>
        /// Switches only the microphone, unlike UpdateCurrentVideoDeviceInfoList, which replaces
        /// the whole device list.
        /// </summary>
        void SwitchMic(string micId);

        void SetIsPaused(bool isPaused);
        bool StartSpeedTest();

        /// <summary>
        /// Takes a channel category but no device list, so the devices must come from an earlier
        /// UpdateCurrentVideoDeviceInfoList call.
        /// </summary>
        void StartOnlyPreview(EnumLiveChannelCategory category);
    }
}
