using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// One member of a consultation as carried in join and leave messages: identity, role, room,
    /// stream addresses and state. State and PushLiveState are separate LiveStates values and are
    /// set independently. Avatar holds raw bytes, not a path. No member is validated or defaulted
    /// here, so every string may be null.
    /// </summary>
    public class ConsultationMemberInfo
    {
        /// <summary>
        /// 会议中消息的操作类型（加入、退出消息）
        /// </summary>
        public ClientMessageOperationType OperationType { get; set; }

        /// <summary>
        /// 会话中角色类型属性（会话发起人，专家等）
        /// </summary>
        public ConsultationRoleType RoleType { get; set; }

        /// <summary>
        /// 房间ID
        /// </summary>
        public string RoomId { get; set; }

        /// <summary>
        /// Token当前登录来源
        /// </summary>
        public LoginSource LoginSource { get; set; }

        /// <summary>
        /// 当前直播状态
        /// </summary>
        public LiveStates State { get; set; }

        /// <summary>
        /// 会议成员ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 会议成员姓名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 会议成员显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 会议成员头像
        /// </summary>
        public byte[] Avatar { get; set; }

        /// <summary>
        /// 会诊成员的userSign
        /// </summary>
        public string UserSign { get; set; }

        /// <summary>
        /// 目标终端上传视频的推流地址
        /// </summary>
        public string PushUrl { get; set; }

        /// <summary>
        /// 需要拉取的远程的rtmp流地址
        /// </summary>
        public string PullRtmpUrl { get; set; }

        /// <summary>
        /// 需要拉取的远程flv流地址
        /// </summary>
        public string PullFlvUrl { get; set; }

        /// <summary>
        /// 需要拉取的远程的hls流地址
        /// </summary>
        public string PullHlsUrl { get; set; }

        /// <summary>
        /// 专家 Push 直播的状态
        /// </summary>
        public LiveStates PushLiveState { get; set; }
    }
}
