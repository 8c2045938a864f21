/*
 * Checks end to end that a live ultrasound stream can be pushed for the Sonopost variant, and
 * returns a result that is skipped, failed or done. Execute runs the steps in a fixed order, each
 * bounded by TimeoutExecute. It first asks the server which live protocol it uses and stores it in
 * _liveProtocol. Depending on that protocol, it then fetches either an RTMP test URL or an RTC
 * room signature into _extendedData, starts a real pusher on a capture device and waits for
 * OnChannelStateChanged to signal _resetEvent. The steps share these fields, so they must run in
 * this order, and the first failing step ends the test with its own code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Alsaren.FIS.TRTCClient.Common;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;
using vCloud.Server.ServerProtocol.Live;

namespace Alsaren.vCloud.Common.FIS.Test
{
    /// <summary>
    /// LiveUsService测试
    /// 专门用于适配食道镜
    /// </summary>
    public class LiveUsServiceTestForSonopost : VCloudTestItem
    {

        /// <summary>
        /// Set by CheckIsPublicNetwork; Execute branches on it to choose the RTMP or TRTC check,
        /// and any other value fails with (311).
        /// </summary>
        private LiveProtocol _liveProtocol;

        /// <summary>
        /// Push parameters built by CheckLiveServiceUrlAvailable or CheckRtcAvailable and consumed
        /// by CheckLiveVideoTransmission, which also rewrites the first user's width and height.
        /// </summary>
        private IExtendedData _extendedData = null;
        /// <summary>
        /// 是否启用了服务
        /// 直播服务所需的
        /// </summary>
        public bool IsEnable
        {
            get
            {
                return VCloudServiceTest.EnableLiveUsService;
            }
        }

        /// <summary>
        /// Message keys passed into results: Error1 marks the skipped case, Error2 the protocol and
        /// setup failures, and Error3 the failed transmission.
        /// </summary>
        private readonly string _liveUsServiceTestError1 = "LiveUsServiceTestError1";

        private readonly string _liveUsServiceTestError2 = "LiveUsServiceTestError2";

        private readonly string _liveUsServiceTestError3 = "LiveUsServiceTestError3";

        /// <summary>
        /// Starts unsignalled; being auto-reset, one Set releases a single WaitOne and the event
        /// then returns to unsignalled.
        /// </summary>
        private readonly AutoResetEvent _resetEvent = new AutoResetEvent(false);

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="vCloudServiceTest"></param>
        public LiveUsServiceTestForSonopost(VCloudServiceTest vCloudServiceTest) : base("LiveUsService", vCloudServiceTest)
        {

        }

        /// <summary>
        /// 执行具体检测
        /// </summary>
        /// <returns></returns>
        public override VCloudServiceTestResult Execute()
        {
            // A disabled service yields CanSkipped with code (301) rather than a failure, and no
            // server request is made.
            if (!IsEnable)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.CanSkipped, _liveUsServiceTestError1, "(301)");
            }
            //获取直播协议
            var result = TimeoutExecute(CheckIsPublicNetwork, 5000);
            // The protocol lookup is given 5000 ms here, while its inner Send is allowed 10000 ms.
            if (result == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(302)");
            }
            else if (result == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(308)");
            }
            // Cleared before the protocol check so that parameters left from an earlier run on
            // this instance cannot satisfy the (312) check below.
            _extendedData = null;
            if (_liveProtocol == LiveProtocol.RTMP)
            {
                //测试服务端是否支持直播服务
                result = TimeoutExecute(CheckLiveServiceUrlAvailable, 5000);
                if (result == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(305)");
                }
                else if (result == VCloudSubItemTestStatus.Failed)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(306)");
                }
            }
            else if (_liveProtocol == LiveProtocol.TRTC)
            {
                //测试RTC服务是否可用
                result = TimeoutExecute(CheckRtcAvailable, 5000);
                if (result == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(309)");
                }
                else if (result == VCloudSubItemTestStatus.Failed)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(310)");
                }
            }
            else
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(311)");
            }
            
            // Catches a protocol check that reported success without storing push parameters.
            if (_extendedData == null)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(312)");
            }
            // The 15000 ms bound has to cover pusher startup plus the 10000 ms wait on _resetEvent
            // inside CheckLiveVideoTransmission.
            result = TimeoutExecute(CheckLiveVideoTransmission, 15000);
            if(result == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(313)");
            }
            else if (result == VCloudSubItemTestStatus.Failed)
            {
                // Unlike every other failure, a failed transmission carries an empty code.
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError3, "");
            }
            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone, null, null);
        }

        /// <summary>
        /// 检测直播画面是否可以传输
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus CheckLiveVideoTransmission()
        {
            ILiveVideoPusherForSonopost pusherForSonopost = null;
            try
            {
                // If a live push is already running, success is returned without opening the
                // capture device or starting a second pusher.
                if (LiveVideoStatusChecker.Instance.IsPushing)
                {
                    return VCloudSubItemTestStatus.Successful;
                }
                // Only the first video capture device is tested; with none present the check
                // fails.
                var hardwareInfo = CrossPlatformHelper.Instance.HardwareDetector.GetHardwareList(EnumHardwareType.VideoCapture).FirstOrDefault();
                if (hardwareInfo == null)
                {
                    return VCloudSubItemTestStatus.Failed;
                }
                // The device descriptor is fixed at 640x480 and 24 fps, whatever capability is
                // chosen below.
                var deviceInfo = new CPVideoDeviceInfo
                {
                    Category = EnumLiveChannelCategory.Main,
                    Id = hardwareInfo.Id,
                    Name = hardwareInfo.Name,
                    Width = 640,
                    Height = 480,
                    FrameRate = 24,
                    IsAvailable = true,
                    IsEnable = true
                };
                CameraCaptureCapability capability = null;
                // Capability choice: an exact match for the size requested in the first user info,
                // else 640x480, else the device's first capability. For example, a request of
                // 1280x720 against a camera offering 1920x1080 and 640x480 picks 640x480.
                if (_extendedData is RtmpExtendedData rtmpExtendedData)
                {
                    //若视频数据采集能力可以覆盖服务端设置的采集视频格式， 则以采集视频格式为主 否则就修改为640*480
                    var item = hardwareInfo.Capabilities.FirstOrDefault(x => x.Width == rtmpExtendedData.UserInfos.FirstOrDefault().Width && x.Height == rtmpExtendedData.UserInfos.FirstOrDefault().Height);
                    if (item == null)
                    {
                        var item1 = hardwareInfo.Capabilities.FirstOrDefault(x => x.Width == 640 && x.Height == 480);
                        if (item1 == null)
                        {
                            capability = hardwareInfo.Capabilities.FirstOrDefault(); ;
                        }
                        else
                        {
                            capability = item1;
                        }
                    }
                    else
                    {
                        capability = item;
                    }
                    // Writes the chosen size back into the push parameters, so the pusher is asked
                    // for a size the device reports.
                    rtmpExtendedData.UserInfos.FirstOrDefault().Width = capability.Width;
                    rtmpExtendedData.UserInfos.FirstOrDefault().Height = capability.Height;
                    pusherForSonopost = CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTMPSinglePusher();
                }
                else if (_extendedData is RtcExtendedData rtcExtendedData)
                {
                    //若视频数据采集能力可以覆盖服务端设置的采集视频格式， 则以采集视频格式为主 否则就修改为640*480
                    var item = hardwareInfo.Capabilities.FirstOrDefault(x => x.Width == rtcExtendedData.UserInfos.FirstOrDefault().Width && x.Height == rtcExtendedData.UserInfos.FirstOrDefault().Height);
                    if (item == null)
                    {
                        var item1 = hardwareInfo.Capabilities.FirstOrDefault(x => x.Width == 640 && x.Height == 480);
                        if (item1 == null)
                        {
                            capability = hardwareInfo.Capabilities.FirstOrDefault(); ;
                        }
                        else
                        {
                            capability = item1;
                        }
                    }
                    else
                    {
                        capability = item;
                    }
                    rtcExtendedData.UserInfos.FirstOrDefault().Width = capability.Width;
                    rtcExtendedData.UserInfos.FirstOrDefault().Height = capability.Height;
                    pusherForSonopost = CrossPlatformHelper.Instance.LiveVideoPusherCreatorForSonopost.CreateRTCSinglePusher();
                }
                // The pusher stays null when _extendedData is of neither type, which falls through
                // to Failed.
                if (pusherForSonopost != null)
                {
                    //启数据推流之前制定监听者
                    pusherForSonopost.ChannelStateChanged += OnChannelStateChanged;
                    pusherForSonopost.StartPusher(_extendedData, new List<CPVideoDeviceInfo> { deviceInfo });
                    //开始监听
                    bool result = _resetEvent.WaitOne(10000);
                    // Teardown happens on this path and the reference is cleared, so the finally
                    // block repeats it only when an exception interrupted the steps above.
                    pusherForSonopost.ChannelStateChanged -= OnChannelStateChanged;
                    pusherForSonopost.StopPusher();
                    pusherForSonopost.Dispose();
                    pusherForSonopost = null;
                    if (result)
                    {
                        return VCloudSubItemTestStatus.Successful;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as Failed through the fall-through return.
                Logger.WriteLineError(string.Format("CheckLiveVideoTransmission Error:{0}", ex));
            }
            finally
            {
                if (pusherForSonopost != null)
                {
                    pusherForSonopost.ChannelStateChanged -= OnChannelStateChanged;
                    pusherForSonopost.StopPusher();
                    pusherForSonopost.Dispose();
                    pusherForSonopost = null;
                }
            }
            return VCloudSubItemTestStatus.Failed;
        }

        /// <summary>
        /// 通道状态
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChannelStateChanged(object sender, ChannelStateEventArgs e)
        {
            // Only the main channel entering Pushing counts; other channels and states are
            // ignored.
            if (e.Category == EnumLiveChannelCategory.Main && e.State == EnumLiveStates.Pushing)
            {
                //直播画面可以传输时， 发出结束信号
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// 获取服务端的直播协议
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus CheckIsPublicNetwork()
        {
            using (var getLiveProtocolRequest = MessagePool.GetMessage<GetLiveProtocolRequest>())
            {
                // Waits up to 10000 ms for the reply; a null converted result counts as failure
                // and leaves _liveProtocol unchanged.
                var getLiveProtocolResult = GetLiveProtocolResult.Convert(VCloudServiceTest.GetvCloudLeaf().Send(getLiveProtocolRequest, 10000));
                if (getLiveProtocolResult != null)
                {
                    // Stored for Execute, which chooses the next check from this value.
                    _liveProtocol = getLiveProtocolResult.LiveProtocol;
                    Logger.WriteLineInfo(string.Format("Current Test Live Protocol:{0}", _liveProtocol));
                    return VCloudSubItemTestStatus.Successful;
                }
                else
                {
                    return VCloudSubItemTestStatus.Failed;
                }
            }
        }

        /// <summary>
        /// 检测服务是否正确设置了直播服务的Url
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus CheckLiveServiceUrlAvailable()
        {
            var rtmpExData = new RtmpExtendedData(null, null, true);
            using (var getLiveServiceTestUrlRequest = MessagePool.GetMessage<GetLiveServiceTestUrlRequest>())
            {
                getLiveServiceTestUrlRequest.TerminalName = VCloudServiceTest.TerminalName;
                // The request carries the terminal name; a null result or an empty URL fails the
                // check.
                var getLiveServiceTestUrlResult = GetLiveServiceTestUrlResult.Convert(VCloudServiceTest.GetvCloudLeaf().Send(getLiveServiceTestUrlRequest, 10000));
                if (getLiveServiceTestUrlResult == null)
                {
                    return VCloudSubItemTestStatus.Failed;
                }
                if (string.IsNullOrEmpty(getLiveServiceTestUrlResult.LiveServiceUrl))
                {
                    return VCloudSubItemTestStatus.Failed;
                }
                // A single main-channel entry requesting 1280x720, which
                // CheckLiveVideoTransmission may lower to a size the device supports.
                var userInfo = new RtmpUserInfo(EnumLiveChannelCategory.Main, getLiveServiceTestUrlResult.LiveServiceUrl, 1280, 720);
                rtmpExData.UserInfos.Add(userInfo);
                // Stored only on success, so a failure leaves _extendedData null.
                _extendedData = rtmpExData;
                return VCloudSubItemTestStatus.Successful;
            }
        }

        /// <summary>
        /// 检测服务是否可以支持RTC服务
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus CheckRtcAvailable()
        {
            var rtcExData = new RtcExtendedData(null, null, true);
            using (var getLiveUserSign = MessagePool.GetMessage<GetLiveRoomSignRequest>())
            {
                //人为构造房间号
                var testRoomId = Guid.NewGuid().ToString();
                getLiveUserSign.RoomId = testRoomId;
                var getLiveRoomSign = GetLiveRoomSignResult.Convert(VCloudServiceTest.GetvCloudLeaf().Send(getLiveUserSign, 10000));
                if (getLiveRoomSign == null)
                {
                    return VCloudSubItemTestStatus.Failed;
                }
                // An AppId of zero in the reply is treated as failure.
                if (getLiveRoomSign.AppId == 0)
                {
                    return VCloudSubItemTestStatus.Failed;
                }

                // The parameters take the server's integer room id, while the user info below
                // keeps the GUID string.
                rtcExData.RoomId = getLiveRoomSign.IntegerRoomId;
                rtcExData.AppId = getLiveRoomSign.AppId;
                // Main-channel entry requesting 1280x720 with the room's user signature; the size
                // may later be rewritten to match the device.
                var rtcUserInfo = new RtcUserInfo(EnumLiveChannelCategory.Main, testRoomId, getLiveRoomSign.UserSign, 1280, 720, 20, 2000, 1000);
                rtcExData.UserInfos.Add(rtcUserInfo);
                _extendedData = rtcExData;
                return VCloudSubItemTestStatus.Successful;
            }
        }
    }
}
