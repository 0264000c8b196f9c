/*
 * Receives one announced transfer. The constructor joins the data group named by the init packet,
 * and InitializeTransfer arms receives and acknowledges offset 0 to register with the uploader.
 * ProcessPacket fills the UDPWindow, copies each complete window into the buffer and acknowledges
 * it with the new window start. When the expiration timer fires without data, ReceiveExpired
 * repeats that acknowledgment and requests every missing chunk, and aborts once the retry budget
 * is spent. The window spinlock guards the window across receive callbacks and timer ticks.
 */
using System;
using System.Net.Sockets;

namespace CyviTia.Phone.Net
{
    public class Download : DataTransfer
    {
        private UDPWindow win;
        public byte SenderID
        {
            get;
            private set;
        }

        private DataTransferPacket request;
        private DataTransferPacket ack;

        public byte[] Buffer
        {
            get
            {
                return buffer;
            }
        }

        public Download(DataTransferInitPacket dtip, MulticastClient mClient)
            : base(mClient, dtip.RetryTimeout)
        {
            // Rejects announcements that cannot describe a transfer: the wrong type, a negative
            // length, or a packet too small to carry any content after the header and sequence.
            if (dtip.Type != PacketType.DataTransferInit)
                throw new ArgumentException("Expecting DataTransferInit packet, got " + dtip.Type);

            if (dtip.FileLength < 0)
                throw new ArgumentException("Invalid file length: " + dtip.FileLength, "dtip");

            if (dtip.PacketFullSize <= RawPacket.HeaderLength + 4)
                throw new ArgumentException("Invalid packet size: " + dtip.PacketFullSize, "dtip");

            InitSocket(dtip.AddressDelta, dtip.Port);

            // The timer is hooked here, before InitializeTransfer starts it.
            this.timerExpiration.Tick += ReceiveExpired;

            this.SenderID = dtip.SenderID;
            hash = dtip.Hash;
            buffer = new byte[dtip.FileLength];
            fullPacketSize = dtip.PacketFullSize;
            ushort packetInWindow = dtip.PacketInWindow;
            this.transferID = dtip.TransferID;            
            // The request and ack packets are built once and reused, with only Sequence changed
            // before each send.
            this.request = DataTransferPacket.GetRequest(this.Multicast.MyID, this.transferID, 0);
            this.ack = DataTransferPacket.GetAck(this.Multicast.MyID, this.transferID, 0);
            this.FileName = dtip.FileName;

            // In windows the pool will not get out of scall, for they are returned pretty much ASAP.
            // Then, after the content has been copied to the buffer, the packet is returned to the pool.
            this.pool = new PacketPool<DataTransferPacket>((ushort)((this.Multicast.Presence.Count * 2 + 2) * packetInWindow * retry), fullPacketSize, CreatePacket);
            // The pool above holds (members × 2 + 2) × window × retry packets, truncated to
            // ushort, for example (3 × 2 + 2) × 8 × 4 = 256. The chunk size is the full packet
            // size less the header and four sequence bytes.
            this.win = new UDPWindow(this.pool, buffer.Length, (ushort)(fullPacketSize - RawPacket.HeaderLength - 4), packetInWindow);
        }


        protected override void ProcessPacket(DataTransferPacket packet)
        {
            // The packet stays owned by this method unless the window accepts it; the window then
            // returns it to the pool when cleaned.
            bool returnPacket = true;

            // Datagrams from other members on the data group are ignored and returned to the pool.
            if (this.SenderID == packet.SenderID)
            {
                // Any packet from the uploader stops the idle timer; it is restarted at the end
                // unless the transfer ended.
                this.timerExpiration.Stop();


                switch (packet.Type)
                {
                    case PacketType.DataTransfer:
                        this.win.SpinLock.Lock();
                        // Every data packet refills the retry budget, even a duplicate or one
                        // outside the window.
                        ResetRetry();
                        if (this.win.AddPacket(packet))
                        {
                            returnPacket = false;
                            if (this.win.IsFull)
                            {
                                // Copies every chunk of the window into the file buffer and moves
                                // the window forward, so WindowStart becomes the offset of the
                                // next expected chunk.
                                this.win.Clean(buffer);

                                //Sends windows ack
                                this.ack.Sequence = win.WindowStart;

                                // The window ack carries the new WindowStart, which the uploader
                                // matches against its WindowEnd or the file size; it is sent
                                // RepeatTimes / 2 times in case of loss.
                                for (int i = 0; i < Multicast.RepeatTimes / 2; i++)
                                    Send(ack);

                                FireProgressChanged(win.WindowStart, win.FullSize);

                            }
                            // WindowStart reaching FullSize means every byte has been copied; the
                            // lock is released before the final acks and the hash check.
                            if (win.WindowStart == win.FullSize)
                            {
                                win.SpinLock.Unlock();

                                pool.ReturnPacket(packet);

                                //Sends last ack
                                for (int i = 0; i < Multicast.RepeatTimes; i++)
                                    Send(ack);

                                // Compares the hash of the received bytes with the announced one
                                // byte by byte; a length mismatch fails at once.
                                var hash = ComputeHash();

                                bool isEqual = hash.Length == this.hash.Length;

                                for (int i = 0; i < this.hash.Length && isEqual != false; i++)
                                {
                                    isEqual = this.hash[i] == hash[i];
                                }

                                // Returns without restarting the timer, because
                                // FireOperationFinished has disposed the socket.
                                FireOperationFinished(isEqual);

                                return;
                            }
                        }
                        win.SpinLock.Unlock();
                        break;

                    // An abort from the uploader ends the download as failed.
                    case PacketType.DTR_Abort:
                        this.pool.ReturnPacket(packet);

                        FireOperationFinished(false);
                        return;
                    default:
                        break;
                }

                this.timerExpiration.Start();
            }

            if (returnPacket)
                this.pool.ReturnPacket(packet);
        }

        public override void InitializeTransfer()
        {
            // lastReceive is set only here and by receive callbacks, so a second call is refused.
            if (this.lastReceive != null)
                throw new InvalidOperationException("Transfer already initialized");

            // One outstanding receive per member lets several datagrams be in flight at once.
            for (int i = 0; i < this.Multicast.Presence.Count; i++)
            {
                lastReceive = BeginReceive();
            }

            // An ack for offset 0, sent while the uploader's window is still at the start,
            // registers this receiver.
            this.ack.Sequence = 0;

            for (int i = 0; i < this.Multicast.RepeatTimes; i++)
            {
                Send(ack);
            }

            this.timerExpiration.Start();

            FireOperationStarted();

        }

        /// <summary>
        /// Each tick without data spends one retry; at zero the download aborts.
        /// </summary>
        protected override void ReceiveExpired(object sender, EventArgs e)
        {
            if (this.retry == 0)
            {
                Abort();
                return;
            }

            //Sends the window ack.
            try
            {
                win.SpinLock.Lock();
                // Once past the first window, the last window ack is repeated in case the uploader
                // missed it.
                if (this.win.WindowStart > 0)
                {
                    this.ack.Sequence = win.WindowStart;
                    this.Send(ack);
                }

                SendRequests();
                win.SpinLock.Unlock();
            }
            catch (Exception)
            {

            }

            retry--;
        }

        /// <summary>
        /// Walks chunk offsets from WindowStart in steps of PacketContentSize and requests each one
        /// not yet held. With 1000-byte chunks and a window of 8000 to 16000 it checks 8000, 9000
        /// and so on up to 15000, stopping early at FullSize.
        /// </summary>
        private void SendRequests()
        {
            for (int i = win.WindowStart; i < win.WindowEnd && i < win.FullSize; i += win.PacketContentSize)
            {
                if (!this.win.ContainsPacket(i))
                {
                    this.request.Sequence = i;

                    Send(this.request);
                }
            }
        }

        /// <summary>
        /// Runs the base teardown first, then disposes the reused control packets and returns held
        /// chunks before disposing the pool.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            this.ack.Dispose();
            this.request.Dispose();

            this.win.Clean();
            this.win = null;

            this.pool.Dispose();
            this.pool = null;
            this.request = null;
            this.ack = null;
        }
    }
}
