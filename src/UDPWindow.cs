/*
 * Tracks one window of chunks of a byte buffer, keyed by byte offset. Upload fills the window from
 * the file and sends its packets, while Download adds received packets and copies them into the
 * file once the window is full. Cleaning returns every held packet to the shared pool and moves
 * the window forward by its length, shrinking the last window to the end of the data. Callers hold
 * SpinLock around access.
 */
using System;
using System.Collections.Generic;
using CyviTia.Util.Threading;

namespace CyviTia.Phone.Net
{
    public class UDPWindow : IEnumerable<DataTransferPacket>
    {
        /// <summary>
        /// Keys are chunk offsets into the file, so each offset is held only once.
        /// </summary>
        private Dictionary<int, DataTransferPacket> packets;
        private PacketPool<DataTransferPacket> pool;

        public ushort PacketContentSize
        {
            get;
            private set;
        }

        public int WindowStart
        {
            get;
            private set;
        }

        public int WindowLength
        {
            get;
            private set;
        }

        public int FullSize
        {
            get;
            private set;
        }

        public ushort PacketsInWindow
        {
            get;
            private set;
        }

        /// <summary>
        /// WindowEnd advances by the old length before the last window is shrunk, so it can exceed
        /// FullSize.
        /// </summary>
        public int WindowEnd
        {
            get;
            private set;
        }

        public SpinLock SpinLock
        {
            get;
            private set;
        }

        public UDPWindow(PacketPool<DataTransferPacket> pool, int fullSize, ushort packetContentSize, ushort packetsInWindow)
        {
            this.pool = pool;
            this.packets = new Dictionary<int, DataTransferPacket>(packetsInWindow);

            this.PacketsInWindow = packetsInWindow;
            this.FullSize = fullSize;
            this.PacketContentSize = packetContentSize;
            this.WindowStart = 0;
            this.WindowLength = this.PacketContentSize * this.PacketsInWindow;

            // A file smaller than one window gets a single shorter window; with FullSize 2500,
            // 1000-byte chunks and 8 packets, the length becomes 2500 and the count ceil(2.5) = 3.
            if (this.WindowLength > this.FullSize)
            {
                this.WindowLength = this.FullSize;
                this.PacketsInWindow = (ushort)Math.Ceiling((float)this.FullSize / this.PacketContentSize);
            }

            this.WindowEnd = WindowLength;
            this.SpinLock = new SpinLock(100);
        }

        public DataTransferPacket this[int sequence]
        {
            get
            {
                return packets[sequence];
            }
        }
        
        public bool AddPacket(DataTransferPacket dtp)
        {
            // Accepts a packet only if it lies inside the window, its content fits, and its offset
            // is not yet held; on false the caller keeps the packet.
            if (IsInsideWindow(dtp) && HasValidContent(dtp) && !packets.ContainsKey(dtp.Sequence))
            {
                this.packets.Add(dtp.Sequence, dtp);

                return true;
            }

            return false;
        }

        public bool FillWindow(byte[] buffer, byte sender, ushort transferID)
        {
            // Borrows one packet per chunk of the window; with FullSize 2500 and 1000-byte chunks
            // it makes full chunks at 0 and 1000, then a 500-byte chunk at 2000, and stops.
            for (int pos = this.WindowStart; pos < this.WindowEnd && pos < this.FullSize; pos += this.PacketContentSize)
            {
                if (pos + this.PacketContentSize <= this.FullSize)
                {
                    var p = this.pool.BorrowPacket();
                    p.CopyContentFrom(buffer, pos, this.PacketContentSize);
                    p.SenderID = sender;
                    p.TransferID = transferID;
                    p.Type = PacketType.DataTransfer;
                    this.packets.Add(pos, p);
                }
                else
                {
                    var p = pool.BorrowPacket();
                    p.CopyContentFrom(buffer, pos, (ushort)(FullSize - pos));
                    p.SenderID = sender;
                    p.TransferID = transferID;
                    p.Type = PacketType.DataTransfer;
                    this.packets.Add(pos, p);

                    break;
                }
            }

            // Returns false once the window has moved past the data, which tells Upload that every
            // chunk was acknowledged.
            return WindowStart < FullSize;
        }

        public bool IsInsideWindow(DataTransferPacket dtp)
        {
            return IsInsideWindow(dtp.Sequence);
        }

        private bool HasValidContent(DataTransferPacket dtp)
        {
            // ContentSize includes the four sequence bytes; the chunk must start inside the file,
            // end by FullSize, and lie within the packet's own array.
            int contentLength = dtp.ContentSize - 4;

            return contentLength >= 0
                && dtp.Sequence >= 0
                && contentLength <= this.FullSize - dtp.Sequence
                && RawPacket.HeaderLength + dtp.ContentSize <= dtp.Data.Length;
        }

        /// <summary>
        /// Windows is full.
        /// </summary>
        public bool IsFull
        {
            get
            {
                // The window is full when it holds PacketsInWindow packets, a count that is
                // smaller for the last window.
                return packets.Count == PacketsInWindow;
            }
        }

        public bool IsInsideWindow(int sequence)
        {
            // The range is half-open, so WindowEnd itself belongs to the next window.
            return sequence >= WindowStart && sequence < WindowEnd;
        }

        public void Clean(byte[] buffer)
        {
            foreach (var p in this.packets.Values)
            {
                // Each chunk is copied to its own offset, so the dictionary's order does not
                // matter.
                p.CopyContentTo(buffer);
                this.pool.ReturnPacket(p);
            }

            this.packets.Clear();

            IncrementStart();
        }

        public bool ContainsPacket(int seq)
        {
            return this.packets.ContainsKey(seq);
        }

        /// <summary>
        /// Returns packets without copying them; Upload uses it after acknowledgment, and both
        /// sides use it on disposal.
        /// </summary>
        public void Clean()
        {
            foreach (var p in this.packets.Values)
                this.pool.ReturnPacket(p);

            this.packets.Clear();

            IncrementStart();
        }

        /// <summary>
        /// Moves start and end forward together. With FullSize 20000, 1000-byte chunks and 8
        /// packets, the windows are 0 to 8000 and 8000 to 16000. The next starts at 16000 with
        /// length shrunk to 4000 and 4 packets while WindowEnd reads 24000, and the one after
        /// starts at 20000 with length 0.
        /// </summary>
        private void IncrementStart()
        {
            this.WindowStart += this.WindowLength;
            this.WindowEnd += this.WindowLength;

            if (this.WindowStart + this.WindowLength > FullSize)
            {
                this.WindowLength = this.FullSize - this.WindowStart;
                this.PacketsInWindow = (ushort)Math.Ceiling((float)this.WindowLength / this.PacketContentSize);
            }
        }

        #region IEnumerable<DataTransferPacket> Members

        public IEnumerator<DataTransferPacket> GetEnumerator()
        {
            // Enumerates the dictionary values in no defined order.
            return this.packets.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.packets.Values.GetEnumerator();
        }

        #endregion
    }
}
