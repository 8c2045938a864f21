using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class OrganizationInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public IEnumerable<OrganizationInfo>? SuperiorHospitals { get; set; }
        public IEnumerable<OrganizationInfo>? LowerHospitals { get; set; }
    }
}
