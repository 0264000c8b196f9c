/*
 * Holds the shared machinery for sending a byte array to group members over a separate UDP
 * multicast group. A derived class builds the socket with InitSocket, arms receives with
 * BeginReceive, and implements ProcessPacket and ReceiveExpired. Each completed receive hands its
 * pooled packet to ProcessPacket, which must give it back to the pool, and then arms another
 * receive. The expiration timer drives retries through the retry counter, which ResetRetry
 * refills. FireOperationFinished tears the socket down once under the spinlock, and a null sock
 * marks the transfer as ended for every other path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CyviTia.Util.Threading;

namespace CyviTia.Phone.Net
{
    public abstract class DataTransfer : IDisposable
    {
        #region Protected Members

        /// <summary>
        /// Multicast Client
        /// </summary>
        protected MulticastClient Multicast;

        /// <summary>
        /// Content hash
        /// </summary>
        protected byte[] hash;

        /// <summary>
        /// Content pointer
        /// </summary>
        protected byte[] buffer;

        /// <summary>
        /// Identifier for the current transfer
        /// </summary>
        protected ushort transferID;

        /// <summary>
        /// Whole packet size, including packet overhaed.
        /// </summary>
        protected ushort fullPacketSize;

        /// <summary>
        /// Idle timer whose Tick the derived class wires to ReceiveExpired; its interval is the
        /// expiredMs given to the constructor.
        /// </summary>
        protected XNATimer timerExpiration;

        #endregion

        #region Private Members

        /// <summary>
        /// Socket
        /// </summary>
        protected Socket sock;

        /// <summary>
        /// IPEndPoint
        /// </summary>
        protected IPEndPoint endpoint;

        /// <summary>
        /// How many retry left until we cancel the transfer.
        /// </summary>
        protected int retry;

        /// <summary>
        /// The last receive call.
        /// </summary>
        protected IAsyncResult lastReceive;

        /// <summary>
        /// Packet Pool
        /// </summary>
        protected PacketPool<DataTransferPacket> pool;

        /// <summary>
        /// Spinlock for service or finalization procedures.
        /// </summary>
        protected SpinLock spinlock = new SpinLock(100);

        #endregion

        #region Internal Methods
        /// <summary>
        /// Process a incomming packet.
        /// </summary>
        /// <param name="packet"></param>
        protected abstract void ProcessPacket(DataTransferPacket packet);

        /// <summary>
        /// Called when the receive timer gets timed out.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void ReceiveExpired(object sender, EventArgs e);
        #endregion

        /// <summary>
        /// Starts the transfer.
        /// </summary>
        public abstract void InitializeTransfer();

        /// <summary>
        /// Syncronization object.
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// Expiration interval in milliseconds; ResetRetry divides MaxIdleTime by it, so it must be
        /// nonzero.
        /// </summary>
        protected int expirationTime;
        /// <summary>
        /// Total idle time in milliseconds tolerated before abort; the constructor fixes it at 4800
        /// and ResetRetry turns it into a tick count.
        /// </summary>
        public int MaxIdleTime
        {
            get;
            protected set;
        }

        public string FileName
        {
            get;
            protected set; 
        }

        /// <summary>
        /// Set by FinishTransfer, which runs only when the transfer ends through
        /// FireOperationFinished.
        /// </summary>
        public bool HasFinished
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the hash the transfer compares against.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                var h = new byte[this.hash.Length];

                this.hash.CopyTo(h, 0);

                return h;
            }
        }

        public string TextHash
        {
            get
            {
                return RawPacket.GetHexBytes(this.hash, 0, this.hash.Length);
            }
        }

        #region Events

        /// <summary>
        /// Fired when there is progress in the operation current operation.
        /// </summary>
        public event Action<DataTransfer, int, int> ProgressChanged;

        /// <summary>
        /// Fired when a fransfer operation is started.
        /// </summary>
        public event Action<DataTransfer> OpertionStarted;

        /// <summary>
        /// Fired when a transfer operation finished. bool parameter indicates success.
        /// </summary>
        public event Action<DataTransfer, bool> OpertionFinished;

        /// <summary>
        /// Fires ProgressChanged.
        /// </summary>
        /// <param name="actual"></param>
        /// <param name="of"></param>
        protected void FireProgressChanged(int actual, int of)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, actual, of);
        }

        /// <summary>
        /// Fires OperationStarted.
        /// </summary>
        protected void FireOperationStarted()
        {
            if (OpertionStarted != null)
                OpertionStarted(this);
        }

        /// <summary>
        /// Fires OperationFinished.
        /// </summary>
        protected void FireOperationFinished(bool success)
        {
            // The spinlock plus the sock check make the finish run at most once. FinishTransfer
            // nulls sock, so a later call from Abort, a received abort or the timer finds it null
            // and neither tears down again nor raises OpertionFinished.
            this.spinlock.Lock();
            if (this.sock != null)
            {
                FinishTransfer();

                if (OpertionFinished != null)
                    OpertionFinished(this, success);
            }
            this.spinlock.Unlock();
        }



        #endregion

        public byte[] Content
        {
            get
            {
                return this.buffer;
            }
        }

        /// <summary>
        /// Creates a transfer.
        /// </summary>
        public DataTransfer(MulticastClient mClient, int expiredMs)
        {
            // MaxIdleTime must be set before ResetRetry divides it by expirationTime; with
            // expiredMs 400 the transfer gets 4800 / 400 = 12 idle ticks.
            this.MaxIdleTime = 4800;

            Multicast = mClient;
            expirationTime = expiredMs;

            // XNATimer takes the game from the multicast client; the derived class hooks its Tick.
            this.timerExpiration = new XNATimer(mClient.Game);
            this.timerExpiration.Interval = TimeSpan.FromMilliseconds(expiredMs);
            ResetRetry();
        }

        protected void InitSocket(byte[] addressDelta, ushort port)
        {
            // The delta holds at most two bytes, added to the second and third octets of the group
            // address.
            if (addressDelta.Length > 2)
                throw new ArgumentException("Address");

            var address = Multicast.multicastEndpoint.Address.GetAddressBytes();

            for (int i = 0; i < addressDelta.Length; i++)
            {
                // Byte addition wraps without error in the default unchecked context; a delta of
                // 32, 0 turns group a.b.c.d into a.(b+32).c.d.
                address[i + 1] += addressDelta[i];
            }

            var ip = new IPAddress(address);

            this.endpoint = new IPEndPoint(ip, port);
            this.sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // ReuseAddress lets several sockets on the same host bind this port, since every
            // transfer binds it on all interfaces.
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            sock.Bind(new IPEndPoint(IPAddress.Any, port));

            // A time-to-live of 1 keeps the multicast datagrams on the local subnet.
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);

            //Subscribe to multicast
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ip));
        }

        protected DataTransferPacket CreatePacket(ushort packetSize)
        {
            return new DataTransferPacket(packetSize);
        }

        #region Send/Receive

        /// <summary>
        /// Resets the retry counter to the initial value.
        /// </summary>
        protected void ResetRetry()
        {
            // Converts the idle budget into a number of expiration ticks by integer division, for
            // example 4800 / 1000 = 4.
            retry = MaxIdleTime / expirationTime;
        }

        /// <summary>
        /// Returns null instead of throwing when the socket is gone or the call fails; callers
        /// store the result in lastReceive.
        /// </summary>
        protected IAsyncResult BeginReceive()
        {
            try
            {
                // The borrowed packet travels as the async state and belongs to the callback until
                // ProcessPacket or an error path returns it.
                var dtp = this.pool.BorrowPacket();

                EndPoint ep = new IPEndPoint(this.endpoint.Address, endpoint.Port);

                return this.sock.BeginReceiveFrom(dtp.Data, 0, dtp.Data.Length, SocketFlags.None, ref ep, EndReceiveCallback, dtp);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Completes one receive, passes the packet to ProcessPacket, then arms the next receive so
        /// the number of outstanding receives stays constant.
        /// </summary>
        private void EndReceiveCallback(IAsyncResult result)
        {
            DataTransferPacket dtp = null;
            // Read once: Dispose clears it while the receives it cancels are ending.
            var pool = this.pool;
            int length = 0;

            try
            {
                dtp = (DataTransferPacket)result.AsyncState;
                EndPoint ep = new IPEndPoint(this.endpoint.Address, endpoint.Port);

                // Throws once FinishTransfer or Dispose has disposed the socket; the catch then
                // returns the packet and does not re-arm, which is how pending receives wind down.
                length = this.sock.EndReceiveFrom(result, ref ep);
            }
            catch
            {
                if (dtp != null && pool != null)
                    pool.ReturnPacket(dtp);

                return;
            }

            // An empty datagram carries no header, so the packet is returned unprocessed.
            if (length == 0)
            {
                this.pool.ReturnPacket(dtp);
                return;
            }

            // ProcessPacket takes ownership of the packet; the received length is not passed on,
            // so the packet's own header must describe its size.
            ProcessPacket(dtp);

            // Runs even after ProcessPacket has finished the transfer; with sock null the call
            // fails inside BeginReceive and yields null.
            lastReceive = BeginReceive();
        }

        protected void Send(RawPacket packet)
        {
            try
            {
                // Sends only the header plus ContentSize bytes, not the whole backing array.
                // Failures are ignored, so a lost send is recovered only by the retry and request
                // logic.
                this.sock.BeginSendTo(packet.Data, 0, RawPacket.HeaderLength + packet.ContentSize, SocketFlags.None, this.endpoint, EndSendCallback, packet);
            }
            catch (Exception)
            {

            }
        }

        protected void EndSendCallback(IAsyncResult result)
        {
            try
            {
                // Failures on completion are ignored, the same way as in Send.
                this.sock.EndSendTo(result);
            }
            catch (Exception)
            {
                return;
            }
        }
        #endregion


        /// <summary>
        /// Stops and unhooks the timer before disposing the socket, so no retry tick runs against a
        /// closed socket.
        /// </summary>
        private void FinishTransfer()
        {
            if (this.sock != null)
            {
                this.timerExpiration.Stop();

                this.timerExpiration.Tick -= ReceiveExpired;

                this.lastReceive = null;
                this.sock.Dispose();
                this.sock = null;
            }

            this.HasFinished = true;

        }
        /// <summary>
        /// Stops the timer and sends the abort packet several times, since a datagram may be lost.
        /// It then ends the transfer as failed, and does nothing once the transfer has finished.
        /// </summary>
        public void Abort()
        {
            if (this.sock != null)
            {
                this.timerExpiration.Stop();

                var abort = DataTransferPacket.GetAbort(this.Multicast.MyID, this.transferID);

                try
                {
                    for (int i = 0; i < Multicast.RepeatTimes; i++)
                        Send(abort);
                }
                catch
                {
                    
                }

                abort.Dispose();

                FireOperationFinished(false);
            }
        }

        /// <summary>
        /// Disposes the socket and drops every reference and event subscriber; derived classes call
        /// it first and then release their window and pool.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.sock != null)
                this.sock.Dispose();

            this.sock = null;
            this.endpoint = null;
            this.lastReceive = null;
            this.timerExpiration.Stop();
            this.timerExpiration = null;
            this.buffer = null;
            this.hash = null;
            this.Multicast = null;

            this.ProgressChanged = null;
            this.OpertionStarted = null;
            this.OpertionFinished = null;
        }

        /// <summary>
        /// Hashes the whole content buffer with FileManager.HashAlgorithm; Upload stores the result
        /// to announce it, and Download compares it with the announced hash.
        /// </summary>
        public byte[] ComputeHash()
        {
            return FileManager.HashAlgorithm.ComputeHash(this.buffer);
        }

    }
}
