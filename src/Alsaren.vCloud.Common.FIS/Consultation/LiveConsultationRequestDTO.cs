namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Request for StartLiveConsultationFromFlutter, which rejects a null instance before calling
    /// the recipient. The three flags are independent; nothing here stops them being combined.
    /// </summary>
    public class LiveConsultationRequestDTO
    {
        /// <summary>
        /// 会诊ID
        /// </summary>
        public string ConsultationCode { get; set; }
        /// <summary>
        /// 会诊标识
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 是否发起急会诊
        /// </summary>
        public bool IsEmergency { get; set; }
        /// <summary>
        /// 是否发起邀请
        /// </summary>
        public bool IsInvite { get; set; }
        /// <summary>
        /// 是否加入会诊
        /// </summary>
        public bool IsJoin { get; set; }
    }
}
