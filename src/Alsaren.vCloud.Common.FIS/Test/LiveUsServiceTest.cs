/*
 * Runs the live-streaming check as one item of a larger service test. Execute first asks the
 * server over the client leaf whether it is on a public network, then takes one of two paths. On a
 * public network it gets a room signature and tries to enter an RTC room; otherwise it fetches a
 * live service URL and tries an RTMP push to it. Each step runs through TimeoutExecute with its
 * own limit, and each timeout or failure maps to its own result code. The steps share state
 * through fields: _serverNetWork, _liveUsServiceUrl, and the _isReceivedData and _currentLiveState
 * flags that pusher callbacks write and the push tests poll.
 */
using System;
using System.Threading;
using vCloud.Server.ServerProtocol.Live;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Terminal;

namespace Alsaren.vCloud.Common.FIS.Test
{
    /// <summary>
    /// LiveUsServiceTest
    /// </summary>
    public class LiveUsServiceTest : VCloudTestItem
    {
        /// <summary>
        /// 屏幕宽度
        /// </summary>
        private readonly int _screenWidth;
        /// <summary>
        /// 屏幕高度
        /// </summary>
        private readonly int _screenHeight;

        /// <summary>
        /// LiveUsServiceUrl
        /// </summary>
        private string _liveUsServiceUrl;
        /// <summary>
        /// serverNetWork
        /// </summary>
        private ServerNetWork _serverNetWork;
        /// <summary>
        /// 当前直播状态
        /// </summary>
        EnumLiveStates _currentLiveState;

        /// <summary>
        /// IsEnable
        /// </summary>
        public bool IsEnable
        {
            // Reads a static switch on VCloudServiceTest, so every instance of this test sees the
            // same value.
            get { return VCloudServiceTest.EnableLiveUsService; }
        }


        /// <summary>
        /// 直播状态变化事件
        /// </summary>
        public static event EventHandler<LiveNotificationArgs> LiveNotification;

        /// <summary>
        /// _liveUsServiceTestError1
        /// </summary>
        private readonly string _liveUsServiceTestError1 = "LiveUsServiceTestError1";//摄像头配置不能实时直播，请更改!

        /// <summary>
        /// _liveUsServiceTestError2
        /// </summary>
        private readonly string _liveUsServiceTestError2 = "LiveUsServiceTestError2";//测试视频直播出错!

        /// <summary>
        /// _liveUsServiceTestError3
        /// </summary>
        private readonly string _liveUsServiceTestError3 = "LiveUsServiceTestError3";//无法直播!（端口%1异常！）

        /// <summary>
        /// _isReceivedData
        /// </summary>
        private bool _isReceivedData;


        /// <summary>
        /// 直播US
        /// </summary>
        /// <param name="vCloudServiceTest"></param>
        /// <param name="screenWidth"></param>
        /// <param name="screenHeight"></param>
        public LiveUsServiceTest(VCloudServiceTest vCloudServiceTest, int screenWidth, int screenHeight)
            : base("LiveUsService", vCloudServiceTest)
        {
            _screenHeight = screenHeight;
            _screenWidth = screenWidth;

            // Scales the requested size so the width is at most 720 and the height at most 1080,
            // keeping the aspect ratio. For example, 1920x1080 gives a rate of 0.5625 and becomes
            // 720x405. A portrait 1080x1920 first becomes 720x1280, and since 1280 is over 1080 it
            // ends as 607x1080. A width of 720 or less is kept as given, whatever the height.
            double heightRate = (double)screenHeight / (double)screenWidth;
            if (_screenWidth > 720)
            {
                _screenHeight = (int)(720 * heightRate);
                _screenWidth = 720;

                if (_screenHeight > 1080)
                {
                    _screenWidth = (int)(1080 / heightRate);
                    _screenHeight = 1080;
                }
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <returns></returns>
        public override VCloudServiceTestResult Execute()
        {
            // 检查配置是否支持实时直播
            if(!IsEnable)
            {
                // A disabled live service is reported as skippable with code 301, not as a failed
                // test.
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.CanSkipped, _liveUsServiceTestError1, "(301)");//摄像头配置不能实时直播，请更改!
            }

            // The network check must run first because the branch below reads the _serverNetWork
            // field that it sets. It has a 5 s limit.
            VCloudSubItemTestStatus checkStatus = TimeoutExecute(CheckIsPublicNetwork, 5000);
            if (checkStatus == VCloudSubItemTestStatus.Timeout)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(302)");
            }
            else if(checkStatus == VCloudSubItemTestStatus.Failed)
            {
                return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(308)");
            }


            // A public network is tested with the RTC room path. Any other value uses the URL
            // lookup followed by the RTMP push.
            if (_serverNetWork == ServerNetWork.Public)
            {
                VCloudSubItemTestStatus status = TimeoutExecute(TestLivePush, 15000);
                if (status == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(303)");
                }
                else if(status == VCloudSubItemTestStatus.Failed)
                {
                    // An RTC failure has an empty code, unlike the numbered codes of the other
                    // outcomes.
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError3, "");
                }
            }
            else
            {
                // The URL lookup must succeed before TestRtmpPush runs, because the push reads
                // _liveUsServiceUrl, which this lookup sets.
                VCloudSubItemTestStatus getUsUrlStatus = TimeoutExecute(CheckLiveServiceUrlAvailable, 5000);
                if (getUsUrlStatus == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(305)");
                }
                else if(getUsUrlStatus == VCloudSubItemTestStatus.Failed)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError2, "(306)");
                }

                VCloudSubItemTestStatus rtmpStatus = TimeoutExecute(TestRtmpPush, 15000);
                if (rtmpStatus == VCloudSubItemTestStatus.Timeout)
                {
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, TimeoutError, "(307)");
                }
                else if (rtmpStatus == VCloudSubItemTestStatus.Failed)
                {
                    if (string.IsNullOrEmpty(_liveUsServiceUrl))
                    {
                        Logger.WriteLineError("No live US service URL");
                    }

                    //取端口
                    var url = new Uri(_liveUsServiceUrl);
                    var port = url.Port;

                    if (port <= 0)
                    {
                        port = 1935;
                    }

                    // The port is passed with the error key so the message can name the port that
                    // failed.
                    return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestFailed, _liveUsServiceTestError3, port);//无法直播!（端口:{0}异常！）
                }
            }
            // Reached only when every step on the chosen path succeeded.
            return new VCloudServiceTestResult(Id, VCloudTestItemStatus.TestDone, null, null);
        }

        /// <summary>
        /// 测试直播(Rtmp)
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus TestRtmpPush()
        {
            ILiveVideoPusher videoPusher = null;

            try
            {
                Logger.WriteLineInfo("LiveUsServiceTest -TestRtmpPush begin");

                // Locking the combined push configuration singleton serializes this test with any
                // other code that locks the same instance. If that push is already running, the
                // check counts as passed and no second pusher is started.
                lock (CPCombineSmartPushConfiguration.Instance)
                {
                    Logger.WriteLineInfo("LiveUsServiceTest - TestRtmpPush start");

                    if (CPCombineSmartPushConfiguration.Instance.PushStatus == EnumLivePushStatus.Running)
                    {
                        Logger.WriteLineInfo("LiveUsServiceTest -  VCloudSubItemTestStatus.Successful");
                        return VCloudSubItemTestStatus.Successful;
                    }

                    string workingFolder = VCloudServiceTest.WorkingFolder;

                    // Resets the shared test configuration from the working folder. The push URL,
                    // mode and resolution set after it are the values handed to Start.
                    CPTestLivePushConfiguration.Instance.Initialize(workingFolder);

                    CPTestLivePushConfiguration.Instance.PushUrl = _liveUsServiceUrl;

                    CPTestLivePushConfiguration.Instance.Mode = EnumPushMode.Full;
                    CPTestLivePushConfiguration.Instance.Resolution = EnumResolutionMode.VGA;

                    // Step2: Prepare pusher
                    videoPusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtmpPusher(Guid.NewGuid().ToString(), _screenWidth, _screenHeight, UpdateLiveState);

                    // The handlers are attached before Start so a Streaming status raised during
                    // startup is not missed.
                    videoPusher.StatusChanged += OnStatusChanged;
                    videoPusher.LiveNotification += OnLiveNotification;
                    // Cleared before Start so a true value left over from an earlier run cannot
                    // pass this run.
                    _isReceivedData = false;
                    // Step3 : Start pusher
                    videoPusher.Start(CPTestLivePushConfiguration.Instance);


                    // Polls up to 10 times at 500 ms, about 5 s in total, and stops early once
                    // OnStatusChanged sets the flag. This stays well inside the 15 s limit Execute
                    // gives this step.
                    int index = 0;
                    while (!_isReceivedData && index < 10)
                    {
                        index++;
                        Thread.Sleep(500);
                    }

                    // Step4: Stop pusher
                    videoPusher.Stop();

                    // The handlers are detached and the reference is nulled, so the finally block
                    // does not act on this pusher again.
                    videoPusher.StatusChanged -= OnStatusChanged;
                    videoPusher.LiveNotification -= OnLiveNotification;
                    videoPusher = null;


                    if (_isReceivedData)
                    {
                        return VCloudSubItemTestStatus.Successful;
                    }
                    else
                    {
                        return VCloudSubItemTestStatus.Failed;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("LiveUsServiceTest: TestLivePush  failed，ex:{0}", ex));

                // The pusher is stopped and detached if the exception came after it was created,
                // for example from Start.
                if (videoPusher != null)
                {
                    videoPusher.Stop();
                    videoPusher.LiveNotification -= OnLiveNotification;
                    videoPusher.StatusChanged -= OnStatusChanged;
                }

                return VCloudSubItemTestStatus.Failed;
            }
            finally
            {
                // Covers any exit path where the pusher reference is still set, so it is stopped
                // and detached.
                if (videoPusher != null)
                {
                    videoPusher.Stop();
                    videoPusher.LiveNotification -= OnLiveNotification;
                    videoPusher.StatusChanged -= OnStatusChanged;
                    videoPusher = null;
                }
            }
        }

        /// <summary>
        /// OnStatusChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStatusChanged(object sender, EnumLiveStatus e)
        {
            // Only Streaming sets the flag. Other statuses leave it unchanged, so a status that
            // arrives after streaming does not undo a pass.
            if (e == EnumLiveStatus.Streaming)
            {
                _isReceivedData = true;
            }
        }

        /// <summary>
        /// 测试直播(Rtc)
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus TestLivePush()
        {
            ILiveVideoPusher videoPusher = null;
            // Set before the pusher exists so the wait loop below keeps polling until
            // UpdateLiveState reports a different state.
            _currentLiveState = EnumLiveStates.EnterRoom_Entering;
            try
            {
                Logger.WriteLineInfo("LiveUsServiceTest -TestLivePush begin");

                lock (CPCombineSmartPushConfiguration.Instance)
                {
                    Logger.WriteLineInfo("LiveUsServiceTest - TestLivePush start");

                    if (CPCombineSmartPushConfiguration.Instance.PushStatus == EnumLivePushStatus.Running)
                    {
                        Logger.WriteLineInfo("LiveUsServiceTest -  VCloudSubItemTestStatus.Successful");
                        return VCloudSubItemTestStatus.Successful;
                    }

                    string workingFolder = VCloudServiceTest.WorkingFolder;
                    string terminalName = VCloudServiceTest.TerminalName;

                    string userSign = string.Empty;

                    // The same client leaf carries the signature request below.
                    ClientLeaf messageProcess = VCloudServiceTest.GetvCloudLeaf();
                    // A fresh GUID serves as both the requested room id and the terminal id.
                    string terminalId = Guid.NewGuid().ToString();

                    // Step1 : Create Pusher Configuration
                    CPTestLivePushConfiguration.Instance.Initialize(workingFolder);

                    // The request comes from the message pool and is disposed by the using block
                    // when the step ends.
                    using (GetvCloudLiveRoomSignRequest request = MessagePool.GetMessage<GetvCloudLiveRoomSignRequest>())
                    {
                        request.RoomId = terminalId;
                        request.TerminalVersion = VCloudServiceTest.TerminalVersion;

                        // Waits up to 10 s for the reply. A null conversion result is treated as a
                        // failed step.
                        var response = GetvCloudLiveRoomSignResult.Convert((messageProcess.Send(request, 10000)));

                        if (response == null)
                        {
                            Logger.WriteLineWarn("LiveUsServiceTest: TestLivePush convert message failed");
                            return VCloudSubItemTestStatus.Failed;
                        }

                        userSign = response.UserSign;

                        CPTestLivePushConfiguration.Instance.AppId = response.AppId;

                        var integerRoomId = response.IntegerRoomId;
                        // The server's integer room id is cast to uint for the configuration and
                        // for CreateRtcPusher.
                        CPTestLivePushConfiguration.Instance.RoomId = (uint)integerRoomId;

                        CPTestLivePushConfiguration.Instance.TerminalId = terminalId;
                        CPTestLivePushConfiguration.Instance.UserSign = userSign;

                        CPTestLivePushConfiguration.Instance.Mode = EnumPushMode.Full;
                        CPTestLivePushConfiguration.Instance.Resolution = EnumResolutionMode.VGA;

                        // Step2: Prepare pusher
                
                        videoPusher = CrossPlatformHelper.Instance.LiveVideoPusherCreator.CreateRtcPusher((uint)integerRoomId,
                            terminalId, userSign, CPTestLivePushConfiguration.Instance.Resolution,
                            CPTestLivePushConfiguration.Instance.PushDataSourceType, _screenWidth, _screenHeight, UpdateLiveState);
                        // Only notifications are relayed here. The room state arrives through the
                        // UpdateLiveState callback passed to the creator.
                        videoPusher.LiveNotification += OnLiveNotification;

                        // Step3 : Start pusher
                        videoPusher.Start(CPTestLivePushConfiguration.Instance);


                        int index = 0;
                        // Waits until the state leaves EnterRoom_Entering or 10 polls of 500 ms
                        // have passed.
                        while (_currentLiveState == EnumLiveStates.EnterRoom_Entering && index < 10)
                        {
                            index++;
                            Thread.Sleep(500);
                        }

                        // Step4: Stop pusher
                        videoPusher.Stop();

                        videoPusher.LiveNotification -= OnLiveNotification;
                        videoPusher = null;


                        // Only EnterRoom_Success passes. Any other state, including still entering
                        // after the wait, is a failure, and the state is logged.
                        if (_currentLiveState == EnumLiveStates.EnterRoom_Success)
                        {
                            Logger.WriteLineInfo(string.Format("LiveUsServiceTest: TestLivePush  Successful, LiveState:{0}", _currentLiveState));
                            return VCloudSubItemTestStatus.Successful;
                        }
                        else
                        {
                            Logger.WriteLineWarn(string.Format("LiveUsServiceTest: TestLivePush  failed, LiveState:{0}", _currentLiveState));
                            return VCloudSubItemTestStatus.Failed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("LiveUsServiceTest: TestLivePush  failed，ex:{0}", ex));
                return VCloudSubItemTestStatus.Failed;
            }
            finally
            {
                if (videoPusher != null)
                {
                    videoPusher.Stop();
                    videoPusher.LiveNotification -= OnLiveNotification;
                    videoPusher = null;
                }

                // Resets the state after every run so the next run starts from EnterRoom_Entering.
                _currentLiveState = EnumLiveStates.EnterRoom_Entering;
            }
        }

        /// <summary>
        /// OnLiveNotification
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLiveNotification(object sender, LiveNotificationArgs e)
        {
            // Forwards pusher notifications to the static event with this test as sender. The
            // null-conditional call does nothing when no one has subscribed.
            LiveNotification?.Invoke(this, e);
        }

        /// <summary>
        /// 检查直播服务是否可用
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus CheckLiveServiceUrlAvailable()
        {
            // Cleared first so a failed lookup cannot leave the URL from an earlier run for
            // TestRtmpPush.
            _liveUsServiceUrl = string.Empty;
            string liveServiceUrl = string.Empty;//检测直播服务是否开启

            ClientLeaf messageProcess = VCloudServiceTest.GetvCloudLeaf();
            using (GetLiveServiceTestUrlRequest request = MessagePool.GetMessage<GetLiveServiceTestUrlRequest>())
            {
                request.TerminalName = VCloudServiceTest.TerminalName;
                var response = GetLiveServiceTestUrlResult.Convert((messageProcess.Send(request, 10000)));

                if (response != null)
                {
                    liveServiceUrl = response.LiveServiceUrl;
                }
                // A null response and an empty URL both count as failure.
                if (string.IsNullOrEmpty(liveServiceUrl))
                {
                    return VCloudSubItemTestStatus.Failed;
                }


                _liveUsServiceUrl = liveServiceUrl;
            }

            return VCloudSubItemTestStatus.Successful;
        }


        /// <summary>
        /// 检查网络连通状态
        /// </summary>
        /// <returns></returns>
        private VCloudSubItemTestStatus CheckIsPublicNetwork()
        {
            var process = VCloudServiceTest.GetvCloudLeaf();
            using (TerminalConnectionTestRequest1 request = MessagePool.GetMessage<TerminalConnectionTestRequest1>())
            {
                request.TerminalName = VCloudServiceTest.TerminalName;

                // Waits up to 10 s for the reply. A null conversion result fails the step and
                // leaves _serverNetWork unchanged, but Execute returns before reading it.
                var response = TerminalConnectionTestResult1.Convert((process.Send(request, 10000)));
                if (response == null)
                {
                    return VCloudSubItemTestStatus.Failed;
                }

                // Stored for Execute, which chooses the RTC or RTMP path from this value.
                _serverNetWork = response.ServerNetWork;
            }

            return VCloudSubItemTestStatus.Successful;
        }

        /// <summary>
        /// 更新直播状态
        /// </summary>
        /// <param name="liveState"></param>
        private void UpdateLiveState(EnumLiveStates liveState)
        {
            // Passed as a callback to both pusher creators. Only TestLivePush reads the state it
            // writes.
            _currentLiveState = liveState;
        }
    }
}
