/*
 * Pairs an exam and its patient as identified on the machine with the same exam and patient as
 * identified on the server. It holds four string properties, which the constructor sets all at
 * once.
 */
namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// 机器上检查和服务器上检查对应的实体类
    /// </summary>
    public class ExamPairInfo
    {
        /// <summary>
        /// 机器上的检查Id
        /// </summary>
        public string ExamIdInUSMachine { get; set; }
        /// <summary>
        /// 机器上的病人Id
        /// </summary>
        public string PatientIdInUSMachine { get; set; }
        /// <summary>
        /// 服务器上的检查Id
        /// </summary>
        public string ExamIdInServer { get; set; }
        /// <summary>
        /// 服务器上的病人Id
        /// </summary>
        public string PatientIdInServer { get; set; }

        /// <summary>
        /// All four parameters are strings, so passing two of them in the wrong order still
        /// compiles and silently mixes up machine and server IDs.
        /// </summary>
        public ExamPairInfo(string examIdInUSMachine, string patientIdInUSMachine, string examIdInServer, string patientIdInServer)
        {
            ExamIdInUSMachine = examIdInUSMachine;
            PatientIdInUSMachine = patientIdInUSMachine;
            ExamIdInServer = examIdInServer;
            PatientIdInServer = patientIdInServer;
        }
    }
}
