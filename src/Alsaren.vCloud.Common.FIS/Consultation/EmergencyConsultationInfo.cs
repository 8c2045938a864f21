/*
 * Holds an emergency consultation's ordered expert list, the position reached in that order, and
 * the cause recorded when no expert is available.
 */
using Alsaren.vCloud.Protocol.Infrastructures;
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    internal class EmergencyConsultationInfo
    {
        /// <summary>
        /// 会诊ID
        /// </summary>
        public string ConsultationId { get; set; }

        /// <summary>
        /// 当前专家顺序
        /// </summary>
        public int CurrentSort { get; set; }

        /// <summary>
        /// 无专家原因
        /// </summary>
        public NoExpertCause NoExpertCause { get; set; }

        /// <summary>
        /// 专家邀请顺序集合
        /// </summary>
        public List<EmergencyConsultationExpertInfo> SortExperts { get; set; }
    }
}
