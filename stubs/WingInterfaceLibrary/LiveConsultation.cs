// Stands in for WingInterfaceLibrary.LiveConsultation (the vCloud V2 interface library, not served by any registry): the live
// consultation requests, results and members, in the namespaces the SDK imports them from; members as the SDK's code uses them.
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Comment;
using WingInterfaceLibrary.DTO.Measure;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Request;

namespace WingInterfaceLibrary.LiveConsultation
{
    public class LiveConsultationHeartRateRequest
    {
        public string ConsultationCode { get; set; }
    }

    public class LiveConsultationHeartRateResult
    {
        public string ConsultationCode { get; set; }
    }

    public class InitiateLiveConsultationRequest
    {
    }

    public class AcceptLiveConsultationRequest
    {
    }

    public class JoinLiveConsultationRequest
    {
    }

    public class LeaveLiveConsultationRequest
    {
    }

    public class LeaveLiveConsultationResult
    {
    }

    public class InitiateLiveConsultationResult
    {
        public string ConsultationCode { get; set; }

        public int RoomNo { get; set; }

        public int AppId { get; set; }

        public TransactionStatusEnum LiveProtocol { get; set; }

        public string InitiatorCode { get; set; }

        public string UserSign { get; set; }

        public List<LiveConsultationMember> MemberLiveDatas { get; set; }
    }

    public class AcceptLiveConsultationResult
    {
        public string ConsultationCode { get; set; }

        public int RoomNo { get; set; }

        public int AppId { get; set; }

        public TransactionStatusEnum LiveProtocol { get; set; }

        public string UserCode { get; set; }

        public string UserSign { get; set; }

        public List<LiveConsultationMember> MemberLiveDatas { get; set; }
    }

    public class JoinLiveConsultationResult
    {
        public string ConsultationCode { get; set; }

        public int RoomNo { get; set; }

        public int AppId { get; set; }

        public TransactionStatusEnum LiveProtocol { get; set; }

        public string UserCode { get; set; }

        public string UserSign { get; set; }

        public List<LiveConsultationMember> MemberLiveDatas { get; set; }
    }

    public class LiveConsultationMember
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public LiveMemberEnum MemberType { get; set; }

        public int SortLevel { get; set; }

        public LoginSource LoginSource { get; set; }

        public bool IsOnline { get; set; }

        public bool MergedChannel { get; set; }

        public bool SupportRtc { get; set; }

        public LiveData LiveData { get; set; }

        public List<VideoDeviceOutputInfo> VideoDeviceInfos { get; set; }
    }

    /// <summary>The push and pull addresses of one member or video device.</summary>
    public class LiveData
    {
        public string RtmpPushUrl { get; set; }

        public string RtmpPullUrl { get; set; }

        public string HttpPullUrl { get; set; }

        public string HlsPullUrl { get; set; }
    }

    public class VideoDeviceOutputInfo
    {
        public string VideoDeviceId { get; set; }

        public VideoDeviceSourceTypeEnum VideoDeviceSourceType { get; set; }

        public int OutputWidth { get; set; }

        public int OutputHeight { get; set; }

        public int VideoFps { get; set; }

        public int VideoBitrate { get; set; }

        public int MinVideoBitrate { get; set; }

        public LiveData LiveData { get; set; }
    }

    public class ReportVideoDeviceInfoRequest
    {
    }

    public class ReportVideoDeviceInfoResult
    {
    }

    public class UploadConsultationDataRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }

        public string FileToken { get; set; }

        public long FileSize { get; set; }

        public string Application { get; set; }

        public string ApplicationCategory { get; set; }

        public RemedicalFileDataTypeEnum FileDataType { get; set; }

        public string PreviewFileToken { get; set; }

        public string CoverImageToken { get; set; }

        public MeasuredResultsDTO MeasuredResult { get; set; }

        public ScanImageDTO CommentResult { get; set; }
    }

    public class ChangeConsultationToDeviceNotification
    {
    }
}

namespace WingInterfaceLibrary.LiveConsultation.Consultation
{
    public class FindConsultationDetailRequest
    {
    }

    public class InteractiveBoardDataDTO
    {
        public string BoardData { get; set; }
    }
}
