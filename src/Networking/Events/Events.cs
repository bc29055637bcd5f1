/*
 * Argument types for the socket wrapper and server events. Each one captures the socket wrapper,
 * packet, client or exception involved when the event is raised. Only NewClientConnectedEventArgs
 * derives from EventArgs.
 */
using System;

namespace RTCP.Networking.Events
{
    public class ReceivedPacketEventArgs
    {
        public AsyncSocketWrapper socket;
        /// <summary>
        /// This is the packet returned by Unwrap, not the raw frame bytes.
        /// </summary>
        public BufferedPacket packet;

        public ReceivedPacketEventArgs(AsyncSocketWrapper s, BufferedPacket p)
        {
            socket = s;
            packet = p;
        }
    }

    public class SentPacketEventArgs
    {
        public AsyncSocketWrapper socket;
        /// <summary>
        /// Holds the payload bytes given to Send, wrapped as a complete BufferedPacket.
        /// </summary>
        public BufferedPacket packet;

        public SentPacketEventArgs(AsyncSocketWrapper s, BufferedPacket p)
        {
            socket = s;
            packet = p;
        }
    }

    /// <summary>
    /// Carries no data, so a receiver only learns that Send failed outside BeginSend.
    /// </summary>
    public class FatalErrorEventArgs
    {
        public FatalErrorEventArgs()
        {

        }
    }

    public class NewClientConnectedEventArgs<TClient> : EventArgs
    {
        private TClient client;

        public NewClientConnectedEventArgs(TClient client)
        {
            this.client = client;
        }

        public TClient GetClient()
        {
            return client;
        }
    }

    public class DisconnectEventArgs
    {
        private AsyncSocketWrapper socket;

        public DisconnectEventArgs(AsyncSocketWrapper socketWrapper)
        {
            this.socket = socketWrapper;
        }

        public AsyncSocketWrapper GetSocket()
        {
            return socket;
        }
    }

    public class ErrorEventArgs
    {
        private Exception exArg;

        public ErrorEventArgs(Exception ex)
        {
            exArg = ex;
        }

        public Exception GetException()
        {
            return exArg;
        }
    }
}
