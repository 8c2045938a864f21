/*
 * Exercises the live-video feature of V2 terminals against the shared server: camera and channel
 * settings with preview, server-started RTMP and RTC pushes, heart-rate keepers for consultations
 * and courses, brand and model lookup with a speed test, and image capture and recording. Connect
 * registers an account and connects with only the live-video feature. Push and HeartRatesCounted
 * wrap the fixture's WaitFor, one repeating a server notification until the server reports it
 * sent, the other polling the heart-rate counts the server keeps per room code. The server's view
 * of a device is read through LiveV2Of, whose Devices, States, HeartRates and RoomNo the
 * assertions inspect. Tests that change process-wide state (CommonParameter.Instance.IsSonopost,
 * the server's V2Config, handlers on ScanCameraCacheHelper, the brand list) restore it in finally
 * blocks so that later tests see it unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Notifications.Consultation;
using WingInterfaceLibrary.Notifications.Education;
using WingInterfaceLibrary.Notifications.Live;
using WingInterfaceLibrary.Request.Device;
using VCloudServer;
using Xunit;
using static WingInterfaceLibrary.Enum.NotificationEnum;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// Shares the server fixture with the other classes of the collection and runs one after
    /// another with them.
    /// </summary>
    [Collection("server")]
    public class V2LiveTests
    {
        private readonly ServerFixture _fixture;

        public V2LiveTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Each test uses its own account name, so the server's per-device live state starts empty
        /// for it.
        /// </summary>
        private (IvCloudTerminalV2, ILiveVideoV2) Connect(string name)
        {
            _fixture.Server.AddAccount(name, "pw", "Clinic LV");
            var terminal = _fixture.ConnectV2(_fixture.V2ConnectionInfo(name, "pw", TerminalFeatureType.LiveVideo));
            return (terminal, terminal.GetFeature<ILiveVideoV2>(TerminalFeatureType.LiveVideo));
        }

        private bool Push(string name, NotificationTypeEnum type, object notification)
        {
            // The result tells whether PushV2 reported true within the wait.
            return ServerFixture.WaitFor(() => _fixture.Server.PushV2(name, type, notification), 10);
        }

        private bool HeartRatesCounted(LiveDeviceV2 live, string code, int count)
        {
            // GetValueOrDefault gives 0 for a room code with no beats yet, so the wait keeps
            // polling; with count 2 and code c-1 it succeeds once two beats for c-1 are recorded.
            return ServerFixture.WaitFor(() => live.HeartRates.GetValueOrDefault(code) >= count, 10);
        }

        [Fact]
        public void CameraSettingsReportTheDevicesAndPreviewTheCamera()
        {
            var (terminal, video) = Connect("v2-live-camera");
            var live = _fixture.Server.LiveV2Of("v2-live-camera");
            var frames = 0;
            ImageSize size = null;
            // Only frames whose length is exactly 640 * 480 * 4 = 1,228,800 bytes are counted.
            video.PreviewCameraCaptured += (s, e) => frames += e.Length == 640 * 480 * 4 ? 1 : 0;
            video.CameraPreviewImageSizeChanged += (s, e) => size = e;
            video.ChangeCameraSettings(true, "cam0", "mic0", true, true, false);
            // The server receives two devices: one under the terminal's own unique id and one
            // named Camera1, both at 640 by 480.
            Assert.Equal(new[] { (terminal.UniqueId, 640, 480), ("Camera1", 640, 480) }, live.Devices.Select(d => (d.VideoDeviceId, d.Width, d.Height)));
            Assert.True(ServerFixture.WaitFor(() => frames > 2, 10));
            // The preview size event reports the same 640 by 480.
            Assert.Equal((640, 480), (size.Width, size.Height));
            // With these arguments and no camera name, only the entry under the terminal's id is
            // reported.
            video.ChangeCameraSettings(false, null, "mic0", false, true, false);
            Assert.Equal(new[] { terminal.UniqueId }, live.Devices.Select(d => d.VideoDeviceId));
            terminal.Disconnect();
        }

        [Fact]
        public void SonopostCameraSettingsReportTheChannelsAndPreviewOne()
        {
            // IsSonopost is a process-wide singleton flag, so its value is saved here and put back
            // in the finally block.
            var wasSonopost = CommonParameter.Instance.IsSonopost;
            CommonParameter.Instance.IsSonopost = true;
            try
            {
                var (terminal, video) = Connect("v2-live-sonopost");
                ImageSize size = null;
                video.CameraPreviewImageSizeChanged += (s, e) => size = e;
                var channels = new[]
                {
                    new CPVideoDeviceInfo { Id = "card0", Category = EnumLiveChannelCategory.Main, Width = 1280, Height = 720, FrameRate = 15 },
                    new CPVideoDeviceInfo { Id = "cam2", Category = EnumLiveChannelCategory.Camera2, Width = 320, Height = 240, FrameRate = 15 }
                };
                // Two channels are given and Camera2 is chosen for the preview, so the preview
                // size becomes Camera2's 320 by 240, while the terminal's own entry takes the Main
                // channel's width of 1280.
                video.ChangeCameraSettingsForSonopost(true, EnumLiveChannelCategory.Camera2, channels, "mic0", false,
                    new RainbowImageDetectConfig { IsDetectRainbowImage = true, CaptureCardList = new List<string> { "card0" } });
                Assert.Equal(new[] { (terminal.UniqueId, 1280), ("Camera2", 320) },
                    _fixture.Server.LiveV2Of("v2-live-sonopost").Devices.Select(d => (d.VideoDeviceId, d.Width)));
                Assert.True(ServerFixture.WaitFor(() => size != null, 10));
                Assert.Equal((320, 240), (size.Width, size.Height));
                // The capture cards listed in the detection config are handed to the driver
                // helper.
                Assert.Equal(new[] { "card0" }, CrossPlatformHelper.Instance.DriverHelper.CaptureCards);
                // Detection runs while the terminal is connected and stops with the disconnect.
                Assert.True(RainbowImageDetector.Instance.IsDetecting);
                terminal.Disconnect();
                Assert.False(RainbowImageDetector.Instance.IsDetecting);
            }
            finally
            {
                CommonParameter.Instance.IsSonopost = wasSonopost;
            }
        }

        [Fact]
        public void RtmpStartPushesTheNamedChannelUntilTheSizeChanges()
        {
            var (terminal, video) = Connect("v2-live-rtmp");
            var live = _fixture.Server.LiveV2Of("v2-live-rtmp");
            // Notices are raised off the test thread and read by the waits, hence the concurrent
            // queue.
            var notices = new ConcurrentQueue<LiveNotificationArgs>();
            video.LiveNotification += (s, e) => notices.Enqueue(e);
            video.ChangeCameraSettings(true, "cam0", null, false, true, false);
            // A start without outputs is only logged; then the server starts the push of the screen alone.
            Assert.True(Push("v2-live-rtmp", NotificationTypeEnum.RpcStartLiveToDevice, new StartLiveToDeviceNotification()));
            // The server then starts a push that names only the terminal's own device id.
            Assert.True(_fixture.Server.StartLiveV2("v2-live-rtmp", false, terminal.UniqueId));
            Assert.True(ServerFixture.WaitFor(() => live.States.Contains(DeviceLiveStateEnum.Pushing), 10));
            // The push is reported as live at the camera's 640 by 480.
            Assert.True(ServerFixture.WaitFor(() => notices.Any(n => n.IsLive && n.Width == 640 && n.Height == 480), 10));
            Assert.True(LiveVideoStatusChecker.Instance.IsPushing);
            // An empty merged-size list makes the terminal close the push: the server sees the
            // closing state and a notice with IsLive false arrives.
            Assert.True(Push("v2-live-rtmp", NotificationTypeEnum.RpcModifyDeviceMergedVideoSize,
                new ModifyDeviceMergedVideoSizeNotification { VideoDeviceInfos = new List<VideoDeviceDTO>() }));
            Assert.True(ServerFixture.WaitFor(() => live.States.Contains(DeviceLiveStateEnum.Closeing) && notices.Any(n => !n.IsLive), 10));
            Assert.False(LiveVideoStatusChecker.Instance.IsPushing);
            terminal.Disconnect();
        }

        [Fact]
        public void RtcStartKeepsTheHeartRatesOfAConsultationAndACourseUntilClosed()
        {
            const string name = "v2-live-rtc";
            var live = _fixture.Server.LiveV2Of(name);
            var cameraFrames = 0;
            // ScanCameraCacheHelper is a singleton, so the handler is kept in a variable to be
            // removed in the finally block; it counts only 640 by 480 frames.
            EventHandler<CPVideoFrameData> onCamera = (s, e) => cameraFrames += e.Width == 640 && e.Height == 480 ? 1 : 0;
            ScanCameraCacheHelper.Instance.ScanCameraVideoFrameDataArrived += onCamera;
            // VRTCMode makes the server start an RTC live; the config is set back to its default
            // afterwards.
            _fixture.Server.V2Config.LiveProtocolType = TransactionStatusEnum.VRTCMode;
            try
            {
                var (terminal, video) = Connect(name);
                var preview = new ConcurrentQueue<byte>();
                video.PreviewCameraCaptured += (s, e) => preview.Enqueue(e[0]);
                video.ChangeCameraSettings(true, "cam1", "mic1", true, true, false);
                Assert.True(ServerFixture.WaitFor(() => preview.Count > 2, 10));
                // The preview count just before the live starts, from which PreviewRestarted
                // judges the preview once the push is running.
                var previewed = preview.Count;
                Assert.True(ServerFixture.WaitFor(() => _fixture.Server.StartLiveV2(name, true), 10));
                Assert.True(ServerFixture.WaitFor(() => live.States.Contains(DeviceLiveStateEnum.Pushing) && cameraFrames > 2, 10));
                Assert.True(ServerFixture.PreviewRestarted(preview, previewed));
                // Among all recorded HTTP calls, picks this device's Pushing report by its token
                // and checks that it carries the room number the server assigned.
                var pushing = _fixture.Server.Http.Calls.Where(c => c.Method == "IDeviceService.ReportLiveStateAsync")
                    .Select(c => JsonSerializer.Deserialize<ReportLiveStateRequest>(c.Params))
                    .First(r => r.Token == _fixture.Server.V2Tokens[name] && r.LiveState == DeviceLiveStateEnum.Pushing);
                Assert.Equal(live.RoomNo, pushing.RoomNo);

                // A consultation heart rate every second for room c-1; at least two beats must
                // arrive.
                Assert.True(Push(name, NotificationTypeEnum.RpcStartConsolutionHeartRateToDevice,
                    new StartConsolutionHeartRateToDeviceNotification { LiveRoomCode = "c-1", IntervalSeconds = 1 }));
                Assert.True(HeartRatesCounted(live, "c-1", 2));
                Assert.True(LiveVideoStatusChecker.Instance.IsConsultationLiving);
                // Changing the consultation moves the beats to the new code c-2.
                Assert.True(Push(name, NotificationTypeEnum.RpcChangeConsultation, new ChangeConsultationToDeviceNotification { ConsultationCode = "c-2" }));
                Assert.True(HeartRatesCounted(live, "c-2", 1));
                Assert.True(Push(name, NotificationTypeEnum.RpcCloseConsolutionHeartRateToDevice, new CloseConsolutionHeartRateToDeviceNotification { LiveRoomCode = "c-2" }));
                // The course's keeper starts only once the consultation's has stopped.
                Assert.True(Push(name, NotificationTypeEnum.RpcStartEducationHeartRateToDevice,
                    new StartEducationHeartRateToDeviceNotification { LiveRoomCode = "e-1", IntervalSeconds = 1 }));
                // Course beats for e-1 start after the consultation keeper for c-2 was closed.
                Assert.True(HeartRatesCounted(live, "e-1", 1));
                Assert.True(Push(name, NotificationTypeEnum.RpcCloseCourseHeartRateToDevice, new CloseCourseHeartRateToDeviceNotification { LiveRoomCode = "e-1" }));
                // Closing the course keeper clears the education living flag, which the test waits
                // for.
                Assert.True(ServerFixture.WaitFor(() => !LiveVideoStatusChecker.Instance.IsEducationLiving, 10));

                // The server closes the live and the device reports the closing state.
                Assert.True(_fixture.Server.CloseLiveV2(name));
                Assert.True(ServerFixture.WaitFor(() => live.States.Contains(DeviceLiveStateEnum.Closeing), 10));
                terminal.Disconnect();
            }
            finally
            {
                _fixture.Server.V2Config.LiveProtocolType = default;
                ScanCameraCacheHelper.Instance.ScanCameraVideoFrameDataArrived -= onCamera;
            }
        }

        [Fact]
        public void ListsBrandsModelsAndTheirResolutionAndTestsTheSpeed()
        {
            // The server's brands are shared with the V1 tests: this one is taken away again.
            _fixture.Server.AddRecommendedResolution("BrandV2", "M1", 1280, 720);
            _fixture.Server.AddRecommendedResolution("BrandV2", "M2", 1920, 1080);
            var (terminal, video) = Connect("v2-live-brands");
            try
            {
                Assert.Contains("BrandV2", video.GetBrandList());
                // Models are listed for the brand in the order they were added.
                Assert.Equal(new[] { "M1", "M2" }, video.GetModelList("BrandV2"));
                var resolution = video.GetRecommandResolution("BrandV2", "M2");
                Assert.Equal(("BrandV2", "M2", 1920, 1080), (resolution.Brand, resolution.Model, resolution.Width, resolution.Height));
            }
            finally
            {
                // Runs even when an assertion above fails, so no other test sees the added brand.
                _fixture.Server.PushLiveConfigs.RemoveAll(c => c.Brand == "BrandV2");
            }
            // The speed test creates live room info on the server; the matching call's parameters
            // include SN- followed by this account's name.
            Assert.True(video.StartSpeedTest());
            Assert.Contains(_fixture.Server.Http.Calls, c => c.Method == "IDeviceService.CreateLiveRoomInfoAsync" && c.Params.Contains("SN-v2-live-brands"));
            terminal.Disconnect();
        }

        [Fact]
        public void SonopostCapturesAnImageAndRecordsAVideo()
        {
            // The Sonopost flag is process-wide and is restored in the finally block.
            var wasSonopost = CommonParameter.Instance.IsSonopost;
            CommonParameter.Instance.IsSonopost = true;
            try
            {
                var (terminal, video) = Connect("v2-live-capture");
                string image = null, record = null;
                video.CaptureImageGenerated += (s, e) => image = e;
                video.RecordVideoGenerated += (s, e) => record = e;
                // A single Main channel of 320 by 240 at 20 frames a second is the capture source.
                video.ChangeCameraSettingsForSonopost(false, EnumLiveChannelCategory.Main,
                    new[] { new CPVideoDeviceInfo { Id = "card0", Category = EnumLiveChannelCategory.Main, Width = 320, Height = 240, FrameRate = 20 } },
                    null, false, new RainbowImageDetectConfig());
                try
                {
                    // Real-time capture is turned on here and off again in the inner finally
                    // block, even if an assertion fails.
                    video.ChangeRealTimeCaptureSetting(true);
                    // Reads the current capture frame as base64 text; the waits below compare
                    // successive values of it.
                    string Frame() => video.GetCurrentCaptureFrame().Base64Data;
                    Assert.True(ServerFixture.WaitFor(() => Frame() != "", 10));
                    video.CaptureCurrentImage();
                    Assert.True(ServerFixture.WaitFor(() => image != null, 10));
                    video.StartRecordVideo();
                    // Waits for three changes of the current frame so the recording spans at least
                    // three frames.
                    for (var i = 0; i < 3; i++)
                    {
                        var last = Frame();
                        Assert.True(ServerFixture.WaitFor(() => Frame() != last, 10));
                    }
                    // The recorded file's path arrives through RecordVideoGenerated.
                    video.StopRecordVideo(false);
                    Assert.True(ServerFixture.WaitFor(() => record != null, 10));
                    // The captured image is a file of one frame, the recording a file of at least
                    // three.
                    using (var vid = new AlsarenImageData(image))
                    {
                        Assert.Equal(1, vid.ImageCount);
                    }
                    using (var vid = new AlsarenImageData(record))
                    {
                        Assert.True(vid.ImageCount >= 3);
                    }
                }
                finally
                {
                    video.ChangeRealTimeCaptureSetting(false);
                }
                terminal.Disconnect();
            }
            finally
            {
                CommonParameter.Instance.IsSonopost = wasSonopost;
            }
        }
    }
}
