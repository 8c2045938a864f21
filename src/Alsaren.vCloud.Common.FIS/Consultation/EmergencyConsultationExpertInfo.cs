namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// One expert in an emergency invitation list. Sort gives the expert's place in the invitation
    /// order.
    /// </summary>
    internal class EmergencyConsultationExpertInfo
    {
        /// <summary>
        /// 专家ID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 专家名字
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 专家显示名字
        /// </summary>
        public string ShowName { get; set; }

        /// <summary>
        /// 专家所属医院ID
        /// </summary>
        public string HospitalId { get; set; }

        /// <summary>
        /// 邀请专家顺序
        /// </summary>
        public int Sort { get; set; }
    }
}
