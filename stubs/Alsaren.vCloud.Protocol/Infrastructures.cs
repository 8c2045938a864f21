// Stands in for the enums of Alsaren.vCloud.Protocol.Infrastructures (the vCloud protocol library, not served by any registry).
// Where files of two SDK versions spell one value differently, both names share one value.
namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum GenderType
    {
        None,
        Undefined = None,
        Male,
        Female
    }

    public enum VidType
    {
        Scan,
        PreScan,
        PostScan,
        Thumbnail,
        AlsarenVidMovie,
        ThirdVidSingle,
        ThirdVidMovie,
        RemoteNdi
    }
}
