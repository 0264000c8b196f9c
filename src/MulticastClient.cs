/*
 * Joins a UDP multicast group and, over one socket, tracks group members, chat messages, ping
 * statistics and file-transfer announcements. JoinGroup checks the address, binds the socket and
 * keeps two receives pending. It then asks the group for presence. The responses gathered before
 * the 3.3 s presence timer fires decide this client's ID in RegisterClient. Each received datagram
 * lands in a pooled packet and goes through the processor list, newest processor first, until one
 * claims it. Most outgoing packets are borrowed from the same pool, sent asynchronously and
 * returned. Presence is read from socket callbacks and callers, and every change to it is made
 * under SyncRoot.
 */
#define DEBUG
#define TRACE_CONSOLE
namespace CyviTia.Phone.Net
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Threading;
    using CyviTia.Util.Threading;
    using Microsoft.Xna.Framework;
    using SpinLock = CyviTia.Util.Threading.SpinLock;
    /// <summary>
    /// Represents client implementation of multicast UDP protocol
    /// </summary>
    public sealed class MulticastClient
    {
        #region Constants
        public const string GROUP_ADDRESS = "224.64.32.8";
        public const int GROUP_PORT = 56982;
        #endregion

        /// <summary>
        /// The first octet needs exactly three digits; ValidateIP range-checks the octets afterwards.
        /// </summary>
        private const string MulticastIPPattern = @"^\b(\d{3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b";

        #region Events declaration
        /// <summary>
        /// Fires when new System.Transfer.Download created from engine.
        /// </summary>
        public event Action<Download, GroupMember> DownloadCreated;
        /// <summary>
        /// Fires when any exception occured during initialization process
        /// </summary>
        public event Action<Exception> InitializationFailed;
        /// <summary>
        /// Fires when this client joined for gamer club
        /// </summary>
        public event Action<MulticastClient, bool> GroupMembershipChanged;
        #endregion

        private PacketPool<IMulticastPacket> pool;
        #region Networking
        private Upload fileUpload;
        private WaitCallback receiveAsync;
        private AsyncCallback sendTo, receiveFrom;
        private Dictionary<ushort, RoundTrip> pings = null;
        private int sentPings, receivedPings;
        private bool testReadyToEnd = false;
        private DateTime lastPingPacket;
        private DispatcherTimer pingTestTimer;
        private volatile bool waitingToLeave = false;

        private SpinLock spinlock;
        #endregion

        private IPEndPoint localEndpoint;
        private IPAddress multicastIP;

        #region Members
        private DispatcherTimer timer;
        private List<Func<IMulticastPacket, bool>> packetProcessors;
        #endregion

        #region Public properties
        public bool Ready { get; internal set; }
        public bool InClub { get; private set; }
        public ObservableCollection<Message> Messages { get; private set; }
        public ObservableCollection<GroupMember> Presence { get; private set; }
        public Byte MembersCount { get { return (byte)Presence.Count; } }
        public Byte MyID { get; private set; }
        public string ClientName { get; set; }
        public object SyncRoot { get; private set; }
        public Game Game { get; private set; }
        public Byte RepeatTimes { get; private set; }
        internal Socket Client { get; private set; }
        internal IPEndPoint multicastEndpoint { get; private set; }
        #endregion

        #region Constructors

        /// <remarks>
        /// One game class can have only one MulticastClient instance.
        /// </remarks>
        /// <param name="game">game that hosts multicast client</param>
        public MulticastClient(Game game)
        {
            Game = game;
            ClientName = "Player ";
            this.receiveAsync = delegate(object state)
            {
                Receive(false);
            };
            spinlock = new SpinLock(100);
            pool = new PacketPool<IMulticastPacket>(1024, RawPacket.MAX_PACKET_SIZE, (size) => { return new RawPacket(size); });
            Presence = new ObservableCollection<GroupMember>();
            Messages = new ObservableCollection<Message>();

            pings = new Dictionary<ushort, RoundTrip>(1024);
            pingTestTimer = new DispatcherTimer();
            pingTestTimer.Tick += pingTestTimer_Tick;
            pingTestTimer.Interval = TimeSpan.FromSeconds(1);

            timer = new DispatcherTimer();
            timer.Tick += this.PresenceTimer;
            timer.Interval = TimeSpan.FromMilliseconds(3300);
            timer.Stop();

            sendTo = this.SendToCallback;
            receiveFrom = this.ReceiveFromCallback;
            Ready = false;
            InClub = false;
            RepeatTimes = 4;
            SyncRoot = new object();

            packetProcessors = new List<Func<IMulticastPacket, bool>>();
            packetProcessors.Add(ProcessLongPackets);
            packetProcessors.Add(ProcessShortPackets);
            packetProcessors.Add(ProcessPing);
        }
        #endregion

        #region Event handlers

        void pingTestTimer_Tick(object sender, EventArgs e)
        {
            FinishTest();
        }

        public static bool ValidateIP(string IP)
        {
            Regex regex = new Regex(MulticastIPPattern);
            Match match = regex.Match(IP);

            if (match.Success)
            {
                int num = int.Parse(match.Groups[1].Value);

                if (num >= 224 && num <= 239)
                {
                    bool flag = true;
                    for (int i = 2; i < 5 && flag != false; i++, flag = (num >= 0 && num <= 255))
                        num = int.Parse(match.Groups[i].Value);

                    return flag;
                }
            }

            return false;
        }

        /// <summary>
        /// The timer fires once, 3.3 s after SendPresenceRequest, because it stops itself.
        /// Registering then lets RegisterClient pick an ID above every ID that answered in that
        /// window. An ID that is already set (nonzero) is kept.
        /// </summary>
        private void PresenceTimer(object sender, EventArgs e)
        {
            timer.Stop();
            if (this.MyID == 0)
                RegisterClient();
        }
        #endregion

        #region Destructor/Initializer
        /// <summary>
        /// Reads information about member and initializes network connections. This method will request list of the client from the group.
        /// </summary>
        /// <param name="groupAddress">Multicast IP address for the group</param>
        /// <param name="port">Multicast port for the group</param>
        /// <seealso cref="JoinGroup(string, ushort)"/>
        public void JoinGroup(string groupAddress, ushort port)
        {
            // Joining the same address again does nothing. A different address first leaves the
            // current group, so only one group is joined at a time.
            if (this.Ready == true)
            {
                if (multicastIP.ToString().Trim() == groupAddress.Trim())
                {
                    this.Log("Already joined", "system");
                    return;
                }
                else
                    this.LeaveGroup();
            }

            try
            {
                InitializeClient(groupAddress, port, this.SendPresenceRequest);
            }
            catch (Exception ex)
            {
                // When nobody listens to InitializationFailed, the original exception reaches the
                // caller. Otherwise it goes only to the handlers.
                if (InitializationFailed == null)
                    throw;
                InitializationFailed(ex);
            }
        }

        /// <summary>
        /// Create a new gamer club. This method will register this client to the multicast group.
        /// </summary>
        /// <param name="groupAddress">Multicast IP address for the group</param>
        /// <param name="port">Multicast port for the group</param>
        private void CreateGamerClub(string groupAddress, ushort port)
        {
            // Skips presence discovery and registers straight away. The log shows only the last
            // octet of the group address.
            if (InClub)
            {
                this.Log("You are member of club " + this.multicastEndpoint.Address.GetAddressBytes()[3], "system");
                return;
            }
            InitializeClient(groupAddress, port, this.RegisterClient);
        }

        /// <summary>
        /// Validates the address before any socket is touched, so a bad address leaves the existing
        /// socket open. Ready must be true before the two Receive calls, because Receive does
        /// nothing otherwise. postInitialization runs last so that replies to it are already being
        /// received.
        /// </summary>
        private void InitializeClient(string groupAddress, ushort port, Action postInitialization)
        {
            if (!MulticastClient.ValidateIP(groupAddress))
                throw new ArgumentException("Invaid multicast IP", "groupAddress");

            multicastIP = IPAddress.Parse(groupAddress);
            multicastEndpoint = new IPEndPoint(multicastIP, port);
            // Created only on the first join. Later joins bind this same endpoint, including its
            // port, unless SetLocalEndpoint replaced it.
            if (localEndpoint == null)
                localEndpoint = new IPEndPoint(IPAddress.Any, port);

            if (Client != null)
                Client.Dispose();

            Client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // ReuseAddress is set before Bind, which lets several sockets on one machine share the
            // port.
            Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            Client.Bind(localEndpoint);

            // A TTL of 1 keeps the datagrams on the local subnet.
            Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
            Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(multicastIP));
            Ready = true;

            // Each completed receive posts a new one in ReceiveFromCallback, so two receives stay
            // pending from here on.
            Receive(false);
            Receive(false);

            postInitialization();
        }

        public void SetLocalEndpoint(IPEndPoint iPEndPoint)
        {
            localEndpoint = iPEndPoint;
        }

        public void LeaveGroup()
        {
            if (Ready == false || Client == null)
            {
                Log("You are not a member a group.", "system");
                return;
            }

            // Ready is cleared first so that Send refuses new traffic. The leave packets therefore
            // go through SendUnrestricted, which skips that check.
            Ready = false;
            IMulticastPacket packet = Borrow(PacketType.LeaveGroup);
            // Puts the UTF-8 name right after the header, and GetBytes returns the byte count,
            // which becomes ContentSize.
            packet.ContentSize = (ushort)Encoding.UTF8.GetBytes(this.ClientName, 0, ClientName.Length,
                packet.Data, RawPacket.HeaderLength);
            for (int i = 0; i < RepeatTimes; i++)
                SendUnrestricted(packet);
            // Sends one packet more than RepeatTimes, and the flag is raised only for the last
            // one. The loop below sleeps until a SendToCallback clears the flag, and only then
            // does the packet go back to the pool.
            waitingToLeave = true;
            SendUnrestricted(packet);
            while (waitingToLeave)
                Thread.Sleep(TimeSpan.FromMilliseconds(0.1f));

            ReturnPacket(packet);
            lock (SyncRoot)
                Presence.Clear();
            MyID = 0;
            InClub = false;
            // Presence, ID and club state are reset before the socket is shut down.
            // GroupMembershipChanged(false) fires last.
            Client.Shutdown(SocketShutdown.Both);
            if (GroupMembershipChanged != null)
            {
                GroupMembershipChanged(this, false);
            }
        }
        #endregion

        internal void FireDownloadCreated(Download download, GroupMember member)
        {
            if (DownloadCreated != null)
                DownloadCreated(download, member);
        }

        #region Delegates Memory Pool
        private void ReturnPacket(IMulticastPacket packet)
        {
            this.pool.ReturnPacket(packet);
        }
        #endregion

        #region Public sending functions
        public void SendMessage(string message)
        {
            SendTextData(message, PacketType.TextMessage);
        }

        public void SendInfoRequest(string request)
        {
            SendTextData(request, PacketType.InfoRequest);
        }

        private void SendTextData(string request, PacketType pType)
        {
            IMulticastPacket packet = Borrow(pType);
            SendTextData(packet, request);
            ReturnPacket(packet);
        }

        /// <summary>
        /// Text longer than one packet is cut off. With the 512-byte packet and 6-byte header, 600
        /// bytes of UTF-8 become a ContentSize of 506, and the rest is dropped.
        /// </summary>
        private void SendTextData(IMulticastPacket packet, string data)
        {
            byte[] rawData = Encoding.UTF8.GetBytes(data);
            if (rawData.Length <= RawPacket.MAX_PACKET_SIZE - RawPacket.HeaderLength)
                packet.ContentSize = (ushort)rawData.Length;
            else packet.ContentSize = (ushort)(RawPacket.MAX_PACKET_SIZE - RawPacket.HeaderLength);
            Array.Copy(rawData, 0, packet.Data, RawPacket.HeaderLength, packet.ContentSize);
            Send(packet);
        }

        public void Send(IMulticastPacket packet)
        {
            if (Ready && Client != null)
                SendUnrestricted(packet);
            else
                this.Log("Message was not sent since you are not joined to the group", "system");
        }

        private void SendUnrestricted(IMulticastPacket packet)
        {
            // Sends only the header plus ContentSize bytes, not the whole buffer. The packet goes
            // along as async state.
            Client.BeginSendTo(packet.Data, 0, RawPacket.HeaderLength + packet.ContentSize,
                SocketFlags.None, multicastEndpoint, this.sendTo, packet);
        }

        private void SendToCallback(IAsyncResult result)
        {
            try
            {
                // A NullReferenceException here is ignored silently. Any other error is logged
                // with its type name as the sender. Either way the leave flag is cleared
                // afterwards.
                Client.EndSendTo(result);
            }
            catch (NullReferenceException)
            {
            }
            catch (Exception ex)
            {
                Log(ex.Message, ex.GetType().Name);
            }

            if (waitingToLeave)
                waitingToLeave = false;
        }

        /// <summary>
        /// Clears the member list so that it is rebuilt from the PresenceResponse packets that
        /// follow. The request goes out RepeatTimes times because datagrams may be lost. The timer
        /// then gives responders 3.3 s before PresenceTimer runs.
        /// </summary>
        public void SendPresenceRequest()
        {
            IMulticastPacket packet = Borrow(PacketType.PresenceRequest);
            // SyncRoot guards Presence here and wherever members are added or removed.
            lock (SyncRoot)
                Presence.Clear();
            for (int i = 0; i < RepeatTimes; i++)
                this.Send(packet);

            timer.Start();
            ReturnPacket(packet);
        }

        /// <summary>
        /// Stamps the type and this client's current ID (0 before registration) and sets the
        /// content to empty, so callers only write the payload.
        /// </summary>
        private IMulticastPacket Borrow(PacketType type)
        {
            IMulticastPacket packet = pool.BorrowPacket();
            packet.Type = type;
            packet.SenderID = this.MyID;
            packet.ContentSize = 0;
            return packet;
        }

        public void SendInfoResponse(string request, string response)
        {
            this.SendInfoResponse(request, response, 0);
        }

        public void SendInfoResponse(string request, string response, ushort transferID)
        {
            // Built as a new packet instead of a pooled one, so nothing is returned afterwards.
            // The plain overload passes transferID 0.
            InfoResponsePacket packet = new InfoResponsePacket(request, response);
            packet.SenderID = MyID;
            packet.TransferID = transferID;
            this.Send(packet);
        }

        protected void SendPresenceResponse(IMulticastPacket request)
        {
            // Unregistered clients (ID 0) don't answer presence requests, so they never appear in
            // other members' lists.
            if (MyID == 0) return;

            IMulticastPacket response = Borrow(PacketType.PresenceResponse);
            // The payload is one byte holding this client's member count, followed by the UTF-8
            // name. For example, 3 members and the name "Ann" give a ContentSize of 1 + 3 = 4.
            response.Data[RawPacket.HeaderLength] = MembersCount;
            response.ContentSize = 1;
            response.ContentSize += (ushort)Encoding.UTF8.GetBytes(ClientName, 0, ClientName.Length,
                response.Data, RawPacket.HeaderLength + response.ContentSize);

            SendUnrestricted(response);
            ReturnPacket(response);
        }
        #endregion

        #region Recieving
        private void Receive()
        {
            Receive(true);
        }

        private void Receive(bool log)
        {
            if (Ready)
            {
                IMulticastPacket packet = pool.BorrowPacket();

                // This endpoint is only a placeholder of the right address family. EndReceiveFrom
                // replaces it with the real sender.
                EndPoint senderEndpoint = new IPEndPoint(localEndpoint.Address, localEndpoint.Port);

                Client.BeginReceiveFrom(packet.Data, 0, packet.Data.Length, SocketFlags.None, ref senderEndpoint,
                    receiveFrom, packet);
            }
            else if (log)
                this.Log("Cannot receive. You are currently not joined to the group", "System");
        }

        private void ReceiveFromCallback(IAsyncResult result)
        {
            IMulticastPacket packet = result.AsyncState as IMulticastPacket;
            EndPoint senderEndpoint = new IPEndPoint(localEndpoint.Address, localEndpoint.Port);

            try
            {
                // The next receive is posted before this one is ended and processed, so the socket
                // keeps listening while this packet is handled.
                Receive(false);
                Client.EndReceiveFrom(result, ref senderEndpoint);
            }
            catch (Exception ex)
            {
                // A failed receive is written to the console and its buffer goes back to the pool.
                // No processor sees it.
                Console.WriteLine("{0} {1}\n{2}", ex.GetType().Name, ex.Message, ex.StackTrace);
                ReturnPacket(packet);
                return;
            }

            packet.Sender = (IPEndPoint)senderEndpoint;

            // Walks the list backwards, so processors added later run before the defaults. The
            // built-in order is ProcessPing, then ProcessShortPackets, then ProcessLongPackets.
            // The packet returns to the pool after the loop, so a processor must not keep it.
            for (int i = packetProcessors.Count - 1; i >= 0; i--)
                if (packetProcessors[i](packet)) // if true, this packet shouldn't be processed anymore
                    break;

            ReturnPacket(packet);
        }
        #endregion

        #region Sync/Async Receive
        private void ReceiveAsync()
        {
            // Runs Receive(false) on a thread-pool thread through the delegate built in the
            // constructor.
            ThreadPool.QueueUserWorkItem(receiveAsync);
        }
        #endregion

        #region Members
        /// <exception cref="ArgumentException">No IDs were found</exception>
        public GroupMember GetMember(byte ID)
        {
            // Searches without taking SyncRoot. It throws ArgumentException when no member has the
            // ID; callers such as Log and DataTransferInit catch it.
            for (int i = 0; i < Presence.Count; i++)
                if (Presence[i].ID == ID)
                    return Presence[i];

            throw new ArgumentException("Group member noy found");
        }

        /// <exception cref="ArgumentException">No IDs were found</exception>
        public GroupMember GetMemberLocked(byte ID)
        {
            // Enumerable.First throws InvalidOperationException, not ArgumentException, when no
            // member matches.
            lock (SyncRoot)
                return Presence.First(gm => gm.ID == ID);
        }

        public GroupMember GetSender(IMulticastPacket packet)
        {
            return GetMember(packet.SenderID);
        }
        #endregion

        #region Log
        public void Log(IMulticastPacket packet)
        {
            // Only TextMessage packets are logged. When the sender is found, its current member
            // name replaces the sender on the message. Otherwise the message stays as the Message
            // constructor built it.
            if (packet.Type == PacketType.TextMessage)
            {
                Message message = new Message(packet);
                try
                {
                    GroupMember member = GetMember(packet.SenderID);
                    message.Sender = member.Name;
                }
                catch { }

                Log(message);
            }
        }

        public void Log(string message, string sender)
        {
            Log(new Message(message, sender));
        }

        private void Log(Message m)
        {
            Messages.Add(m);
        }
        #endregion

        #region Member operations (Removing/Adding)
        private void RegisterClient()
        {
            lock (SyncRoot)
            {
                // The new ID is one above the highest ID seen. For example, members 1, 2 and 5
                // give MyID 6. With no members the ID is 1. The byte cast turns 255 + 1 into 0.
                if (MembersCount > 0 && MyID == 0)
                    MyID = (byte)(this.Presence.Max(gm => gm.ID) + 1);
                else if (MyID == 0)
                    MyID = 1;
            }

            string tempName = ClientName;
            int i = 0;
            // Adds a growing number until the name is unused. For example, if "Player " is taken,
            // the name becomes "Player 0", then "Player 1" if that one is taken as well.
            while (Presence.Select(p => p.Name).Contains(ClientName))
                ClientName = tempName + (i++);

            IMulticastPacket newClient = Borrow(PacketType.RegisterMember);
            newClient.ContentSize = (ushort)Encoding.UTF8.GetBytes(this.ClientName, 0, this.ClientName.Length,
                newClient.Data, RawPacket.HeaderLength);

            for (i = 0; i < RepeatTimes; i++)
                this.Send(newClient);

            ReturnPacket(newClient);
        }

        private void RemoveMember(IMulticastPacket packet)
        {
            // Builds a member from the packet and relies on GroupMember equality to find the
            // stored entry. If nothing matches, Remove changes nothing, but the leave is still
            // logged.
            GroupMember gone = new GroupMember(packet);
            lock (SyncRoot)
                this.Presence.Remove(gone);
            Log(string.Format("{0} ({1}) left the group={2}", gone.Name,
                gone.ID, MembersCount), "system");
        }

        private void AddMember(IMulticastPacket packet)
        {
            GroupMember newMember = new GroupMember(packet);

            // Repeated copies of the same register or presence packet arrive as duplicates. The
            // first copy adds the member; later copies only rename the stored member to the
            // packet's name. The nested GetMember runs under the same SyncRoot lock, which Monitor
            // allows.
            lock (SyncRoot)
                if (!Presence.Contains(newMember))
                {
                    Presence.Add(newMember);
                    Log(string.Format("{0} ({1}) joined the group={2}", newMember.Name,
                        newMember.ID, MembersCount), "system");
                }
                else
                {
                    GroupMember m = GetMember(newMember.ID);
                    m.Rename(newMember.Name);
                }
        }
        #endregion

        #region Processors
        #region Adding/Removing processors
        /// <summary>
        /// Removes specific packet processor. Use this method to remove 
        /// your/others custom processors.
        /// </summary>
        /// <param name="processor"></param>
        public void RemovePacketProcessor(Func<IMulticastPacket, bool> processor)
        {
            // Matches by delegate equality. A built-in processor can be removed by passing the
            // same method group.
            packetProcessors.Remove(processor);
        }
        /// <summary>
        /// Add new processor for income packets. Use this method to add custom processors.
        /// </summary>
        /// <param name="processor"></param>
        public void AddPacketProcessor(Func<IMulticastPacket, bool> processor)
        {
            // New processors are appended and so run before the existing ones in
            // ReceiveFromCallback.
            packetProcessors.Add(processor);
        }
        /// <summary>
        /// Add new processor for income packets only
        /// </summary>
        /// <param name="processor"></param>
        public void AddUniquePacketProcessor(Func<IMulticastPacket, bool> processor)
        {
            if (!packetProcessors.Contains(processor))
                AddPacketProcessor(processor);
        }
        #endregion

        #region Defaults
        public bool ProcessShortPackets(IMulticastPacket packet)
        {
            switch (packet.Type)
            {
                case PacketType.PresenceRequest:
                    SendPresenceResponse(packet);
                    return true;
                case PacketType.LeaveGroup:
                    // The group echoes this client's own leave back to it; that echo only clears
                    // the flags. A leave from anyone else removes that member.
                    if (packet.SenderID == MyID)
                    {
                        Ready = false;
                        InClub = false;
                    }
                    else
                        RemoveMember(packet);

                    return true;
                default:
                    return false;
            }
        }

        public bool ProcessPing(IMulticastPacket packet)
        {
            // Only replies to this client's own pings are counted. A responder echoes the packet
            // back with its SenderID and TransferID unchanged. When several members reply to one
            // ping, only the first reply sets received. Each counted reply moves lastPingPacket
            // forward, which delays FinishTest's 8 s timeout.
            if (packet.Type == PacketType.PingResponse && packet.SenderID == MyID)
            {
                DateTime receiveTime = DateTime.Now;
                spinlock.Lock();
                try
                {
                    // An unknown TransferID throws here. The catch releases the lock and returns
                    // false so that the later processors still see the packet.
                    RoundTrip rt = pings[packet.TransferID];
                    if (rt.received == false)
                    {
                        lastPingPacket = DateTime.Now;
                        rt.receiveDate = receiveTime;
                        rt.received = true;
                        receivedPings++;
                    }
                }
                catch
                {
                    spinlock.Unlock();
                    return false;
                }
                spinlock.Unlock();
                return true;
            }
            else if (packet.Type == PacketType.Ping && packet.SenderID != MyID)
            {
                // Another member's ping is answered by sending the same buffer back with only its
                // type changed.
                packet.Type = PacketType.PingResponse;
                SendUnrestricted(packet);
                return true;
            }

            return false;
        }

        public bool ProcessLongPackets(IMulticastPacket packet)
        {
            switch (packet.Type)
            {
                case PacketType.PresenceResponse:
                    AddMember(packet);
                    return true;
                case PacketType.RegisterMember:
                    AddMember(packet);
                    if (packet.SenderID == MyID)
                    {
                        this.InClub = true;
                        if (GroupMembershipChanged != null)
                        {
                            GroupMembershipChanged(this, true);
                        }
                    }
                    return true;
                case PacketType.TextMessage:
                    Log(packet);
                    return true;
                case PacketType.DataTransferInit:
                    // Our own transfer announcements are echoed back and ignored, as are those from
                    // unknown senders and bad ones.
                    if (MyID != packet.SenderID)
                        try
                        {
                            FileManager.Instance.BeginDownload(packet, GetMember(packet.SenderID), this);
                        }
                        catch (ArgumentException) { }
                    return true;
                default:
                    return false;
            }
        }
        #endregion
        #endregion

        #region Ping test
        public void PingTest()
        {
            // Runs only when both counters are zero, which means no test is in progress. It sends
            // 128 pings, IDs 1 to 128, 10 ms apart, so the calling thread blocks for about 1.3 s.
            // One packet is reused, and only its TransferID changes.
            if (receivedPings == 0 && sentPings == 0)
            {
                AddUniquePacketProcessor(ProcessPing);
                pings.Clear();
                IMulticastPacket packet = Borrow(PacketType.Ping);
                for (ushort id = 1; id < 129; id++)
                {
                    packet.TransferID = id;

                    DateTime timeSent = DateTime.Now;

                    // Added before the send, under the lock ProcessPing takes, so an early reply
                    // finds its entry.
                    RoundTrip rt = new RoundTrip() { sendDate = timeSent };
                    spinlock.Lock();
                    pings.Add(id, rt);
                    spinlock.Unlock();
                    Send(packet);
                    sentPings++;
                    Thread.Sleep(10);
                }
                lastPingPacket = DateTime.Now;
                pingTestTimer.Start();
                testReadyToEnd = true;
                ReturnPacket(packet);
            }
        }

        public void FinishTest()
        {
            // The test ends when every ping came back, or when 8 s have passed since the last
            // counted reply or the last send. The once-a-second timer keeps calling this method
            // until then.
            TimeSpan timeout = DateTime.Now - lastPingPacket;
            if (testReadyToEnd)
                if (sentPings == receivedPings || timeout.TotalSeconds >= 8)
                {
                    testReadyToEnd = false;
                    int lostNum = sentPings - receivedPings;

                    // Lost pings map to null, and the nullable Max, Min and Average skip nulls, so
                    // the stats cover received pings only. Values are ticks of 100 ns, so 20000
                    // means 2 ms. If every ping was lost, the three values are null and print as
                    // empty.
                    Func<RoundTrip, long?> noLost = (rt) => rt.received ? rt.Time.Ticks : (long?)null;

                    long? max = pings.Values.Max(noLost);
                    long? min = pings.Values.Min(noLost);
                    double? avg = pings.Values.Average(noLost);
                    
                    string result = string.Format("sent={0}, rcv={1}, lost={2}{6}max={3}, min={4}, avg={5}{6}", sentPings,
                        receivedPings, lostNum, max, min, avg, Environment.NewLine);

                    try
                    {
                        // Appends to pingtest.log in the working directory. Any I/O error is
                        // swallowed, and the counters are still reset below so that a new test can
                        // start.
                        using (StreamWriter writer = new StreamWriter(new FileStream("pingtest.log", FileMode.Append, FileAccess.Write)))
                        {
                            writer.WriteLine("{0}", DateTime.Now);
                            writer.WriteLine(result);
                            writer.WriteLine();
                            foreach (var i in pings.Values)
                                if (i.received)
                                    writer.WriteLine(i.Time.Ticks);
                            writer.WriteLine("---" + Environment.NewLine);
                        }
                    }
                    catch { }

                    receivedPings = 0;
                    sentPings = 0;
                }
        }
        #endregion

        #region File Transfer
        public void UploadFile(Stream stream, string filename)
        {
            // Read may return fewer bytes than requested, so it is called until the buffer is full
            // or the stream ends.
            byte[] buffer = new byte[stream.Length];
            // Needs a stream that reports its Length. got starts at 1 so that the loop runs at
            // least once. A Read that returns 0 stops the loop early, and the rest of the buffer
            // stays zero.
            for (int read = 0, got = 1; read < buffer.Length && got > 0; read += got)
                got = stream.Read(buffer, read, buffer.Length - read);
            UploadFile(buffer, filename);
        }

        public void UploadFile(byte[] buffer, string filename)
        {
            // Only the file name, without its directory, is sent. A new upload replaces the
            // reference to any earlier one.
            fileUpload = new Upload(this, buffer, Path.GetFileName(filename), 8, RawPacket.MAX_PACKET_SIZE, 30);
            fileUpload.InitializeTransfer();
        }
        #endregion
    }
}
