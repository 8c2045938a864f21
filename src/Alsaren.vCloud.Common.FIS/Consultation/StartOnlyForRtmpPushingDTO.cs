namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// Request for the overload that pushes to RtmpPushingUrl. A null instance is rejected before
    /// the recipient is called.
    /// </summary>
    public class StartOnlyForRtmpPushingDTO
    {
        /// <summary>
        /// 会诊标识
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 会诊ID
        /// </summary>
        public string ConsultationCode { get; set; }
        /// <summary>
        /// 推流地址
        /// </summary>
        public string RtmpPushingUrl { get; set; }
    }
}
