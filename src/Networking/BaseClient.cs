/*
 * Base for per-connection client objects. AttachSocket subscribes the four handlers to a socket
 * wrapper's events, and subclasses override the empty handlers they need. OnFatalError is not
 * subscribed.
 */
using RTCP.Networking.Events;

namespace RTCP.Networking
{
    public abstract class BaseClient
    {
        /// <summary>
        /// An override should call this base method, or the handlers stay unsubscribed.
        /// </summary>
        public virtual void AttachSocket(AsyncSocketWrapper socketWrapper)
        {
            socketWrapper.OnPacketReceived += HandlePacketReceived;
            socketWrapper.OnPacketSent += HandlePacketSent;
            socketWrapper.OnError += HandleError;
            socketWrapper.OnDisconnect += HandleDisconnect;
        }

        public virtual void HandlePacketReceived(object sender, ReceivedPacketEventArgs args) { }
        public virtual void HandlePacketSent(object sender, SentPacketEventArgs args) { }
        public virtual void HandleError(object sender, ErrorEventArgs args) { }
        public virtual void HandleDisconnect(object sender, DisconnectEventArgs args) { }
    }
}
