/*
 * Holds one protocol datagram in a byte array and reads and writes its fixed header in place. Byte
 * 0 is the type, bytes 1–2 the TransferID, byte 3 the SenderID and bytes 4–5 the ContentSize, and
 * content starts at offset 6. The multi-byte fields use BitConverter and so follow the machine's
 * byte order. Other helpers read or write values at absolute offsets in Data, so content reads
 * must add HeaderLength themselves.
 */
#define DEBUG
#define TRACE

namespace CyviTia.Phone.Net
{
    using System;
    using System.Text;
    using System.Net;

    /// <summary>
    /// Represents multicast packet with fields required for this protocol.
    /// </summary>
    public class RawPacket: IMulticastPacket
    {
        public const ushort MAX_PACKET_SIZE = 512;
        public const ushort HeaderLength = 6;

        public RawPacket()
            : this(MAX_PACKET_SIZE)
        {
        }

        public RawPacket(ushort size)
        {
            // A buffer smaller than the 6-byte header is rejected because the header properties
            // would index past its end.
            if (size < HeaderLength)
                throw new ArgumentOutOfRangeException("Nice try to buffer underflow =)");

            Data = new byte[size];
        }

        public RawPacket(PacketType type, byte senderID)
            : this(type, senderID, MAX_PACKET_SIZE)
        {
        }

        public RawPacket(PacketType type, byte senderID, ushort size)
            : this(size)
        {
            Data[0] = (byte)type;
            SenderID = senderID;
        }

        #region Fields
        public IPEndPoint Sender { get; set; }
        public byte[] Data { get; protected set; }

        public PacketType Type
        {
            get { return (PacketType)Data[0]; }
            set { Data[0] = (byte)value; }
        }

        public ushort TransferID
        {
            get { return BitConverter.ToUInt16(Data, 1); }
            set
            {
                byte[] rawValue = BitConverter.GetBytes(value);
                Data[1] = rawValue[0];
                Data[2] = rawValue[1];
            }
        }

        public byte SenderID
        {
            get { return Data[3]; }
            set { Data[3] = value; }
        }

        public ushort ContentSize
        {
            get
            {
                // A received length is clamped to the buffer's capacity. For example, if a
                // 512-byte packet's header claims 600, the getter returns 506, so content reads
                // stay inside Data.
                ushort size = BitConverter.ToUInt16(Data, 4);
                int capacity = Data.Length - HeaderLength;
                return size > capacity ? (ushort)capacity : size;
            }
            set
            {
                // The setter rejects sizes beyond this buffer's capacity. The message reports the
                // maximum for the default 512-byte size.
                if (value > (Data.Length - HeaderLength))
                    throw new ArgumentOutOfRangeException("DataSize", "Maximum: " + (MAX_PACKET_SIZE - HeaderLength));

                byte[] rawDataSize = BitConverter.GetBytes(value);
                Data[4] = rawDataSize[0];
                Data[5] = rawDataSize[1];
            }
        }
        #endregion

        #region Content processing
        /// <summary>
        /// Returns the content as hex, not decoded text. For example, content bytes 0x41 0x0A give
        /// "41 0A ", with the padding after every byte, the last one included. GetText does the
        /// UTF-8 decoding.
        /// </summary>
        public string TextData { get { return GetHexBytes(Data, HeaderLength, ContentSize, " "); } }

        public void SetInt32(int value, int offset)
        {
            byte[] buf = BitConverter.GetBytes(value);
            Array.Copy(buf, 0, Data, offset, buf.Length);
        }

        public static string GetHexBytes(byte[] buffer, int start, int length)
        {
            return GetHexBytes(buffer, start, length, string.Empty);
        }

        /// <remarks>
        /// Convert byte to padding-HEX representation.
        /// </remarks>
        public static string GetHexBytes(byte[] buffer, int start, int length, string padding)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < length; i++)
                builder.AppendFormat("{0:X2}{1}", buffer[i + start], padding);

            return builder.ToString();
        }

        public string GetText(ushort start, ushort length)
        {
            return Encoding.UTF8.GetString(Data, start, length);
        }

        public ushort GetUint16(ushort offset)
        {
            return BitConverter.ToUInt16(Data, offset);
        }

        public int GetInt32(ushort offset)
        {
            return BitConverter.ToInt32(Data, offset);
        }

        /// <summary>
        /// After Dispose, Data is null, and every header property and accessor throws.
        /// </summary>
        public void Dispose()
        {
            Data = null;
            Sender = null;
        }

        public float GetSingle(ushort offset)
        {
            return BitConverter.ToSingle(Data, offset);
        }

        public void SetSingle(float value, int offset)
        {
            byte[] buf = BitConverter.GetBytes(value);
            Array.Copy(buf, 0, Data, offset, buf.Length);
        }
        #endregion
    }
}
