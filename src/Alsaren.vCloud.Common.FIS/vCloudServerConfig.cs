/*
 * Holds server-provided client settings in one process-wide instance. They cover thumbnail upload
 * and patient handling, the heartbeat intervals for the server, live consultation and remote
 * control, merged video size and channel merging, the RTC choice, the live protocol and the web
 * URL. Values are plain settable properties with no validation, so unset ones read as their type
 * defaults.
 */
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS
{
    internal class vCloudServerConfig
    {
        private static vCloudServerConfig _instance;

        /// <summary>
        /// The instance is created on first access and reused after that, so all callers share and
        /// change the same object.
        /// </summary>
        public static vCloudServerConfig Instance => _instance ?? (_instance = new vCloudServerConfig());

        /// <summary>
        /// 是否上传缩略图
        /// </summary>
        public bool IsUploadThumbnail { get; set; }
        /// <summary>
        /// 病患信息处理类型
        /// </summary>
        public OrganizationPatientTypeEnum PatientType { get; set; }
        /// <summary>
        /// 向服务器发送心跳间隔(s)
        /// </summary>
        public int HeartRateSeconds { get; set; }
        /// <summary>
        /// 推送通知URL
        /// </summary>
        public string NotificationUrl { get; set; }
        /// <summary>
        /// 视频是否按渠道合并
        /// </summary>
        public bool MergedChannel { get; set; }
        /// <summary>
        /// 实时会诊心跳发送间隔(秒)
        /// </summary>
        public int LiveConsultationRateSeconds { get; set; }
        /// <summary>
        /// 合并输出宽度
        /// </summary>
        public int MergedVideoOutputWidth { get; set; }
        /// <summary>
        /// 合并输出的高度
        /// </summary>
        public int MergedVideoOutputHeight { get; set; }
        /// <summary>
        /// 是否使用自研的RTC服务 
        /// </summary>
        public bool IsSelfRtcService { get; set; }
        /// <summary>
        /// 远程控制的发送间隔
        /// </summary>
        public int RemoteControlHeartRateSeconds { get; set; }
        /// <summary>
        /// 服务实时视频传输协议
        /// </summary>
        public string LiveProtocol { get; set; }
        /// <summary>
        /// 实时录像传输协议类型
        /// </summary>
        public TransactionStatusEnum LiveProtocolType { get; set; }

        /// <summary>
        /// FISWebUrl is left out of ToString, so it never shows in that text.
        /// </summary>
        public string FISWebUrl { get; set; }

        /// <summary>
        /// Builds a comma-separated name:value list of the other settings. For a fresh instance it
        /// starts "IsUploadThumbnail:False,PatientType:...".
        /// </summary>
        public override string ToString()
        {
            return
                $"IsUploadThumbnail:{IsUploadThumbnail}," +
                $"PatientType:{PatientType}," +
                $"HeartRateSeconds:{HeartRateSeconds}," +
                $"NotificationUrl:{NotificationUrl}," +
                $"MergedChannel:{MergedChannel}," +
                $"LiveConsultationRateSeconds:{LiveConsultationRateSeconds}," +
                $"MergedVideoOutputWidth:{MergedVideoOutputWidth}," +
                $"MergedVideoOutputHeight:{MergedVideoOutputHeight}," +
                $"IsSelfRtcService:{IsSelfRtcService}," +
                $"RemoteControlHeartRateSeconds:{RemoteControlHeartRateSeconds}," +
                $"LiveProtocol:{LiveProtocol}," +
                $"LiveProtocolType:{LiveProtocolType}";
        }
    }
}
