namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 会诊邀请的医生或专家
    /// </summary>
    public class RecipientInfo
    {
        /// <summary>
        /// 账号 ID
        /// </summary>
        public string Id { get; set; }
    }
}
