/*
 * Enums shared by the consultation feature. They cover participant roles, chat roles, the reason a
 * consultation disconnected, the outcome of creating a chat table or requesting an emergency
 * consultation, and live refresh states.
 */
using Alsaren.vCloud.Protocol.Messages.Live;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public enum ConsultationRoleType
    {
        Initiator,
        Recipient,
        Expert,
        Administrator,
        Others,
        AssitantDoctor,
        Assistant
    }
    public enum ChatRole
    {
        Initiator,
        Recipient
    }
    /// <summary>
    /// 可以参考Protocol.Message.Live.DisconnectedTypes
    /// </summary>
    public enum ConsultationDisconnectedType
    {
        Timeout,
        ByClient,
        ByServer,
        CancelledByInitiator,
        NotOnline,
        HangupByOther,
        AcceptedInOtherDeivce,
        ExceptionHappend,
        KickBySomeone,
        RejecteByInitiator,
        SelfClientOffline,
        HangUpBySelf
    }
    /// <summary>
    /// Internal, so only this assembly can use it.
    /// </summary>
    internal enum CreateChatTableStatus
    {
        Success,
        NotFriends,
        Fail,
        HasInvalidUsers,
    }
    public enum EnumEmergencyConsultationResult
    {
        /// <summary>
        /// UnknowException is set to -1 explicitly, so OK is 0 and the later members count up from
        /// it, ending with ExpertsOfflineOrDeficiencyOfTime at 6.
        /// </summary>
        UnknowException = -1,
        OK,
        Failed,
        IsBusy,
        ExpertsIsNotExist,//用户数量为零
        ExpertsOfflineAll,//专家全都离线
        ExpertsDeficiencyOfTimeAll,//专家全都忙碌
        ExpertsOfflineOrDeficiencyOfTime//包含离线及忙碌
    }
    public enum RefreshStatus
    {
        None,
        StartLiving,
        Fail,
        Success,
        TerminalIsOffline,
        ClearRefresh,
        ImageTimeoutDuringLiving,
        TerminalRoomClosed,
        WaitingToLoad
    }
}
