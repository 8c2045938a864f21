namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// 泌尿科信息
    /// </summary>
    public class PatientURScanInfo
    {
        /// <summary>
        /// PPSA系数（前列腺特异抗原密度）（百分数格式）。
        /// </summary>
        public float? PPSACoefficient { get; set; }
        /// <summary>
        /// PSA：前列腺特异抗原
        /// </summary>
        public float? PSA { get; set; }
    }
}
