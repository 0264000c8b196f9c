/*
 * Lays out the announcement that starts a transfer: file length, content hash, packet size, window
 * size, retry timeout, the address delta and port of the data group, and the UTF-8 file name.
 * Upload fills it and sends it on the main multicast channel. Download reads it to join the data
 * group and size its buffers.
 */
using System;
using System.Text;

namespace CyviTia.Phone.Net
{
    public class DataTransferInitPacket : RawPacket
    {
        /// <summary>
        /// The packet is sized for 40 bytes plus the encoded name, the name is copied from offset
        /// 40, and ContentSize is set to 34 plus the name length.
        /// </summary>
        public DataTransferInitPacket(byte senderID, ushort transferID, string filename)
            : base(PacketType.DataTransferInit, senderID, (ushort)(40 + Encoding.UTF8.GetByteCount(filename)))
        {
            var data = Encoding.UTF8.GetBytes(filename);

            if (data.Length > 256)
                throw new ArgumentException("Filename is too long, maximum=256", "filename");

            Array.Copy(data, 0, this.Data, 40, data.Length);

            this.TransferID = transferID;

            this.ContentSize = (ushort)(34 + data.Length);
        }

        public DataTransferInitPacket(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Stored as four bytes at HeaderLength in the machine byte order that BitConverter uses.
        /// </summary>
        public int FileLength
        {
            get
            {
                return GetInt32(HeaderLength);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, Data, HeaderLength, 4);
            }
        }

        /// <summary>
        /// A fixed 20-byte field at offsets 10 to 29; the setter copies exactly 20 bytes from the
        /// array it is given.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                var d = new byte[20];

                Array.Copy(Data, 10, d, 0, 20);

                return d;
            }
            set
            {
                Array.Copy(value, 0, Data, 10, 20);
            }
        }

        /// <summary>
        /// Offsets 30 to 39 hold, two bytes each, the full packet size, packets per window, retry
        /// timeout in milliseconds, address delta and port.
        /// </summary>
        public ushort PacketFullSize
        {
            get
            {
                return BitConverter.ToUInt16(Data, 30);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, Data, 30, 2);
            }
        }

        public ushort PacketInWindow
        {
            get
            {
                return BitConverter.ToUInt16(Data, 32);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, Data, 32, 2);
            }
        }

        public ushort RetryTimeout
        {
            get
            {
                return BitConverter.ToUInt16(Data, 34);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, Data, 34, 2);
            }
        }

        public byte[] AddressDelta
        {
            get
            {
                var d = new byte[2];

                Array.Copy(Data, 36, d, 0, 2);

                return d;
            }
            set
            {
                Array.Copy(value, 0, Data, 36, 2);
            }
        }

        public ushort Port
        {
            get
            {
                return BitConverter.ToUInt16(Data, 38);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, Data, 38, 2);
            }
        }

        public string FileName
        {
            get
            {
                const ushort offset = 40;
                // The name length is derived from ContentSize rather than stored, so ContentSize
                // must keep the value the constructor set.
                return GetText(offset, (ushort)(this.ContentSize - offset + HeaderLength));
            }
        }
    }
}
