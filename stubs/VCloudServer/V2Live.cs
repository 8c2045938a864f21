// The stand-in server's live answers to the V2 terminal: the video devices a device reports (answered with the output of
// each), its live states, the brands and models of capture devices with their recommended resolutions (those of V1Live.cs),
// a room for the speed test and the push heart rates of a consultation or a course while the device pushes; and the
// notifications that start a device's push on the devices it reported, and close it.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.Education;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Notifications.Live;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Request.Education;
using WingInterfaceLibrary.Result.Device;

namespace VCloudServer
{
    /// <summary>What the server knows of a V2 device's live: the devices it reported, the states it reported and its room.</summary>
    public class LiveDeviceV2
    {
        public List<VideoDeviceInfo> Devices { get; set; } = new List<VideoDeviceInfo>();

        public ConcurrentQueue<DeviceLiveStateEnum> States { get; } = new ConcurrentQueue<DeviceLiveStateEnum>();

        /// <summary>The push heart rates counted by consultation or course code.</summary>
        public ConcurrentDictionary<string, int> HeartRates { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>The room of the running live, 0 when none.</summary>
        public int RoomNo { get; set; }
    }

    public partial class StandInServer
    {
        public ConcurrentDictionary<string, LiveDeviceV2> LivesV2 { get; } = new ConcurrentDictionary<string, LiveDeviceV2>();

        public LiveDeviceV2 LiveV2Of(string terminalName) => LivesV2.GetOrAdd(terminalName, n => new LiveDeviceV2());

        partial void AddV2LiveHandlers()
        {
            Http.Rpc<ReportVideoDeviceInfoRequest>(nameof(IDeviceService), "ReportVideoDeviceInfoAsync", request =>
            {
                var live = LiveV2Of(V2Account(request.Token).Name);
                live.Devices = request.VideoDeviceInfos ?? new List<VideoDeviceInfo>();
                return new ReportVideoDeviceInfoResult
                {
                    Success = true, VideoDeviceOutputInfos = live.Devices.Select(d => new VideoDeviceOutputInfo
                    {
                        VideoDeviceId = d.VideoDeviceId, VideoDeviceSourceType = (VideoDeviceSourceTypeEnum)d.VideoDeviceSourceType, Width = d.Width,
                        Height = d.Height, OutputWidth = d.Width, OutputHeight = d.Height, VideoFps = 15
                    }).ToList()
                };
            });
            Http.Rpc<ReportLiveStateRequest>(nameof(IDeviceService), "ReportLiveStateAsync", request =>
            {
                LiveV2Of(V2Account(request.Token).Name).States.Enqueue(request.LiveState);
                return true;
            });
            Http.Rpc<GetBrandsRequest>(nameof(IDeviceService), "GetBrandsAsync", request =>
            {
                V2Account(request.Token);
                return PushLiveConfigs.Select(c => c.Brand).ToList();
            });
            Http.Rpc<GetModelsRequest>(nameof(IDeviceService), "GetModelsAsync", request =>
            {
                V2Account(request.Token);
                return ModelConfigs(request.Brand).Select(m => m.Model).ToList();
            });
            Http.Rpc<SyncBrandModelOutputConfigRequest>(nameof(IDeviceService), "SyncBrandModelOutputConfigAsync", request =>
            {
                V2Account(request.Token);
                return ModelConfigs(request.Brand).Select(m => new BrandModelOutputConfigDTO
                {
                    IsSelect = m.Model == request.Model, VideoWidth = m.RecommendWidth, VideoHeight = m.RecommendHeight
                }).ToList();
            });
            Http.Rpc<LiveHeartRateRequest>(nameof(IEducationService), "HeartRateAsync", request =>
                new LiveHeartRateResult { LiveCode = PushHeartRate(request.Token, request.LiveCode) });
        }

        private List<PushLiveModelConfigMessage> ModelConfigs(string brand) =>
            PushLiveConfigs.FirstOrDefault(c => c.Brand == brand)?.PushLiveModelConfigs ?? new List<PushLiveModelConfigMessage>();

        /// <summary>A push heart rate keeps its code alive while the device pushes; else the consultation is gone (833).</summary>
        private string PushHeartRate(string token, string code)
        {
            var live = LiveV2Of(V2Account(token).Name);
            if (live.States.LastOrDefault() != DeviceLiveStateEnum.Pushing)
            {
                throw new RpcError(833, "not living");
            }
            live.HeartRates.AddOrUpdate(code, 1, (_, n) => n + 1);
            return code;
        }

        /// <summary>Opens a room and starts the device's push on the devices it reported, or on the named ones (by the id it
        /// reported): each with its sign in the room (V2Config.LiveProtocolType VRTCMode) or its RTMP address; merged into one
        /// 1280x720 picture, or channel by channel.</summary>
        public bool StartLiveV2(string terminalName, bool merged, params string[] deviceIds)
        {
            if (!Accounts.TryGetValue(terminalName, out var account))
            {
                return false;
            }
            var live = LiveV2Of(terminalName);
            var rtc = V2Config.LiveProtocolType == TransactionStatusEnum.VRTCMode;
            live.RoomNo = Interlocked.Increment(ref _lastRoomId);
            return PushV2(terminalName, NotificationEnum.NotificationTypeEnum.RpcStartLiveToDevice, new StartLiveToDeviceNotification
            {
                AppId = LiveAppId, RoomNo = live.RoomNo, MergedChannel = merged, MergedVideoOutputWidth = 1280, MergedVideoOutputHeight = 720,
                VideoDeviceOutputList = live.Devices.Where(d => deviceIds.Length == 0 || deviceIds.Contains(d.VideoDeviceId)).Select(d => new VideoDeviceOutputInfo
                {
                    VideoDeviceId = d.VideoDeviceId, VideoDeviceSign = rtc ? LiveSign($"{account.Id}_{d.VideoDeviceId}") : null,
                    VideoDeviceSourceType = (VideoDeviceSourceTypeEnum)d.VideoDeviceSourceType, Width = d.Width, Height = d.Height, OutputWidth = d.Width,
                    OutputHeight = d.Height, VideoFps = 15, LiveData = rtc ? null : new LiveData { RtmpPushUrl = $"rtmp://127.0.0.1/live/{account.Id}_{d.VideoDeviceId}" }
                }).ToList()
            });
        }

        /// <summary>Closes the device's room (RpcCloseLiveToDevice).</summary>
        public bool CloseLiveV2(string terminalName)
        {
            LiveV2Of(terminalName).RoomNo = 0;
            return PushV2(terminalName, NotificationEnum.NotificationTypeEnum.RpcCloseLiveToDevice, new CloseLiveToDeviceNotification());
        }
    }
}
