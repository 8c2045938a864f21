namespace Alsaren.vCloud.Common.FIS.Consultation
{

    /// <summary>
    /// 切换到本地病人请求类
    /// </summary>
    public class SwitchToLocalPatientRequestDTO
    {
        /// <summary>
        /// 会诊ID
        /// </summary>
        public string ConsultationCode { get; set; }
        /// <summary>
        /// 会诊标识
        /// </summary>
        public string Token { get; set; }
    }
}
