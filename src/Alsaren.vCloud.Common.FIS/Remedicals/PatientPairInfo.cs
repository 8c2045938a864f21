/*
 * Pairs a patient ID on the machine with the matching patient ID on the server. The constructor
 * sets both values, and both stay publicly settable afterwards.
 */
namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// 机器上的病人信息和终端服务器上病人信息匹配的类
    /// </summary>
    public class PatientPairInfo
    {
        /// <summary>
        /// 机器上的病人ID
        /// </summary>
        public string PatientIdInUSMachine { get; set; }
        /// <summary>
        /// 服务器上的病人ID
        /// </summary>
        public string PatientIdInServer { get; set; }

        public PatientPairInfo(string patientIdInUSMachine, string patientIdInServer)
        {
            PatientIdInUSMachine = patientIdInUSMachine;
            PatientIdInServer = patientIdInServer;
        }
    }
}
