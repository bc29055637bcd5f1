/*
 * Accepts TCP connections on a background thread and keeps one TClient per connection, keyed by
 * its socket wrapper in a concurrent dictionary. For each accepted socket it wraps the socket,
 * forwards the wrapper's received packets to its own OnPacketReceived, lets the client attach its
 * handlers and registers the pair. It then raises OnNewClientConnected and only after that starts
 * receiving. The send methods wrap a packet with BinaryFormatter and send the bytes through each
 * target's wrapper. A lock-guarded state lets RunAsync start listening, and Stop disconnects the
 * clients and stops the listener.
 */
using RTCP.Networking.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RTCP.Networking
{
    public class Server<TClient> where TClient : BaseClient, new()
    {
        /// <summary>
        /// Lookups by client scan this dictionary, so GetSocket takes time linear in the number of
        /// clients.
        /// </summary>
        public ConcurrentDictionary<AsyncSocketWrapper, TClient> clients = new ConcurrentDictionary<AsyncSocketWrapper, TClient>();

        private readonly Thread listeningThread;
        private readonly TcpListener listener;

        public event EventHandler<NewClientConnectedEventArgs<TClient>> OnNewClientConnected;
        public event EventHandler<ReceivedPacketEventArgs> OnPacketReceived;

        public event EventHandler<ErrorEventArgs> OnError;

        /// <summary>
        /// Starts as Stopped, the enum's default value, which is the state RunAsync needs before it
        /// starts the thread.
        /// </summary>
        private ServerState state;

        private readonly object stateLocker = new object();
        public bool IsRunning
        {
            get
            {
                lock (stateLocker)
                {
                    return state == ServerState.Running;
                }
            }
        }
        public bool IsStopped
        {
            get
            {
                lock (stateLocker)
                {
                    return state == ServerState.Stopped;
                }
            }
        }

        public Server(IPAddress listenIP, int port)
        {
            listener = new TcpListener(listenIP, port);
            listeningThread = new Thread(StartListening)
            {
                Name = "Listener",
                IsBackground = true
            };
        }

        /// <summary>
        /// Acts only while stopped, so a call made while running does nothing.
        /// </summary>
        public void RunAsync()
        {
            lock (stateLocker)
            {
                if (state == ServerState.Stopped)
                {
                    state = ServerState.Running;
                    listeningThread.Start();
                }
            }
        }

        /// <summary>
        /// Clients are closed and removed first. Stopping the listener then interrupts the
        /// AcceptSocket call blocked in StartListening, which ends the loop.
        /// </summary>
        public void Stop()
        {
            DisconnectAllClients();
            lock (stateLocker)
            {
                if (state == ServerState.Running)
                {
                    state = ServerState.Stopped;
                    listener.Stop();
                }
            }
        }

        /// <summary>
        /// A socket that is already disposed makes Close throw ObjectDisposedException. That
        /// exception is swallowed, the loop continues and the dictionary is emptied afterwards.
        /// </summary>
        private void DisconnectAllClients()
        {
            if(clients.Count > 0)
            {
                RTCPDebugLogger.Log("Clients to disconnect: " + clients.Count);
                foreach (KeyValuePair<AsyncSocketWrapper, TClient> client in clients)
                {
                    try
                    {
                        client.Key.Close();
                    }
                    catch (ObjectDisposedException e)
                    {
                        if (e.InnerException is SocketException)
                        {
                            RTCPDebugLogger.Log("Socket was already disposed!");
                        }
                    }
                }
                clients.Clear();
            }
        }

        public virtual AsyncSocketWrapper GetSocket(TClient client)
        {
            try
            {
                // Compares references, so only the exact registered client object matches.
                var query = clients.Where(kvp => kvp.Value == client);
                if (!query.Any())
                    return null;
                return query.First().Key;
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }

            return null;
        }

        /// <summary>
        /// Returns null when the client isn't registered.
        /// </summary>
        public Socket GetRawSocket(TClient client) => GetSocket(client)?.Raw;

        public virtual TClient GetClient(AsyncSocketWrapper socket)
        {
            try
            {
                if (socket == null)
                    return default;
                clients.TryGetValue(socket, out var foundClient);
                return foundClient;
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }

            return default;
        }

        /// <summary>
        /// Sends the bytes as they are, since callers pass data that is already wrapped, and sends
        /// nothing for an unregistered client.
        /// </summary>
        private void SendTo(TClient client, byte[] data)
        {
            GetSocket(client)?.Send(data);
        }

        /// <summary>
        /// Wrap serializes the packet, and Send then adds the 4-byte length prefix.
        /// </summary>
        public void SendTo(TClient client, BufferedPacket packet)
        {
            try
            {
                SendTo(client, packet.Wrap().Data);
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public void SendToAll(TClient sender, BufferedPacket packet)
        {
            try
            {
                // Every registered client receives the packet, the sender included, and the packet
                // is wrapped again for each one.
                foreach (TClient client in clients.Values)
                {
                    SendTo(client, packet.Wrap().Data);
                }
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public void SendToOthers(TClient sender, BufferedPacket packet)
        {
            try
            {
                // ToList takes a snapshot of the recipients before sending.
                foreach (TClient client in clients.Values.Where(c => c != sender).ToList())
                {
                    SendTo(client, packet.Wrap().Data);
                }
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public virtual void RemoveClient(TClient client)
        {
            try
            {
                AsyncSocketWrapper socket = GetSocket(client);
                if (socket != null)
                {
                    // Only removes the entry and does not close the socket.
                    clients.TryRemove(socket, out _);
                }
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        public virtual void RemoveClient(AsyncSocketWrapper socket)
        {
            try
            {
                if (socket != null)
                {
                    clients.TryRemove(socket, out _);
                }
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }

        private void StartListening()
        {
            try
            {
                if (listener != null)
                {
                    listener.Start();
                    while (IsRunning)
                    {
                        //Blocks until a connection is received
                        var s = listener.AcceptSocket();
                        // Stop may run while AcceptSocket is blocked, so a connection accepted
                        // after that is closed instead of registered.
                        if (IsStopped)
                        {
                            s.Close();
                            return;
                        }
                        var client = new TClient();
                        var clientSocket = new AsyncSocketWrapper(s);
                        clientSocket.OnPacketReceived += (sender, args) => OnPacketReceived?.Invoke(sender, args);
                        client.AttachSocket(clientSocket);
                        clients.TryAdd(clientSocket, client);
                        OnNewClientConnected?.Invoke(this, new NewClientConnectedEventArgs<TClient>(client));
                        // Receiving starts last, so no packet can arrive before the client's
                        // handlers are attached and the client is in the dictionary.
                        clientSocket.StartReceive();
                    }
                }
            }
            catch (SocketException socketException)
            {
                // A SocketException whose message names WSACancelBlockingCall, which a blocking
                // accept interrupted by Stop produces, is only logged, without raising OnError.
                if (!socketException.Message.Contains("WSACancelBlockingCall"))
                    OnError?.Invoke(this, new ErrorEventArgs(socketException));
                RTCPDebugLogger.Log(socketException);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ErrorEventArgs(ex));
                RTCPDebugLogger.Log(ex);
            }
            finally
            {
                try
                {
                    // Runs on every exit from the loop. The state check in Stop turns a second
                    // call into a no-op, apart from an empty DisconnectAllClients.
                    Stop();
                }
                catch(Exception ex) { RTCPDebugLogger.Log(ex); }
            }
        }
    }
}
