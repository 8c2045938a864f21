/*
 * Checks the LiveVideo feature of a V1 terminal on both device kinds. A normal device previews its
 * camera, reports its settings to the server and pushes while the server's live session is open.
 * With IsSonopost on, Connect hands out the multi-channel kind, which reads recommended
 * resolutions from the server, reports one channel per device and follows the server's push
 * configuration. Results are read back through LiveOf and LiveService and polled with WaitFor,
 * since frames and states arrive after the calls return.
 */
using System.Collections.Concurrent;
using System.Linq;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    [Collection("server")]
    public class V1LiveTests
    {
        private readonly ServerFixture _fixture;

        public V1LiveTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private (IvCloudTerminal, ILiveVideo) Connect(string name)
        {
            var terminal = new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo(name, "pw", features: TerminalFeatureType.LiveVideo));
            return (terminal, terminal.GetFeature<ILiveVideo>(TerminalFeatureType.LiveVideo));
        }

        [Fact]
        public void NormalDevicePushesWhileTheServerWants()
        {
            var server = _fixture.Server;
            var account = server.AddAccount("live-normal", "pw", "Clinic L");
            var live = server.LiveOf("live-normal");
            var (terminal, video) = Connect("live-normal");
            Assert.IsType<LiveVideo>(video);
            var frames = 0;
            ImageSize size = null;
            // Counts only frames of 640x480 at four bytes a pixel, 1228800 bytes, matching the
            // screen size set in V1ConnectionInfo.
            video.PreviewCameraCaptured += (s, e) => frames += e.Length == 640 * 480 * 4 ? 1 : 0;
            video.CameraPreviewImageSizeChanged += (s, e) => size = e;
            video.ChangeCameraSettings(true, "cam0", "mic0", true, true, false);
            // The camera setting must reach the server and at least three full frames arrive
            // within 10 seconds.
            Assert.True(ServerFixture.WaitFor(() => live.CameraSetting != null && frames > 2, 10));
            Assert.True(live.LiveEnabled && live.CameraLiveEnabled);
            Assert.Equal((640, 480, 640, 480), (live.CameraSetting.TerminalWidth, live.CameraSetting.TerminalHeight, live.CameraSetting.CameraWidth, live.CameraSetting.CameraHeight));
            Assert.Equal((640, 480), (size.Width, size.Height));

            Assert.True(video.StartSpeedTest());
            // The speed test asks the server for a live room sign, which shows up among the V1
            // messages received.
            Assert.Contains(server.V1.Received, m => m is GetLiveRoomSignRequest);

            Assert.True(server.StartLive("live-normal"));
            // A push counts as running only once Pushing is reported and at least one heart rate
            // has arrived; the status checker singleton then reads as pushing.
            Assert.True(ServerFixture.WaitFor(() => live.States.Contains("Pushing") && live.HeartRates > 0, 10));
            Assert.True(LiveVideoStatusChecker.Instance.IsPushing);
            // Exactly one live-service session for the account while pushing; after CloseLive the
            // wait expects none and the checker no longer reports a push.
            Assert.Single(server.LiveService.SessionsOf(account.Id));
            server.CloseLive("live-normal");
            Assert.True(ServerFixture.WaitFor(() => !server.LiveService.SessionsOf(account.Id).Any(), 10));
            Assert.False(LiveVideoStatusChecker.Instance.IsPushing);
            terminal.Disconnect();
        }

        [Fact]
        public void SonopostDevicePushesItsChannelsAsTheServerConfiguresThem()
        {
            var server = _fixture.Server;
            var account = server.AddAccount("live-sonopost", "pw", "Clinic S");
            var live = server.LiveOf("live-sonopost");
            server.AddRecommendedResolution("Acme", "C1", 1280, 720);
            server.AddRecommendedResolution("Acme", "C2", 1920, 1080);
            // IsSonopost is process-wide and decides which feature type Connect returns, so it is
            // set before Connect and restored in finally for the other tests.
            var wasSonopost = CommonParameter.Instance.IsSonopost;
            CommonParameter.Instance.IsSonopost = true;
            try
            {
                var (terminal, video) = Connect("live-sonopost");
                Assert.IsType<LiveVideoForSonopost>(video);
                Assert.Equal(new[] { "Acme" }, video.GetBrandList());
                Assert.Equal(new[] { "C1", "C2" }, video.GetModelList("Acme"));
                var resolution = video.GetRecommandResolution("Acme", "C2");
                Assert.Equal((1920, 1080), (resolution.Width, resolution.Height));

                ImageSize size = null;
                video.CameraPreviewImageSizeChanged += (s, e) => size = e;
                var preview = new ConcurrentQueue<byte>();
                video.PreviewCameraCaptured += (s, e) => preview.Enqueue(e[0]);
                var devices = new[] { (EnumLiveChannelCategory.Main, 320, 240), (EnumLiveChannelCategory.UltraVision, 160, 120) }
                    .Select(d => new CPVideoDeviceInfo { Id = "dev-" + d.Item1, Category = d.Item1, Width = d.Item2, Height = d.Item3, FrameRate = 20, IsEnable = true, IsAvailable = true });
                // UltraVision is the channel given for preview, so the wait below expects a
                // preview width of 160, not the main channel's 320.
                video.ChangeCameraSettingsForSonopost(true, EnumLiveChannelCategory.UltraVision, devices, new RainbowImageDetectConfig(), "mic0", false);
                Assert.Equal(new[] { "Main:320x240", "UltraVision:160x120" }, live.Channels.Select(c => $"{c.Name}:{c.Width}x{c.Height}"));
                Assert.True(ServerFixture.WaitFor(() => size?.Width == 160 && preview.Count > 2, 10));
                // Marks how many frames came before the push, for PreviewRestarted to look past.
                var previewed = preview.Count;

                Assert.True(server.StartSonopostLive("live-sonopost"));
                Assert.True(ServerFixture.WaitFor(() => live.States.Contains("Main:Pushing") && live.States.Contains("UltraVision:Pushing") && live.HeartRates > 0, 10));
                // Starting the push restarts the capture, so preview frame numbers drop and then
                // climb by one again.
                Assert.True(ServerFixture.PreviewRestarted(preview, previewed));
                Assert.Contains("Main:EnterRoom_Success", live.States);
                server.CloseLive("live-sonopost");
                Assert.True(ServerFixture.WaitFor(() => !server.LiveService.SessionsOf(account.Id).Any(), 10));

                var channels = live.Channels;
                Assert.True(server.ChangePushLiveConfig("live-sonopost", LiveDataMode.Separate, LiveProtocol.RTMP));
                // The wait compares list references, so any new channel list the server stores
                // after the config change ends it.
                Assert.True(ServerFixture.WaitFor(() => live.Channels != channels, 10));
                // Cleared before starting Main alone, so the last check can expect exactly one
                // Main:Pushing entry.
                live.States.Clear();
                server.StartSonopostLive("live-sonopost", "Main");
                Assert.True(ServerFixture.WaitFor(() => live.States.Contains("Main:Pushing"), 10));
                Assert.Equal(new[] { "Main:Pushing" }, live.States);
                terminal.Disconnect();
            }
            finally
            {
                CommonParameter.Instance.IsSonopost = wasSonopost;
            }
        }
    }
}
