/*
 * Holds the state of one consultation as the client sees it: its ids, video protocol and status,
 * room and app numbers, talking mode, member list, local terminal info and patient details.
 * ChatRole is the only read-only property and is fixed by the constructor, while the rest can be
 * set at any time; ConsultationClientV2 keeps one instance and sets it to null when a consultation
 * ends.
 */
using System.Collections.Generic;
using System.Resources;
using Alsaren.IUS.Common;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    // 双向会诊V2 业务数据结构

    public class ConsultationInfo
    {
        //会诊id
        public string ConsultationId { get; set; }
        //房间Id
        public string RoomId { get; set; }
        //视频类型
        public LiveProtocol LiveProtocol { get; set; }
        //会诊状态
        public LiveStates State { get; set; }
        //zego roomid
        public int IntegerRoomId { get; set; }
        //zego appid
        public int AppId { get; set; }
        // 角色
        public ChatRole ChatRole { get; }
        // LiveType
        public Alsaren.vCloud.Protocol.Messages.Client.LiveTalking.LiveTalkingMode LiveTalkingMode { get; set; }
        // 会诊成员列表
        public List<ConsultationMemberInfo> ConsultationMemberInfos { get; set; }
        //本地终端的信息
        public TerminalInfo TerminalInfo { get; set; }
        //本地终端是否需要创建会诊 包括对方终端
        public bool IsCurrentTerminal { get; set; }
        //患者详情
        public Alsaren.vCloud.Common.FIS.Remedicals.vCloudExamInfo PatientInfo { get; set; }
        /// <summary>
        /// The role is fixed per instance; a different role needs a new ConsultationInfo.
        /// </summary>
        public ConsultationInfo(ChatRole role)
        {
            ChatRole = role;
        }
    }

}
