// Stands in for vCloud.Server.ServerProtocol.Live (the vCloud server's protocol library, not served by any registry): what the
// connection self-test's live item reads of the server.
namespace vCloud.Server.ServerProtocol.Live
{
    /// <summary>Whether the server is on the public network (the self-test then tries an RTC room) or on a private one (an RTMP
    /// push to the server's live service).</summary>
    public enum ServerNetWork
    {
        Public,
        Private
    }
}
