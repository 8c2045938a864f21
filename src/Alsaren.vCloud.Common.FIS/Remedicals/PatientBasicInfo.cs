/*
 * Holds the minimal patient identity used to create a server exam record. The constructor sets the
 * strings to empty and the gender to None, while Birthday stays null.
 */
using System;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public class PatientBasicInfo
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? Birthday { get; set; }
        public GenderType GenderType { get; set; }
        public PatientBasicInfo()
        {
            this.Id = string.Empty;
            this.FirstName = string.Empty;
            this.LastName = string.Empty;
            this.GenderType = GenderType.None;
        }
    }
}
