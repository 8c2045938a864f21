// Stands in for Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): the types DTOConverter and the
// consultation data classes use.
namespace Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite
{
    /// <summary>The cached link between a consultation record and its patient.</summary>
    public class ConsultationRecordCache
    {
        public string Id { get; set; }

        public string PatientUniqueKey { get; set; }
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    public enum EnumClientOSType
    {
        Win,
        Mac
    }
}
