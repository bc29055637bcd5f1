/*
 * A receive buffer with a read cursor. Reset marks how many bytes the last receive filled, and
 * ReadPacketSize, GetNextByte and WriteChunkDataToPacket advance offset through them until
 * IsConsumed.
 */
using System;
using System.Linq;

namespace RTCP.Networking
{
    class RawSocketStreamPacketBufferChunk
    {
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];

        private int offset = 0;
        /// <summary>
        /// Stays at -1 until the first Reset, so a fresh chunk is not reported as consumed.
        /// </summary>
        private int length = -1;

        public int Length => length - offset;

        public bool IsConsumed => offset == length;

        public void Reset(int length = -1)
        {
            offset = 0;
            this.length = length;
        }

        public int ReadPacketSize()
        {
            // Has no bounds check of its own, because the caller reads a prefix here only when at
            // least 4 bytes are left.
            int packetSize = BitConverter.ToInt32(buffer, offset);
            offset += 4;
            return packetSize;
        }

        /// <summary>
        /// Returns false without copying when asked for more than remains.
        /// </summary>
        public bool WriteChunkDataToPacket(BufferedPacket packet, int length)
        {
            if (length > Length)
                return false;

            packet.Append(buffer, offset, length);
            this.offset += length;
            return true;
        }

        public byte GetNextByte()
        {
            if (IsConsumed)
                throw new Exception("GetNextByte(): Index out of bound!");
            return buffer[offset++];
        }
    }
}
