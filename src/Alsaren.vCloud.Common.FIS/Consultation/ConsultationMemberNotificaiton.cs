/*
 * Describes a room for member-change notifications: its ID, the users currently in it, and its
 * live terminals.
 */
using System.Collections.Generic;
using WingInterfaceLibrary.DTO.Consultation;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 会诊成员变化的信息，当这些改变的时候，会通知User
    /// </summary>
    public class ConsultationMemberNotificaiton
    {
        /// <summary>
        /// 房间代码
        /// </summary>
        public string RoomId { get; set; }

        /// <summary>
        /// 当前房间里面用户列表
        /// </summary>
        public List<ConsultationMemberInfo> Members { get; set; }

        /// <summary>
        /// 直播终端列表
        /// </summary>
        public List<TerminalInfo> LiveTerminals { get; set; }

        /// <summary>
        /// Both lists start empty, so callers can add items without null checks.
        /// </summary>
        public ConsultationMemberNotificaiton()
        {
            Members = new List<ConsultationMemberInfo>();
            LiveTerminals = new List<TerminalInfo>();
        }

        /// <summary>
        /// Stores the given lists as passed, including null, without copying them.
        /// </summary>
        public ConsultationMemberNotificaiton(string roomId, List<ConsultationMemberInfo> members, List<TerminalInfo> liveTerminals)
        {
            RoomId = roomId;
            Members = members;
            LiveTerminals = liveTerminals;
        }
    }
}
