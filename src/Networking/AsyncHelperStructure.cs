/*
 * Holds the state for one asynchronous socket operation. On receive it carries the socket, the
 * packet being assembled, the current chunk and a 4-byte buffer for a length prefix that arrives
 * split across receives. On send it carries only the socket and the sent packet.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace RTCP.Networking
{
    class AsyncHelperStructure
    {
        public byte[] SizeBytes { get; private set; }
        public int SizeByteIndex { get; private set; }

        public Socket socket;
        public BufferedPacket packetByteData;
        public RawSocketStreamPacketBufferChunk chunk;

        public AsyncHelperStructure(Socket socket, BufferedPacket packet, RawSocketStreamPacketBufferChunk chunk)
        {
            this.socket = socket;
            this.packetByteData = packet;
            this.chunk = chunk;
            SizeBytes = new byte[4];
        }

        public void ResetSizeBuffer()
        {
            SizeByteIndex = 0;
        }

        /// <summary>
        /// Gives the number of bytes to copy next. For example, 300 bytes left in the chunk and 120
        /// still awaited by the packet give 120, leaving 180 for the next frame.
        /// </summary>
        public int DataLengthToReadFromChunk()
        {
            int chunkDataLength = chunk.Length;
            int packetDataLength = packetByteData.WaitingFor;
            return Math.Min(chunkDataLength, packetDataLength);
        }

        public void AddSizeByte(byte sizeByte)
        {
            // The receive loop stops calling this at 4 bytes, so the index stays within SizeBytes.
            SizeBytes[SizeByteIndex++] = sizeByte;
        }

        /// <summary>
        /// Reads the prefix with the same BitConverter byte order that Send uses to write it.
        /// </summary>
        public int GetSizeFromBufferedByteArray()
        {
            return BitConverter.ToInt32(SizeBytes, 0);
        }
    }
}
