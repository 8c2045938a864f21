/*
 * Declares two versions of the consultation feature contract. IConsultation, built on IFeature,
 * covers login, hospital and expert lookup, starting, accepting and ending live consultations,
 * emergency requests, consultation records and the interactive board. It raises events for
 * incoming video frames, requests, disconnects and record changes. IConsultationV2, built on
 * IFeatureV2, keeps the video, request, member and board events. Most of its calls take DTOs, sit
 * in a region named for Flutter, and return a ResultInfoDTO.
 */
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Args;
using Alsaren.vCloud.Common.FIS;
using Alsaren.vCloud.Common.FIS.FLYINSONOLogin;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Live;
namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Methods that drive a live call report back through LiveStates, while record operations
    /// return bool.
    /// </summary>
    public interface IConsultation : IFeature, IDisposable
    {
        void Login(string userName, string password, bool isScanLogin);
        void LogOff();
        string GetQRCodeInfoForScanLogin();
        OrganizationInfo GetHospitalInfo();
        event EventHandler<FLYINSONOUserLoginStatusArgs> UserStatusChanged;
        IEnumerable<DoctorInfo> GetExperts(string hospitalId);
        /// <summary>
        /// There are two frame types: ultrasound image and camera frames use CPVideoFrameData,
        /// while local and remote consultation video use ConsultationVideoFrameData.
        /// </summary>
        event EventHandler<CPVideoFrameData> UltrasoundImageFrameArrived;
        event EventHandler<CPVideoFrameData> UltrasoundCameraFrameArrived;
        event EventHandler<ConsultationVideoFrameData> ConsultationLocalVideoFrameArrived;
        event EventHandler<ConsultationVideoFrameData> ConsultationRemoteVideoFrameArrived;
        event EventHandler<ConsultationInfo> ConsultationRequestArrived;
        event EventHandler<ConsultationInfo> JoinConsultationNotifyArrived;
        event EventHandler<ConsultationSubscriberInfo> RejectConsultationNotifyArrived;
        event EventHandler<ConsultationDisconnectedType> ConsultationDisconnected;

        event EventHandler<CollectionChangedArgs<ConsultationRecord>> ConsultationRecordsChanged;
        event EventHandler<ConsultationRecord> ConsultationRecordUpdated;
        event EventHandler<ConsultationMemberNotificaiton> ConsultationMemberChangedNotificationArrived;
        event EventHandler<InteractiveBoardInfo> InteractiveBoardInfoArrived;
        event EventHandler<string> ClearInteractiveBoardArrived;


        event EventHandler<DoctorInfo> EmergencyConsultationRequestArrived;

        /// <summary>
        /// The accepting side names the hardware ids of the camera, microphone and speaker to use
        /// for the call.
        /// </summary>
        LiveStates AcceptConsultation(string videoHardwareId, string micHardwareId, string speakerHardwareId);
        LiveStates RejectConsultation();
        LiveStates HangupConsultation();


        /// <summary>
        /// The requesting side names its recipients as well as its local capture and playback
        /// devices.
        /// </summary>
        LiveStates RequestConsultation(List<RecipientInfo> recipients, string cameraHardwareId, string micHardwareId, string speakerHardwareId);
        LiveStates CancelConsultationRequest(bool forceClosed);
        LiveStates GetCurrentConsultationLiveStates();


        bool ApplyConsultationRecord(ConsultationRecord consultationRecord);
        bool DeleteConsultationRecord(string consultationId);
        bool WithDrawConsultationRecord(string consultationId);

        bool UpdateConsultationRecord(ConsultationRecord consultationRecord);

        bool ArrangeConsultationRecord(ConsultationRecord consultationRecord);

        void SetCurrentConsultationRecord(string consultationId);
        bool SendInteractiveBoardData(string jsonData);

        bool ClearInteractiveBoardData();

        IEnumerable<byte[]> GetCurrentConsultationRecordReportImage();
        /// <summary>
        /// Paged by startIndex and pageSize and narrowed by a filter; it returns a bool rather than
        /// the records themselves.
        /// </summary>
        bool GetConsultationRecordList(int startIndex, int pageSize, ConsultationRecordFilter consultationRecordFilter);



        /// <summary>
        /// Unlike the other call methods, this one returns EnumEmergencyConsultationResult, which
        /// tells busy experts apart from offline ones.
        /// </summary>
        EnumEmergencyConsultationResult RequestEmergencyConsultation(string cameraId, string micId, string speakerId);
        LiveStates CancelEmergencyConsultation();

        LiveStates AcceptEmergencyConsultation(string cameraId, string micId, string speakerId);
        LiveStates RejectEmergencyConsultation();

        event EventHandler<List<string>> MuteVideoUserListNotifyArrived;



    }

    /// <summary>
    /// This version has no login, record or emergency-call members, and it adds ConsultationUrl
    /// plus the DTO-based calls.
    /// </summary>
    public interface IConsultationV2 : IFeatureV2, IDisposable
    {
        /// <summary>
        /// 从专家账号发起请求时，会发起登录的Url里带的serverInfo
        /// </summary>
        string ConsultationUrl { get; }
        event EventHandler<CPVideoFrameData> UltrasoundImageFrameArrived;
        event EventHandler<CPVideoFrameData> UltrasoundCameraFrameArrived;
        event EventHandler<ConsultationVideoFrameData> ConsultationLocalVideoFrameArrived;
        event EventHandler<ConsultationVideoFrameData> ConsultationRemoteVideoFrameArrived;
        event EventHandler<ConsultationInfo> ConsultationRequestArrived;
        event EventHandler<ConsultationDisconnectedType> ConsultationDisconnected;
        event EventHandler<ConsultationMemberNotificaiton> ConsultationMemberChangedNotificationArrived;
        event EventHandler<InteractiveBoardInfo> InteractiveBoardInfoArrived;
        event EventHandler<string> ClearInteractiveBoardArrived;
        LiveStates GetCurrentConsultationLiveStates();

        event EventHandler<List<string>> MuteVideoUserListNotifyArrived;
        #region Flutter 需要的接口

        /// <summary>
        /// Two overloads: one takes a full request DTO with camera, microphone and speaker ids, and
        /// the other takes an RTMP-push-only DTO with no speaker id.
        /// </summary>
        ResultInfoDTO StartLiveConsultationFromFlutter(LiveConsultationRequestDTO liveConsultationRequestDTO, string cameraId, string micId, string speakerId);


        ResultInfoDTO StartLiveConsultationFromFlutter(StartOnlyForRtmpPushingDTO startOnlyForRtmpPushingDTO, string cameraId, string micId);



        ResultInfoDTO HangupLiveConsultationFromFlutter(bool isInteractiveExit);

        string GetUserInfo(string token);
        ResultInfoDTO SwitchToLocalPatientFromFlutter(SwitchToLocalPatientRequestDTO findConsultaitonDetailDTO);


        event EventHandler<Remedicals.vCloudExamInfo> SwitchToLocalPatientEvent;

        bool UpdatePatientPairInfo(Remedicals.PatientPairInfo patientPairInfo);

        ResultInfoDTO ChangeLiveConsultationFromFlutter(ChangeLiveConsultationRequestDTO changeLiveConsultation0RequestDTO);

        ResultInfoDTO LiveConsultationMemberChangedFromFlutter(ConsultationMemberChangeDTO consultationMemberChangeDTO);


        ResultInfoDTO ReceiveWhiteBoardDataFromFlutter(WhiteBoardDataDTO whiteBoardDataDTO);

        ResultInfoDTO SendFlutterLiveConsultationInfo(FlutterLiveConsultationInfo flutterLiveConsultationInfo);

        /// <summary>
        /// Turns one user's video on or off, identified by userId.
        /// </summary>
        ResultInfoDTO SwitchVideoPlayFromFlutter(string userId, bool isVideoOpen);

        bool CheckLiveConsultationState();

        event EventHandler<string> StartWebConsultationEvent;

        event EventHandler<ChangeLiveConsultationrResult> ChangeLiveConsultationEvent;

        event EventHandler<TerminalInfo> TerminalInfoChangedEvent;

        #endregion
    }
}
