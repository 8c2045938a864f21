// Stands in for WingInterfaceLibrary.LiveConsultation (the vCloud V2 interface library, not served by any registry): the live
// consultation requests, results and members, in the namespaces the SDK imports them from; members as the SDK's code uses them.
using System.Collections.Generic;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using WingInterfaceLibrary.DTO.Comment;
using WingInterfaceLibrary.DTO.Measure;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.LiveConsultation.Consultation;
using WingInterfaceLibrary.Request;

namespace WingInterfaceLibrary.LiveConsultation
{
    public class LiveConsultationHeartRateRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }
    }

    public class LiveConsultationHeartRateResult
    {
        public string ConsultationCode { get; set; }
    }

    public class InitiateLiveConsultationRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }

        public bool CheckOnly { get; set; }
    }

    public class AcceptLiveConsultationRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }

        public bool CheckOnly { get; set; }
    }

    public class JoinLiveConsultationRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }

        public bool CheckOnly { get; set; }
    }

    public class LeaveLiveConsultationRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }
    }

    public class LeaveLiveConsultationResult
    {
        public string ConsultationCode { get; set; }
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

        public List<InteractiveBoardDataDTO> InteractiveBoardDatas { get; set; }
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

        public List<InteractiveBoardDataDTO> InteractiveBoardDatas { get; set; }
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

        public string VideoDeviceSign { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public VideoDeviceSourceTypeEnum VideoDeviceSourceType { get; set; }

        public int OutputWidth { get; set; }

        public int OutputHeight { get; set; }

        public int VideoFps { get; set; }

        public int VideoBitrate { get; set; }

        public int MinVideoBitrate { get; set; }

        public LiveData LiveData { get; set; }
    }

    /// <summary>A device the terminal can push (its source kind as the SDK's live video names it, numbered as
    /// VideoDeviceSourceTypeEnum).</summary>
    public class VideoDeviceInfo
    {
        public string VideoDeviceId { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public EnumVideoDeviceSourceType VideoDeviceSourceType { get; set; }
    }

    public class ReportVideoDeviceInfoRequest : TokenRequest
    {
        public List<VideoDeviceInfo> VideoDeviceInfos { get; set; }

        public bool LiveOpened { get; set; }
    }

    public class ReportVideoDeviceInfoResult
    {
        public bool Success { get; set; }

        public List<VideoDeviceOutputInfo> VideoDeviceOutputInfos { get; set; }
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
        public string ConsultationCode { get; set; }
    }
}

namespace WingInterfaceLibrary.LiveConsultation.Consultation
{
    public class FindConsultationDetailRequest : TokenRequest
    {
        public string ConsultationCode { get; set; }

        public bool IsShowOriginal { get; set; }
    }

    public class InteractiveBoardDataDTO
    {
        public string BoardData { get; set; }
    }
}
