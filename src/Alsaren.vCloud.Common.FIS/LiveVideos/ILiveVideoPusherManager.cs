/*
 * Internal contract for the component that pushes the live stream and also serves previews through
 * IPreview. The owner reports the current devices, mute, pause, push mode and live state to it.
 * PusherStateChanged reports whether pushing is prepared, and IsPushing and CurrentPushType can be
 * read at any time.
 */
using System;
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    internal interface ILiveVideoPusherManager : IPreview
    {

        List<string> GetBrandList();

        List<string> GetModelList(string brand);

        DeviceRecommandResolution GetRecommandResolution(string brand, string model);

        /// <summary>
        /// PusherState.Stoped has the same value as Preparing, so a handler cannot tell a stopped
        /// pusher from one that is still preparing.
        /// </summary>
        event EventHandler<PusherState> PusherStateChanged;
        /// <summary>
        /// 当前推流类型
        /// </summary>
        EnumPusherType CurrentPushType { get; }
        /// <summary>
        /// 获得当前推流摄像头和麦克风信息
        /// </summary>
        void UpdateCurrentVideoDeviceInfoList(List<CPVideoDeviceInfo> infos);


        /// <summary>
        /// 是否开始推流
        /// </summary>
        bool IsPushing { get; }


        /// <summary>
        /// 重新开始推流
        /// </summary>
        void RestartPusher();

        void SetIsPaused(bool isPaused);

        void SetMute(bool isMute);

        /// <summary>
        /// The data mode and the protocol arrive together in one call, so a protocol change is
        /// always paired with a mode value.
        /// </summary>
        void PushModeChanged(LiveDataMode pushLiveMode, LiveProtocol liveProtocol);

        void LiveStateChanged(LiveEventArgs liveEventArgs);
    }
}
