/*
 * Sends a byte array to the group over a separate data group. InitializeTransfer announces the
 * file on the main channel, fills the first window and waits three seconds, during which receivers
 * register by acknowledging offset 0. BeginUploading then sends the window. ProcessPacket resends
 * chunks on request, removes aborting receivers, and moves to the next window once every
 * registered receiver has acknowledged its end. The expiration timer resends the whole window
 * until the retry budget runs out, and the window spinlock serializes receive callbacks with the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace CyviTia.Phone.Net
{
    public class Upload : DataTransfer
    {
        /// <summary>
        /// List with members that are ready to retrieve the content.
        /// </summary>
        private HashSet<byte> acceptedReceivers;

        /// <summary>
        /// List with acked members.
        /// </summary>
        private HashSet<byte> ack;

        /// <summary>
        /// Waits for the members to connect
        /// </summary>
        private DispatcherTimer waitForConnect;

        private UDPWindow win;

        public Upload(MulticastClient mClient, byte[] data, string name, ushort packetsInWindow, ushort fullPacketSize, int expiredMs)
            : base(mClient, expiredMs)
        {
            // The 256-byte limit matches the one in DataTransferInitPacket.
            if (Encoding.UTF8.GetByteCount(name) > 256)
                throw new ArgumentOutOfRangeException("name", "Length has more than 256 bytes");

            this.waitForConnect = new DispatcherTimer();
            this.waitForConnect.Interval = TimeSpan.FromSeconds(3);
            this.waitForConnect.Tick += BeginUploading;
            // The wait timer stays stopped until InitializeTransfer starts it.
            this.waitForConnect.Stop();

            // Data goes to the group address with 32 added to its second octet, one port above the
            // main channel; InitializeTransfer announces the same values.
            InitSocket(new byte[] { 32, 0 }, (ushort)(mClient.multicastEndpoint.Port + 1));

            this.FileName = name;
            this.buffer = data;

            // The hash is computed once, over the data as passed in.
            this.hash = ComputeHash();

            this.acceptedReceivers = new HashSet<byte>();
            this.ack = new HashSet<byte>();
            this.fullPacketSize = fullPacketSize;

            // The pool holds members × 3 × window × 4 packets, truncated to ushort, for example 3
            // × 3 × 8 × 4 = 288.
            this.pool = new PacketPool<DataTransferPacket>((ushort)(Multicast.Presence.Count * 3 * packetsInWindow * 4), fullPacketSize, CreatePacket);

            // The chunk size is the full packet size less the header and four sequence bytes.
            this.win = new UDPWindow(pool, this.buffer.Length, (ushort)(fullPacketSize - RawPacket.HeaderLength - 4), packetsInWindow);
        }

        protected override void ReceiveExpired(object sender, EventArgs e)
        {
            if (retry == 0)
            {
                Abort();
                return;
            }

            // Each idle tick spends one retry and resends every packet of the current window.
            retry--;

            SendWindow();
        }

        /// <summary>
        /// Runs once, when the connect wait ends; ReceiveExpired is hooked only now, so no retries
        /// happen during the wait.
        /// </summary>
        private void BeginUploading(object sender, EventArgs e)
        {
            this.waitForConnect.Stop();

            this.timerExpiration.Tick += ReceiveExpired;

            SendWindow();

            this.timerExpiration.Start();
        }

        protected override void ProcessPacket(DataTransferPacket packet)
        {
            // Own packets looped back from the group are ignored, but they are still returned to
            // the pool at the end.
            if (packet.SenderID != Multicast.MyID)
            {
                this.timerExpiration.Stop();

                int seq;

                // Any packet from another member refills the retry budget, and unknown types
                // restore the previous count.
                int oldRetry = retry;

                ResetRetry();

                switch (packet.Type)
                {
                    case PacketType.DTR_Nak:
                        if (transferID != packet.TransferID)
                            break;

                        seq = packet.Sequence;

                        win.SpinLock.Lock();
                        // Only chunks of the current window can be resent; requests for older or
                        // later offsets are ignored.
                        if (win.IsInsideWindow(seq))
                        {
                            try
                            {
                                Send(this.win[seq]);
                            }
                            catch
                            {

                            }
                        }
                        win.SpinLock.Unlock();
                        break;

                    case PacketType.DTR_Abort:
                        // An abort is honoured from any member regardless of transfer ID, and the
                        // upload fails only when no registered receiver remains.
                        this.acceptedReceivers.Remove(packet.SenderID);
                        this.ack.Remove(packet.SenderID);

                        if (this.acceptedReceivers.Count == 0)
                        {
                            this.pool.ReturnPacket(packet);

                            FireOperationFinished(false);
                            return;
                        }

                        break;
                    case PacketType.DTR_Ack:
                        if (transferID == packet.TransferID)
                        {
                            seq = packet.Sequence;
                            this.win.SpinLock.Lock();
                            // The ack must name the end of the current window, or FullSize for the
                            // shortened last window whose WindowEnd runs past the data, and the
                            // connect wait must be over.
                            if ((seq == this.win.WindowEnd || (this.win.WindowEnd > this.win.FullSize && seq == this.win.FullSize)) && !waitForConnect.IsEnabled)
                            {
                                this.ack.Add(packet.SenderID);

                                // The window advances only when the count of acks equals the count
                                // of registered receivers; the set is then cleared for the next
                                // window.
                                if (this.ack.Count == this.acceptedReceivers.Count)
                                {
                                    this.ack.Clear();

                                    this.win.Clean();

                                    // FillWindow returns false once the window has passed the
                                    // data, meaning every receiver has all chunks.
                                    if (!this.win.FillWindow(this.buffer, this.Multicast.MyID, this.transferID))
                                    {
                                        this.win.SpinLock.Unlock();

                                        this.pool.ReturnPacket(packet);

                                        FireOperationFinished(true);
                                        return;
                                    }
                                    else
                                    {
                                        FireProgressChanged(this.win.WindowStart, this.win.FullSize);

                                        // The new window is sent in full right away while the lock
                                        // is still held.
                                        foreach (var p in this.win)
                                            this.Send(p);
                                    }
                                }
                            }
                            else if (seq == 0 && this.win.WindowStart == 0)
                            {
                                // An ack for offset 0 while still at the first window registers
                                // the sender as a receiver; this is how receivers join during the
                                // connect wait.
                                this.acceptedReceivers.Add(packet.SenderID);
                            }
                            this.win.SpinLock.Unlock();
                        }

                        break;
                    default:
                        retry = oldRetry;
                        break;
                }

                // The restart also covers requests and acks that changed nothing.
                this.timerExpiration.Start();
            }

            this.pool.ReturnPacket(packet);
        }

        public override void InitializeTransfer()
        {
            if (lastReceive != null)
                throw new InvalidOperationException("Upload already initialzed.");

            // A presence count below two ends the upload at once as failed, before any transfer ID
            // is taken.
            if (this.Multicast.Presence.Count < 2)
            {
                FireOperationFinished(false);
                return;
            }

            // Transfer IDs come from a static counter shared by all uploads, which wraps around as
            // a ushort.
            this.transferID = NextTransferID++;

            while (timerExpiration == null)
                Thread.Sleep(2);

            var send = new DataTransferInitPacket(this.Multicast.MyID, this.transferID, this.FileName);
            
            send.Hash = this.hash;
            send.FileLength = this.buffer.Length;
            send.PacketInWindow = win.PacketsInWindow;
            send.PacketFullSize = this.fullPacketSize;
            // Receivers use this timeout as their own expiration interval.
            send.RetryTimeout = (ushort)timerExpiration.Interval.TotalMilliseconds;
            send.AddressDelta = new byte[] { 32, 0 };
            send.Port = (ushort)(this.Multicast.multicastEndpoint.Port + 1);

            // Keeps ReceiveExpired unhooked during the wait; BeginUploading hooks it.
            this.timerExpiration.Tick -= ReceiveExpired;

            // The announcement goes out on the main multicast channel, not on the data socket.
            this.Multicast.Send(send);

            // Two outstanding receives are armed per member.
            for (int i = 0; i < this.Multicast.Presence.Count * 2; i++)
            {
                lastReceive = BeginReceive();
            }

            send.Dispose();

            // The first window is ready before receivers can ask for it.
            this.win.FillWindow(this.buffer, Multicast.MyID, transferID);

            FireOperationStarted();

            this.waitForConnect.Start();
        }

        private void SendWindow()
        {
            this.win.SpinLock.Lock();

            try
            {
                foreach (var p in this.win)
                {
                    this.Send(p);
                }
            }
            catch
            {

            }

            this.win.SpinLock.Unlock();
        }

        /// <summary>
        /// Stops the wait timer first, so BeginUploading cannot run after the base teardown.
        /// </summary>
        public override void Dispose()
        {
            this.waitForConnect.Stop();

            base.Dispose();

            this.win.Clean();
            this.win = null;

            this.pool.Dispose();
            this.pool = null;

            this.acceptedReceivers.Clear();
            this.acceptedReceivers = null;

            this.ack.Clear();
            this.ack = null;

            this.acceptedReceivers = null;
        }

        /// <summary>
        /// Starts at 1 and increases for each upload in the process.
        /// </summary>
        private static ushort NextTransferID = 1;
    }
}
