/*
 * A client that keeps its own socket wrapper and sends Packet objects through it, serializing each
 * with Wrap before the wrapper frames and sends the bytes. SendFinal sends one last packet and,
 * after a delay, marks the connection Closed and closes the socket. Each method logs exceptions
 * instead of throwing them.
 */
using RTCP.Networking;
using RTCP.Networking.Events;
using Steamworks;
using System;
using System.Threading.Tasks;

namespace RTCP.Steam.Networking
{
    public class Client : BaseClient
    {
        public ConnectionState state = ConnectionState.Accepted;
        public DateTime lastPing = DateTime.Now;
        private AsyncSocketWrapper socket;

        public bool initialPing;

        public bool IsAccepted => state == ConnectionState.Accepted;

        public AsyncSocketWrapper GetSocket() => socket;

        public override void AttachSocket(AsyncSocketWrapper socketWrapper)
        {
            try
            {
                base.AttachSocket(socketWrapper);
                // The socket is stored after subscribing, so GetSocket returns null until this
                // call has run.
                socket = socketWrapper;
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public void Send(Packet packet)
        {
            try
            {
                socket.Send(packet.Wrap().Data);
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        /// <summary>
        /// Send only begins an asynchronous send, so this waits 200 ms before setting Closed and
        /// closing the socket. Being async void, it can't be awaited by callers.
        /// </summary>
        public async void SendFinal(Packet packet)
        {
            try
            {
                socket.Send(packet.Wrap().Data);
                await Task.Delay(200);
                state = ConnectionState.Closed;
                Disconnect();
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public void Disconnect()
        {
            try
            {
                socket.Close();
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public override string ToString()
        {
            try
            {
                var endpoint = (System.Net.IPEndPoint)GetSocket().Raw.RemoteEndPoint;
                return $"[Client {endpoint.Address}:{endpoint.Port}]";
            }
            catch(Exception ex) { RTCPDebugLogger.Log(ex); }
            // Returns an empty string when no socket is attached or its endpoint can't be read.
            return "";
        }
    }

    public enum ConnectionState
    {
        Waiting,
        Accepted,
        Closed
    }
}
