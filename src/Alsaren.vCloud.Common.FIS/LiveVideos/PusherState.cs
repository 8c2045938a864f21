/*
 * Pusher readiness states. Stoped is an alias of Preparing, with value 0.
 */
namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public enum PusherState
    {
        Preparing = 0,
        Prepared = 1,
        Stoped = Preparing,
    }
}
