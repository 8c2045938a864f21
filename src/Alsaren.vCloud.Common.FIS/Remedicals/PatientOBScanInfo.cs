using System;
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// 产科信息
    /// </summary>
    public class PatientOBScanInfo : PatientGYNScanInfo
    {
        /// <summary>
        /// 胎数
        /// </summary>
        public int? FetusNumber { get; set; }
        /// <summary>
        /// 基础体温
        /// </summary>
        public DateTime? BBT { get; set; }
        /// <summary>
        /// 预产期
        /// </summary>
        public DateTime? EstimateDueDate { get; set; }
        /// <summary>
        /// 孕周
        /// </summary>
        public int? GestationalAge { get; set; }
        /// <summary>
        /// 来源
        /// </summary>
        public int? GestationalAgeOrigin { get; set; }
        /// <summary>
        /// 来源
        /// </summary>
        public GestationalAgeOriginEnum? GestationalAgeOriginEnum { get; set; }
        /// <summary>
        /// 检查日期(临检查日期)
        /// </summary>
        public DateTime? LastExamDate { get; set; }
        /// <summary>
        /// 测量长度
        /// </summary>
        public int? LGA { get; set; }
        /// <summary>
        /// 试管的种胚日期
        /// </summary>
        public DateTime? IVF { get; set; }
        /// <summary>
        /// 配种时间
        /// </summary>
        public DateTime? OospermForm { get; set; }
    }
}
