using System;
using Alsaren.vCloud.Protocol.Infrastructures;
using WingInterfaceLibrary.Enum;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// Age is held twice, as the Age string with AgeUnit and as separate year, month, week and day
    /// counts. Nothing here keeps the two in step. The int age parts and CreateTime are not
    /// nullable, so unset values read as 0 and DateTime.MinValue. PatientObInfo derives from the
    /// gynecology type and carries AB, Gravida, LMP and Para as well, but it is a separate object
    /// from PatientGynInfo. Every sub-record is null until assigned.
    /// </summary>
    public class PatientScanInfo
    {
        /// <summary>
        /// 病人ID
        /// </summary>
        public string PatientId { get; set; }
        /// <summary>
        /// 名
        /// </summary>
        public string FirstName { get; set; }
        /// <summary>
        /// 姓
        /// </summary>
        public string LastName { get; set; }
        /// <summary>
        /// 电话号码
        /// </summary>
        public string Phone { get; set; }
        /// <summary>
        /// 证件 号码
        /// </summary>
        public string IdentityCard { get; set; }
        /// <summary>
        /// 社保卡号码
        /// </summary>
        public string InsuranceCode { get; set; }
        /// <summary>
        /// 出生日期
        /// </summary>
        public DateTime? Birthday { get; set; }
        /// <summary>
        /// 是否是男性
        /// </summary>
        public bool? IsMale { get; set; }
        /// <summary>
        /// 身高
        /// </summary>
        public float? Height { get; set; }
        /// <summary>
        /// 体重
        /// </summary>
        public float? Weight { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 产科信息
        /// </summary>
        public PatientOBScanInfo PatientObInfo { get; set; }
        /// <summary>
        /// 妇科信息
        /// </summary>
        public PatientGYNScanInfo PatientGynInfo { get; set; }
        /// <summary>
        ///  泌尿科信息
        /// </summary>
        public PatientURScanInfo PatientUrInfo { get; set; }
        /// <summary>
        ///  动物信息
        /// </summary>
        public AnimalDetail AnimalDetail { get; set; }
        /// <summary>
        /// 心脏详细信息
        /// </summary>
        public PatientHeartInfo PatientHeartInfo { get; set; }
        /// <summary>
        /// 年龄字符串
        /// </summary>
        public string Age { get; set; }
        /// <summary>
        /// 年龄单位
        /// </summary>
        public AgeUnitsEnum? AgeUnit { get; set; }
        /// <summary>
        /// 年龄年份
        /// </summary>
        public int AgeYears { get; set; }
        /// <summary>
        /// 年龄月份
        /// </summary>
        public int AgeMonths { get; set; }
        /// <summary>
        /// 年龄周数（月经的年龄）
        /// </summary>
        public int AgeWeeks { get; set; }
        /// <summary>
        /// 年龄天数
        /// </summary>
        public int AgeDays { get; set; }
        /// <summary>
        /// 操作者
        /// </summary>
        public string Operator { get; set; }
        /// <summary>
        /// 主治医师
        /// </summary>
        public string AttendingDoctor { get; set; }
        /// <summary>
        /// 转诊医生
        /// </summary>
        public string RefDr { get; set; }
        /// <summary>
        /// 检查时间
        /// </summary>
        public DateTime? ExamTime { get; set; }
    }

    /// <summary>
    /// Species is held both as an enum and as free text. Nothing here keeps them consistent.
    /// </summary>
    public class AnimalDetail
    {
        /// <summary>
        /// 物种类型
        /// </summary>
        public AnimalSpeciesEnum? SpeciesEnum { get; set; }
        /// <summary>
        /// 物种类型
        /// </summary>
        public string Species { get; set; }
        /// <summary>
        /// 所属者
        /// </summary>
        public string Owner { get; set; }
        /// <summary>
        /// 品种
        /// </summary>
        public string Breed { get; set; }
    }
}
