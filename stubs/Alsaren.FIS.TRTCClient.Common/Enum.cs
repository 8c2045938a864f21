// Stands in for the enums of Alsaren.FIS.TRTCClient.Common (the TRTC client library, not served by any registry).
namespace Alsaren.FIS.TRTCClient.Common.Enum
{
    /// <summary>A live channel of the terminal (the server names a channel by its member name).</summary>
    public enum EnumLiveChannelCategory
    {
        Main,
        UltraVision,
        ConsultationPerson
    }
}
