namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// ErrorCode starts at -1, so any result that never sets it carries -1, including the successes
    /// built in ConsultationV2.
    /// </summary>
    public class ResultInfoDTO
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 错误代码
        /// </summary>
        public int ErrorCode { get; set; } = -1;

        /// <summary>
        /// 错误信息
        /// </summary>
        public string FailMessage { get; set; }
    }
}
