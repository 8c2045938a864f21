/*
 * Carries a consultation code, a token and a member list for changing a live consultation.
 */
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class ChangeLiveConsultationRequestDTO
    {
        public string ConsultationCode { get; set; }

        public string Token { get; set; }

        public List<ConsultationMemberInfo> Members { get; set; }
    }
}
