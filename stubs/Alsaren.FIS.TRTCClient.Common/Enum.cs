// Stands in for the enums of Alsaren.FIS.TRTCClient.Common (the TRTC client library, not served by any registry).
namespace Alsaren.FIS.TRTCClient.Common.Enum
{
    /// <summary>A live channel of the terminal (the server names a channel by its member name). Main is the big picture
    /// (the US screen); Channel1-3 are the cameras Camera1-3; camera is the consultation person's.</summary>
    public enum EnumLiveChannelCategory
    {
        Main,
        Big = Main,
        RootCam = Main,
        UltraVision,
        ConsultationPerson,
        camera = ConsultationPerson,
        Camera1,
        Channel1 = Camera1,
        Camera2,
        Channel2 = Camera2,
        Camera3,
        Channel3 = Camera3
    }
}
