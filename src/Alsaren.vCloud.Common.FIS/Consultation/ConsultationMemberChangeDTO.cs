using WingInterfaceLibrary.DTO.Consultation;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 会诊成员变化的信息，当这些改变的时候，会通知User
    /// </summary>
    public class ConsultationMemberChangeDTO
    {
        /// <summary>
        /// 会诊代码
        /// </summary>
        public string ConsultationCode { get; set; }

        /// <summary>
        /// 信息变动的会诊成员
        /// </summary>
        public ConsultationMemberInfo MemberInfo { get; set; }

    }
}
