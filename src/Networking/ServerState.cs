/*
 * Stopped comes first, so an unset field holds Stopped.
 */
namespace RTCP.Networking
{
    public enum ServerState
    {
        Stopped,
        Running
    }
}
