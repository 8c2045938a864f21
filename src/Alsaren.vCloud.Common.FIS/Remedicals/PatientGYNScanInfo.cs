using System;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// 妇科信息
    /// </summary>
    public class PatientGYNScanInfo
    {
        /// <summary>
        /// 流产
        /// </summary>
        public int? AB { get; set; }
        /// <summary>
        /// 宫外孕
        /// </summary>
        public string Ectopic { get; set; }
        /// <summary>
        /// 妊娠的总次数
        /// </summary>
        public int? Gravida { get; set; }
        /// <summary>
        /// 末次月经
        /// </summary>
        public DateTime? LMP { get; set; }
        /// <summary>
        /// 生产
        /// </summary>
        public int? Para { get; set; }
    }
}
