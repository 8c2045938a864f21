/*
 * Runs the live ultrasound service check as two timed steps that share state through fields.
 * CheckAvailable asks the server over JSON-RPC for live room details and stores them in
 * _extendedData as RTC or RTMP push settings, and Execute runs the second step only once that has
 * worked. CheckLiveVideoTransmission then builds a matching single pusher, starts it and waits up
 * to 10 seconds for OnChannelStateChanged to signal through _resetEvent that the root camera
 * channel is pushing. On Sonopost devices a real camera and one of its capture sizes are used.
 * Otherwise the clamped screen size is pushed, and listeners of the static LiveNotification event
 * are told when pushing starts and ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request.Device;
using LiveNotificationArgs = Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.LiveNotificationArgs;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public class LiveUsServiceTestV2 : VCloudTestItem
    {
        /// <summary>
        /// Created unsignaled. OnChannelStateChanged sets it and CheckLiveVideoTransmission waits
        /// on it; because it resets automatically, each signal releases only one wait.
        /// </summary>
        private readonly AutoResetEvent _resetEvent;

        /// <summary>
        /// Screen size after the constructor clamps it to at most 1080 wide and 1920 high. It is
        /// used as the non-Sonopost push size and as the RTC or RTMP user size.
        /// </summary>
        private readonly int _screenWidth; //screenWidth
        private readonly int _screenHeight; //screenHeight

        /// <summary>
        /// Message keys returned in skipped or failed results: 1 when the test is switched off, 2
        /// when live room details can't be obtained, and 3 when pushing does not start.
        /// </summary>
        private readonly string _liveUsServiceTestError1 = "LiveUsServiceTestError1";
        private readonly string _liveUsServiceTestError2 = "LiveUsServiceTestError2";
        private readonly string _liveUsServiceTestError3 = "LiveUsServiceTestError3";

        /// <summary>
        /// Device model, type and software version sent in the live room request made by
        /// CheckAvailable.
        /// </summary>
        private readonly string _usModel;

        private readonly string _deviceType;

        private readonly string _softwareVersion;

        private LiveProtocol _liveProtocol;

        /// <summary>
        /// Push settings built by CheckAvailable and read by CheckLiveVideoTransmission, which on
        /// Sonopost also writes the chosen capture size back into them.
        /// </summary>
        private IExtendedData _extendedData;

        /// <summary>
        /// When false, Execute returns a skippable result without contacting the server.
        /// </summary>
        public bool IsEnable => VCloudServiceTest.EnableLiveUsService;

        /// <summary>
        /// Static, so subscribers hear from every instance. It is raised with true and the push
        /// size when a non-Sonopost push starts, and with false and 0x0 once that push attempt
        /// ends.
        /// </summary>
        public static event EventHandler<LiveNotificationArgs> LiveNotification;
        public LiveUsServiceTestV2(VCloudServiceTest vCloudServiceTest, int screenWidth, int screenHeight,string usModel,string deviceType,string usVersion)
            : base("LiveUsService", vCloudServiceTest)
        {
            _resetEvent = new AutoResetEvent(false);
            _screenHeight = screenHeight;
            _screenWidth = screenWidth;
            // Height-to-width ratio, used to keep the aspect ratio when the size is scaled down.
            var heightRate = (double)screenHeight / screenWidth;
            // Widths of 1080 or less are kept unchanged whatever the height. For example,
            // 1440x2560 (ratio about 1.78) becomes 1080 by about 1920. 1440x3200 would give
            // 1080x2400, which is too tall, so it becomes about 864x1920. The int casts truncate.
            if (_screenWidth > 1080)
            {
                _screenHeight = (int)(1080 * heightRate);
                _screenWidth = 1080;
                if (_screenHeight > 1920)
                {
                    _screenWidth = (int)(1920 / heightRate);
                    _screenHeight = 1920;
                }
            }
            _usModel = usModel;
            _deviceType = deviceType;
            _softwareVersion = usVersion;
        }

        /// <summary>
        /// Runs the two steps in order and stops at the first failure. Each return passes a message
        /// key and a code string to the result; a full pass returns TestDone with neither.
        /// </summary>
        public override VCloudServiceTestResult Execute()
        {
            if (!IsEnable)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.CanSkipped, _liveUsServiceTestError1,
                                                   "(301)");
            }
            // Cleared so that settings from an earlier run are never reused if the lookup fails.
            _extendedData = null;

            // The lookup gets 5 seconds and must come first, because it fills _extendedData for
            // the push step.
            var subItemStatus = TimeoutExecute(CheckAvailable, 5 * 1000);

            if (subItemStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(309)");
            }

            if (subItemStatus == VCloudSubItemTestStatus.Failed)
            {

                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2,
                                                   "(310)");
            }

            // Even after a successful lookup, push settings must be present before pushing is
            // tried.
            if (_extendedData == null)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2,
                                                   "(312)");
            }

            // Pushing gets 15 seconds, which covers its own 10-second wait for the pushing state.
            subItemStatus = TimeoutExecute(CheckLiveVideoTransmission, 15 * 1000);

            if (subItemStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(313)");
            }

            if (subItemStatus == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError3, "");
            }

            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone, null, null);
        }
        /// <summary>
        /// Returns Successful once a push reaches the pushing state within 10 seconds. Any
        /// exception is logged and falls through to the final Failed. The finally block stops and
        /// disposes any pusher still held, and sends the stop notice if a start notice was sent.
        /// </summary>
        private VCloudSubItemTestStatus CheckLiveVideoTransmission()
        {
            var result = false;//测试结束后是否需要回复横屏
            ILiveVideoPusherV2 pusherV2 = null;
            try
            {

                //vid-2推流
                if (LiveVideoStatusChecker.Instance.IsPushing)
                {
                    // When LiveVideoStatusChecker reports a push in progress, no test pusher is
                    // started and the step counts as passed.
                    return VCloudSubItemTestStatus.Successful;
                }
                // Sonopost devices push from the first detected camera; if no camera is found, the
                // step fails.
                if (CommonParameter.Instance.IsSonopost)
                {
                    var hardwareInfo = CrossPlatformHelper.Instance.HardwareDetector.GetHardwareList(EnumHardwareType.Camera).FirstOrDefault();

                    if (hardwareInfo == null)
                    {
                        return VCloudSubItemTestStatus.Failed;
                    }
                    // Output is 480 wide and 640 high, tagged with the machine id.
                    var cpVideoDeviceOutputInfo = new CPVideoDeviceOutputInfo()
                    {
                        Category = EnumLiveChannelCategory.RootCam,
                        VideoDeviceId = hardwareInfo.Id,
                        VideoDeviceSourceType = EnumVideoDeviceSourceType.Camer,
                        OutputHeight = 640,
                        OutputWidth = 480,
                        IdForServer = CommonParameter.Instance.MachineId,
                    };
                    CameraCaptureCapability cameraCaptureCapability = null;
                    // Capture size choice: the size in the first user info if the camera offers
                    // it, else 640x480, else the camera's first capability. With the 1280x720 set
                    // by CheckAvailable and a camera offering only 640x480 and 1920x1080, 640x480
                    // is chosen.
                    if (_extendedData is RtcExtendedData rtcExtendedData)
                    {
                        var tempCameraCaptureCapability = hardwareInfo.Capabilities.FirstOrDefault(x =>
                            x.Width == rtcExtendedData.UserInfos.FirstOrDefault().Width &&
                            x.Height == rtcExtendedData.UserInfos.FirstOrDefault().Height);
                        if (tempCameraCaptureCapability == null)
                        {
                            var tempCameraCaptureCapabilityV2 = hardwareInfo.Capabilities.FirstOrDefault(x => x.Width == 640 && x.Height == 480);
                            if (tempCameraCaptureCapabilityV2 == null)
                            {
                                cameraCaptureCapability = hardwareInfo.Capabilities.FirstOrDefault();
                            }
                            else
                            {
                                cameraCaptureCapability = tempCameraCaptureCapabilityV2;
                            }
                        }
                        else
                        {
                            cameraCaptureCapability = tempCameraCaptureCapability;
                        }
                        // The chosen size is written back into the user info so that the push
                        // settings match what the camera captures.
                        rtcExtendedData.UserInfos.FirstOrDefault().Width = cameraCaptureCapability.Width;
                        rtcExtendedData.UserInfos.FirstOrDefault().Height = cameraCaptureCapability.Height;
                        pusherV2 = CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTCSinglePusherV2();
                    }
                    else
                    {
                        // Same size choice for RTMP settings. If the settings are neither type, no
                        // pusher is made and the step fails below.
                        if (_extendedData is RtmpExtendedData rtmpExtendedData)
                        {
                            var tempCameraCaptureCapability = hardwareInfo.Capabilities.FirstOrDefault(x =>
                                x.Width == rtmpExtendedData.UserInfos.FirstOrDefault().Width &&
                                x.Height == rtmpExtendedData.UserInfos.FirstOrDefault().Height);

                            if (tempCameraCaptureCapability == null)
                            {
                                var tempCameraCaptureCapabilityV2 = hardwareInfo.Capabilities.FirstOrDefault(x => x.Width == 640 && x.Height == 480);
                                if (tempCameraCaptureCapabilityV2 == null)
                                {
                                    cameraCaptureCapability = hardwareInfo.Capabilities.FirstOrDefault();
                                }
                                else
                                {
                                    cameraCaptureCapability = tempCameraCaptureCapabilityV2;
                                }
                            }
                            else
                            {
                                cameraCaptureCapability = tempCameraCaptureCapability;
                            }
                            rtmpExtendedData.UserInfos.FirstOrDefault().Width = cameraCaptureCapability.Width;
                            rtmpExtendedData.UserInfos.FirstOrDefault().Height = cameraCaptureCapability.Height;
                            pusherV2 = CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTMPSinglePusherV2();
                        }
                    }
                    if (pusherV2 == null)
                    {
                        return VCloudSubItemTestStatus.Failed;
                    }
                    pusherV2.ChannelStateChanged += OnChannelStateChanged;
                    // The handler is attached before starting so the pushing event can't be
                    // missed. A false return from StartPusher fails the step.
                    if (pusherV2.StartPusher(_extendedData, new List<CPVideoDeviceOutputInfo>() { cpVideoDeviceOutputInfo }))
                    {
                        // Waits at most 10 seconds for the root camera to report pushing, then
                        // tears the pusher down before the outcome is judged.
                        var isSuccess = _resetEvent.WaitOne(10 * 1000);
                        pusherV2.ChannelStateChanged -= OnChannelStateChanged;
                        pusherV2.StopPusher();
                        pusherV2.Dispose();
                        // Cleared so that the finally block does not stop and dispose it a second
                        // time.
                        pusherV2 = null;
                        if (!isSuccess)
                        {
                            return VCloudSubItemTestStatus.Failed;
                        }
                        return VCloudSubItemTestStatus.Successful;
                    }
                    else
                    {
                        return VCloudSubItemTestStatus.Failed;
                    }
                }
                else
                {
                    // Non-Sonopost devices push at the clamped screen size, with both ids set to
                    // the literal "Test".
                    var cpVideoDeviceOutputInfo = new CPVideoDeviceOutputInfo()
                    {
                        Category = EnumLiveChannelCategory.RootCam,
                        VideoDeviceId = "Test",
                        VideoDeviceSourceType = EnumVideoDeviceSourceType.Camer,
                        OutputHeight = _screenHeight,
                        OutputWidth = _screenWidth,
                        IdForServer = "Test",
                    };
                    // The pusher type follows the settings type. With neither, pusherV2 stays null
                    // and control reaches the final Failed return.
                    if (_extendedData is RtcExtendedData)
                    {
                        pusherV2 = CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTCSinglePusherV2();
                    }
                    else if (_extendedData is RtmpExtendedData)
                    {
                        pusherV2 = CrossPlatformHelper.Instance.LiveVideoPusherCreatorV2.CreateRTMPSinglePusherV2();
                    }
                    if (pusherV2 != null)
                    {
                        pusherV2.ChannelStateChanged += OnChannelStateChanged;
                        if (pusherV2.StartPusher(_extendedData, new List<CPVideoDeviceOutputInfo>() { cpVideoDeviceOutputInfo }))
                        {
                            // Records that listeners were told a push started, so that finally
                            // sends the matching stop notice.
                            result = true;
                            LiveNotification?.Invoke(this, new LiveNotificationArgs(true, _screenWidth, _screenHeight));
                            var isSuccess = _resetEvent.WaitOne(10 * 1000);
                            pusherV2.ChannelStateChanged -= OnChannelStateChanged;
                            pusherV2.StopPusher();
                            pusherV2.Dispose();
                            pusherV2 = null;
                            if (!isSuccess)
                            {
                                return VCloudSubItemTestStatus.Failed;
                            }
                            return VCloudSubItemTestStatus.Successful;
                        }
                        else
                        {
                            return VCloudSubItemTestStatus.Failed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; control leaves the try and reaches the final Failed
                // return.
                Logger.WriteLineError($"CheckLiveVideoTransmission Error:{ex}");
            }
            finally
            {
                // Runs on every exit, including the early returns, so the stop notice comes after
                // the push wait.
                if (result)
                {
                    LiveNotification?.Invoke(this, new LiveNotificationArgs(false, 0, 0));
                }
                if (pusherV2 != null)
                {
                    pusherV2.ChannelStateChanged -= OnChannelStateChanged;
                    pusherV2.StopPusher();
                    pusherV2.Dispose();
                    pusherV2 = null;
                }
            }
            return VCloudSubItemTestStatus.Failed;
        }

        /// <summary>
        /// Only the root camera channel reaching Pushing releases the waiting check; other channels
        /// and states are ignored.
        /// </summary>
        private void OnChannelStateChanged(object sender, ChannelStateEventArgsV2 e)
        {
            if (e.Category == EnumLiveChannelCategory.RootCam && e.State == EnumDeviceLiveState.Pushing)
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Builds push settings from the server's live room reply and stores them only if every
        /// step succeeds. Any exception, including a null reply or VRTC, is logged and returns
        /// Failed.
        /// </summary>
        private VCloudSubItemTestStatus CheckAvailable()
        {
            try
            {
                //获取直播相关参数
                var jsonRpcClient = VCloudServiceTest.GetJsonRpcClient();
                var liveProxy = jsonRpcClient.CreateProxy<IDeviceService>();

                var rtcInfoRequest = new CreateLiveRoomInfoRequest
                {
                    DeviceModel = _usModel,
                    DeviceType = _deviceType,
                    DeviceUniqueCode = CommonParameter.Instance.MachineId,
                    SoftwareVersion = _softwareVersion,
                };
                // A null reply is turned into an exception so that it takes the same logged
                // failure path.
                var rtcInfo = JsonRpcHelper.CreateLiveRoomInfo(liveProxy, rtcInfoRequest);

                if (rtcInfo == null)
                {
                    throw new InvalidDataException("JsonRPCHelper CreateLiveRoomInfo Result is null");
                }
                IExtendedData extendedData;
                // RTC gets RTC settings, VRTC is refused, and every other protocol value is
                // treated as RTMP.
                switch (rtcInfo.LiveProtocol)
                {
                    case TransactionStatusEnum.RTC:
                        extendedData = new RtcExtendedData(null, null, true);
                        break;
                    case TransactionStatusEnum.VRTC:
                        throw new InvalidDataException("CheckAvailable Fail,VRTC is not support now ");
                    default:
                        extendedData = new RtmpExtendedData(
                            null, null, true);
                        break;
                }
                // RTC settings carry the room, the app id and one root camera user with its code
                // and signature. The size is 1280x720 on Sonopost, otherwise the clamped screen
                // size.
                if (extendedData is RtcExtendedData rtc)
                {
                    rtc.RoomId = rtcInfo.RoomNo;
                    rtc.AppId = rtcInfo.AppId;
                    RtcUserInfo item;
                    if (CommonParameter.Instance.IsSonopost)
                    {
                        item = new RtcUserInfo(EnumLiveChannelCategory.RootCam, rtcInfo.UserCode,
                                                         rtcInfo.UserSign, 1280, 720);
                    }
                    else
                    {
                        item = new RtcUserInfo(EnumLiveChannelCategory.RootCam, rtcInfo.UserCode,
                                                         rtcInfo.UserSign, _screenWidth, _screenHeight);
                    }
                    rtc.UserInfos.Add(item);
                }
                else if (extendedData is RtmpExtendedData rtmp)
                {
                    // RTMP settings carry the push URL, which is null when the reply has no
                    // LiveData, and use the same size rule.
                    RtmpUserInfo item;
                    if (CommonParameter.Instance.IsSonopost)
                    {
                        item = new RtmpUserInfo(EnumLiveChannelCategory.RootCam, rtcInfo.LiveData?.RtmpPushUrl,
                            1280, 720);
                    }
                    else
                    {
                        item = new RtmpUserInfo(EnumLiveChannelCategory.RootCam, rtcInfo.LiveData?.RtmpPushUrl,
                           _screenWidth, _screenHeight);
                    }
                    rtmp.UserInfos.Add(item);
                }
                // Assigned last, so a failure part-way through never leaves half-built settings in
                // _extendedData.
                _extendedData = extendedData;
                return VCloudSubItemTestStatus.Successful;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"LiveUSServiceTestV2 CheckRtcAvailable Error:{ex}");
            }
            return VCloudSubItemTestStatus.Failed;
        }
    }
}
