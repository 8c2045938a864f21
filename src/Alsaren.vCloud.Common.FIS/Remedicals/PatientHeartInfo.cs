namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// Every value is nullable, so an unset reading stays distinct from zero.
    /// </summary>
    public class PatientHeartInfo
    {
        /// <summary>
        /// 最高PR
        /// </summary>
        public int? HighPR { get; set; }
        /// <summary>
        /// 最低PR
        /// </summary>
        public int? LowPR { get; set; }
        /// <summary>
        /// HR
        /// </summary>
        public int? HR { get; set; }
    }
}
