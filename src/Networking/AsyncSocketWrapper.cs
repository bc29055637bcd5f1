/*
 * Frames byte arrays on one TCP socket as a 4-byte length prefix followed by the payload, and
 * rebuilds incoming frames into packets. StartReceive issues the first asynchronous receive. Each
 * ReceiveCallback consumes the received chunk and issues the next receive with the same state
 * object, so only one receive is outstanding and a partial prefix or packet carries over between
 * chunks. Each completed frame is deserialized with BufferedPacket.Unwrap and raised through
 * OnPacketReceived. Send works independently of receiving, with one BeginSend per call.
 */
using RTCP.Networking.Events;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RTCP.Networking
{
    public class AsyncSocketWrapper
    {
        public Socket raw;

        public Socket Raw
        {
            get => raw;
            set => raw = value;
        }

        /// <summary>
        /// Reports false instead of throwing when Raw is missing or its state can't be read.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return Raw.IsConnected();
                }
                catch
                {
                    return false;
                }
            }
        }

        public event EventHandler<ReceivedPacketEventArgs> OnPacketReceived;
        public event EventHandler<SentPacketEventArgs> OnPacketSent;
        public event EventHandler<DisconnectEventArgs> OnDisconnect;
        public event EventHandler<FatalErrorEventArgs> OnFatalError;
        public event EventHandler<ErrorEventArgs> OnError;

        public AsyncSocketWrapper(Socket socket)
        {
            Raw = socket;
            // Every error raised through OnError is also raised as OnDisconnect, so OnDisconnect
            // handlers see failed receives and sends too.
            OnError += (sender, args) =>
            {
                OnDisconnect?.Invoke(sender, new DisconnectEventArgs(this));
            };
        }

        public void StartReceive()
        {
            // A fresh chunk and an empty packet start this connection's state, and the same object
            // is then handed from each callback to the next receive.
            var asyncHelper = new AsyncHelperStructure(Raw, new BufferedPacket(), new RawSocketStreamPacketBufferChunk());
            Raw.BeginReceive(asyncHelper.chunk.buffer, 0, RawSocketStreamPacketBufferChunk.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), asyncHelper);

        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                var asyncHelper = (AsyncHelperStructure)ar.AsyncState;
                int bytesReceived = 0;
                try
                {
                    bytesReceived = asyncHelper.socket.EndReceive(ar);
                    // we have to "cut" the chunk to the received bytes, otherwise we would process too much bytes!
                    asyncHelper.chunk.Reset(bytesReceived);
                }
                catch (Exception ex)
                {
                    RTCPDebugLogger.Log(ex);
                    OnError?.Invoke(this, new ErrorEventArgs(ex));
                    return;
                }

                if (bytesReceived == 0)
                {
                    // connection closed
                    Close();
                    OnDisconnect?.Invoke(this, new DisconnectEventArgs(this));
                    return;
                }

                // Consumes the chunk frame by frame, because one chunk may hold the end of a
                // packet, several whole packets and the start of another.
                while (!asyncHelper.chunk.IsConsumed)
                {

                    // An empty packet means a new frame starts here, so its length prefix has to
                    // be read first.
                    if (asyncHelper.packetByteData.IsEmpty)
                    {
                        int packetSize;
                        // chunk has more than 4 byte, so we can interpret that as packet size
                        if (asyncHelper.chunk.Length >= 4 && asyncHelper.SizeByteIndex == 0)
                        {
                            packetSize = asyncHelper.chunk.ReadPacketSize();
                        }
                        else
                        {
                            // Collects the prefix byte by byte when it is split. For example, if
                            // only 2 bytes remain, both go to SizeBytes and the loop breaks. The
                            // next receive's first 2 bytes then complete the prefix here, because
                            // SizeByteIndex is no longer 0.
                            while (asyncHelper.SizeByteIndex < 4 && asyncHelper.chunk.Length > 0)
                            {
                                asyncHelper.AddSizeByte(asyncHelper.chunk.GetNextByte());
                            }

                            // The gathered prefix bytes stay in SizeBytes for the next callback.
                            // Even a complete prefix waits: that callback finds SizeByteIndex at
                            // 4, adds nothing and decodes it.
                            if (asyncHelper.chunk.Length == 0)
                            {
                                break;
                            }

                            packetSize = asyncHelper.GetSizeFromBufferedByteArray();
                            asyncHelper.ResetSizeBuffer();
                        }
                        // Reset records the expected size and creates the stream, and WaitingFor
                        // then counts down to 0 as bytes are appended.
                        asyncHelper.packetByteData.Reset(packetSize);

                    }

                    // Copies no more than the packet still needs, so bytes of the following frame
                    // stay in the chunk for the next iteration.
                    asyncHelper.chunk.WriteChunkDataToPacket(asyncHelper.packetByteData, asyncHelper.DataLengthToReadFromChunk());

                    if (asyncHelper.packetByteData.IsComplete)
                    {
                        // A handler exception or an Unwrap failure, such as a type the binder
                        // rejects, is logged and the frame is dropped, while receiving goes on.
                        try
                        {
                            OnPacketReceived?.Invoke(this, new ReceivedPacketEventArgs(
                            this,
                            asyncHelper.packetByteData.Unwrap()
                            ));
                        }
                        catch (Exception ex) { RTCPDebugLogger.Log(ex); }
                        // The new empty packet makes the next iteration read a fresh length
                        // prefix.
                        asyncHelper.packetByteData = new BufferedPacket();
                    }
                }

                try
                {
                    // Re-arms the receive only after the chunk is fully consumed, since the same
                    // buffer is refilled.
                    asyncHelper.socket.BeginReceive(asyncHelper.chunk.buffer, 0, RawSocketStreamPacketBufferChunk.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), asyncHelper);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(this, new ErrorEventArgs(ex));
                }
            }
            catch(Exception ex)
            {
                // receiving can't go on from here: report it as a failed receive does
                RTCPDebugLogger.Log(ex);
                try
                {
                    OnError?.Invoke(this, new ErrorEventArgs(ex));
                }
                catch (Exception handlerEx) { RTCPDebugLogger.Log(handlerEx); }
            }
        }

        /// <summary>
        /// A 10-byte payload becomes a 14-byte frame whose first 4 bytes hold 10 in BitConverter's
        /// byte order. An empty array is not sent.
        /// </summary>
        public void Send(byte[] data)
        {
            try
            {
                if (data.Length == 0)
                {
                    Console.WriteLine("data.Length == 0");
                    return;
                }
                byte[] finalPacket = new byte[4 + data.Length];

                Array.Copy(BitConverter.GetBytes(data.Length), finalPacket, 4);
                Array.Copy(data, 0, finalPacket, 4, data.Length);
                try
                {
                    // The send-side helper carries the payload without its prefix, so OnPacketSent
                    // reports the bytes the caller passed, and it needs no chunk.
                    var asyncHelper = new AsyncHelperStructure(Raw, new BufferedPacket(data), null);
                    Raw.BeginSend(finalPacket, 0, finalPacket.Length, SocketFlags.None, new AsyncCallback(SendCallback), asyncHelper);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(this, new ErrorEventArgs(ex));
                }
            }
            catch (Exception ex)
            {
                RTCPDebugLogger.Log(ex);
                OnFatalError?.Invoke(this, new FatalErrorEventArgs());
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                AsyncHelperStructure asyncHelper = (AsyncHelperStructure)ar.AsyncState;
                int bytesSent = asyncHelper.socket.EndSend(ar);
                if (bytesSent == 0)
                {
                    // connection closed
                    return;
                }
                // Raised only when EndSend reports at least one byte sent.
                OnPacketSent?.Invoke(this, new SentPacketEventArgs(this, asyncHelper.packetByteData));
            }
            catch (Exception ex)
            {
                RTCPDebugLogger.Log(ex);
                OnError?.Invoke(this, new ErrorEventArgs(ex));
            }
        }

        public void Close()
        {
            try
            {
            }
            finally
            {
                raw.Close();
            }
        }

        public override string ToString()
        {
            try
            {
                // Produces, for example, "CONNECTED:address:port", and falls back to the catch
                // when the remote endpoint can't be read.
                return $"{(Raw.IsConnected() ? "CONNECTED" : "DISCONNECTED")}:{(Raw.RemoteEndPoint as System.Net.IPEndPoint).Address}:{(Raw.RemoteEndPoint as System.Net.IPEndPoint).Port}";
            }
            catch
            {
                return "Closed socket!";
            }
        }
    }
}
