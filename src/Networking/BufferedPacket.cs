/*
 * Keeps a packet's bytes in a memory stream along with its expected size and the count of bytes
 * already arrived, so a packet can be filled in pieces. Wrap serializes the whole object, subclass
 * fields included, with BinaryFormatter into a new complete packet whose data is those bytes.
 * Unwrap turns such bytes back into the object. The receive path calls Reset with the frame size
 * before any Append, and Reset is what creates the stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace RTCP.Networking
{
    [System.Serializable]
    public class BufferedPacket: Utils.ICloneable<BufferedPacket>
    {
        /// <summary>
        /// The value -1 marks a packet with no size yet, which the receive loop reads as "expect a
        /// length prefix next".
        /// </summary>
        private int packetSize = -1;
        private int alreadyReadBytes = 0;

        private MemoryStream stream;

        public bool IsComplete => alreadyReadBytes == packetSize;
        public bool IsEmpty => packetSize == -1;

        public int Size => packetSize;

        public byte[] Data => stream.ToArray();

        /// <summary>
        /// Counts down to 0 as Append adds bytes, and IsComplete turns true at 0.
        /// </summary>
        public int WaitingFor => packetSize - alreadyReadBytes;

        public BufferedPacket()
        {

        }

        /// <summary>
        /// A packet built from a byte array is already complete, since its size and read count both
        /// equal the array length.
        /// </summary>
        public BufferedPacket(byte[] packetData)
        {
            stream = new MemoryStream(packetData);
            packetSize = alreadyReadBytes = packetData.Length;
        }

        public void Append(byte[] data, int offset, int length)
        {
            stream.Write(data, offset, length);
            alreadyReadBytes += length;
        }

        public void Reset(int packetSize = -1)
        {
            this.packetSize = packetSize;
            this.alreadyReadBytes = 0;

            if (packetSize > -1)
            {
                // the size comes from the peer: the stream grows with the data that really arrives
                this.stream = new MemoryStream(Math.Min(packetSize, RawSocketStreamPacketBufferChunk.BufferSize));
                return;
            }
            this.stream = new MemoryStream();
        }

        public override string ToString()
        {
            Type classType = typeof(BufferedPacket);
            string text = Encoding.UTF8.GetString(stream.ToArray());
            return $"{classType.Namespace}.{classType.Name}[{packetSize}](\"{text.Substring(0, Math.Min(100, text.Length))}\")";
        }

        /// <summary>
        /// Deserializes from the start of the stream. The binder throws on any type not allowed in
        /// a packet, and the result may be any subclass, for example Packet.
        /// </summary>
        public virtual BufferedPacket Unwrap()
        {
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new Utils.AllowAllAssemblyVersionsDeserializationBinder();
            stream.Position = 0; // reset position to beginning before deserialisation.
            return (BufferedPacket)binaryFormatter.Deserialize(stream);
        }

        public virtual BufferedPacket Wrap()
        {
            IFormatter formatter = new BinaryFormatter();
            MemoryStream newStream = new MemoryStream();
            formatter.Serialize(newStream, this);

            return new BufferedPacket(newStream.ToArray());
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so only the stream is replaced with its own
        /// copy, and reference fields added by subclasses stay shared.
        /// </summary>
        public virtual BufferedPacket CloneDeep()
        {
            var outputObject = (BufferedPacket)MemberwiseClone();
            outputObject.stream = new MemoryStream(stream.ToArray());

            return outputObject;
        }
    }
}
