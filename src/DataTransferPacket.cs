/*
 * Represents one data chunk of a transfer, or a control packet that carries only a sequence. After
 * the header come four bytes of Sequence, the byte offset of the chunk in the file, then the chunk
 * itself. ContentSize counts those four bytes plus the chunk. The same class serves as the pooled
 * receive buffer, created from the full packet size.
 */
using System;
using System.Text;

namespace CyviTia.Phone.Net
{
    public class DataTransferPacket : RawPacket
    {
        public DataTransferPacket(byte sender, byte[] buffer, int sequence, ushort contentSize)
            : base(PacketType.DataTransfer, sender, (ushort)(contentSize + RawPacket.HeaderLength + 4))
        {
            CopyContentFrom(buffer, sequence, contentSize);
        }

        public DataTransferPacket(ushort fullPacketSize)
            : base(fullPacketSize)
        {
        }

        public int Sequence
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

        public void CopyContentTo(byte[] buffer)
        {
            // Writes the chunk back at its own offset in the file buffer; with ContentSize 1004
            // and Sequence 8000 it fills buffer bytes 8000 to 8999.
            Array.Copy(Data, RawPacket.HeaderLength + 4, buffer, this.Sequence, this.ContentSize - 4);
        }

        public void CopyContentFrom(byte[] buffer, int sequence, ushort contentSize)
        {
            // ContentSize includes the four sequence bytes, so a 1000-byte chunk gives 1004.
            this.ContentSize = (ushort)(contentSize + 4);
            this.Sequence = sequence;

            Array.Copy(buffer, sequence, Data, RawPacket.HeaderLength + 4, contentSize);
        }

        public static DataTransferPacket GetRequest(byte sender, ushort transfer, int sequence)
        {
            // A request for the uploader to resend the chunk at the given offset uses the DTR_Nak
            // type.
            return GetDTP(PacketType.DTR_Nak, sender, transfer, sequence);
        }

        public static DataTransferPacket GetAck(byte sender, ushort transfer, int sequence)
        {
            return GetDTP(PacketType.DTR_Ack, sender, transfer, sequence);
        }

        private static DataTransferPacket GetDTP(PacketType pt, byte sender, ushort transfer, int sequence)
        {
            var p = new DataTransferPacket(RawPacket.HeaderLength + 4);
            // The type is written directly into the first byte of Data.
            p.Data[0] = (byte)pt;
            p.ContentSize = 4;
            p.SenderID = sender;
            p.TransferID = transfer;
            p.Sequence = sequence;
            return p;
        }


        public static RawPacket GetAbort(byte sender, ushort transfer)
        {
            // An abort carries only the header with the transfer ID.
            return new RawPacket(PacketType.DTR_Abort, sender, HeaderLength)
            {
                TransferID = transfer,
            };
        }
    }
}
