using System.Collections.Generic;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Result handed back for a consultation request. RoomId is a string while IntegerRoomId is a
    /// separate int; nothing here keeps the two in step. Both member lists are left null until the
    /// caller assigns them.
    /// </summary>
    public class ConsultationRequestResult
    {
        /// <summary>
        /// 会诊 ID
        /// </summary>
        public string ConsultationId { get; set; }

        /// <summary>
        /// 房间 ID
        /// </summary>
        public string RoomId { get; set; }

        /// <summary>
        /// 现场声网信息
        /// </summary>
        public LiveProtocol LiveProtocol { get; set; }

        /// <summary>
        /// 当前状态
        /// </summary>
        public LiveStates State { get; set; }

        /// <summary>
        /// 主讲专家的 Room ID
        /// </summary>
        public int IntegerRoomId { get; set; }

        /// <summary>
        /// 声网生成音视频用用户的 uId
        /// </summary>
        public int AppId { get; set; }
        /// <summary>
        /// 终端信息
        /// </summary>
        public IReadOnlyList<TerminalInfo> TerminalInfos { get; set; }
        /// <summary>
        /// 会诊专家信息集合
        /// </summary>
        public List<ConsultationMemberInfo> ConsultationMemberInfos { get; set; }

        /// <summary>
        /// ConsultationRequestResult
        /// </summary>
        /// <param name="state">state</param>
        public ConsultationRequestResult(LiveStates state = LiveStates.Undefined)
        {
            // State falls back to Undefined when the caller passes nothing.
            State = state;
        }
    }
}
