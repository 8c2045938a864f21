namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// ConsultationV2 hangs up when IsStartLiveConsultation is false and then ignores the URL and
    /// id. When it is true, both must be non-empty.
    /// </summary>
    public class FlutterLiveConsultationInfo
    {
        /// <summary>
        /// flutter页面url
        /// </summary>
        public string LiveConsultationFlutterUrl { get; set; }
        /// <summary>
        /// 是否发起会诊
        /// </summary>
        public bool IsStartLiveConsultation { get; set; }

        /// <summary>
        /// token
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 会诊code
        /// </summary>
        public string ConsulationId { get; set; }
    }
}
