/*
 * Tests file transfer end to end between peers and in isolated parts. One test uploads between two
 * peers, and another checks that an upload disposed early stays quiet. FedUpload drives the window
 * logic with hand-made acks. UDPWindow filling and reassembly, packet field round trips, refusing
 * bad announcements and the SpinLock's mutual exclusion are each tested on their own.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SpinLock = CyviTia.Util.Threading.SpinLock;
using Microsoft.Xna.Framework;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class TransferTests
    {
        private const string Group = "224.64.32.11";

        [Fact]
        public void UploadedBytesArriveWholeAtTheOtherMember()
        {
            // Three windows of 8 packets of 502 bytes, then a short one.
            byte[] data = new byte[3 * 8 * 502 + 1000];
            // A fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(data);
            using (Peer alice = new Peer("Alice"))
            using (Peer bob = new Peer("Bob"))
            {
                alice.Join(Group, 50200);
                bob.Join(Group, 50200);
                // Waiting until Alice sees Bob ensures the upload has a receiver when it starts.
                Peer.WaitFor(() => alice.Client.Presence.Count == 2);
                Download download = null;
                GroupMember sender = null;
                bool? success = null;
                // Hooked before the upload starts; the handler runs on Bob's game thread.
                bob.Client.DownloadCreated += (created, member) =>
                {
                    sender = member;
                    created.OpertionFinished += (transfer, result) => success = result;
                    download = created;
                };

                alice.Do(() => alice.Client.UploadFile(data, "notes.bin"));
                // success is set only when the download finishes, whether it worked or not.
                Peer.WaitFor(() => success.HasValue);

                Assert.Equal("Alice", sender.Name);
                Assert.Equal("notes.bin", download.FileName);
                Assert.True(success.Value);
                // The reassembled bytes must equal the uploaded ones exactly.
                Assert.Equal(data, download.Content);
            }
        }

        [Fact]
        public void AnUploadDisposedBeforeItsReceiversConnectStaysQuiet()
        {
            using (Peer alice = new Peer("Alice"))
            using (Peer bob = new Peer("Bob"))
            {
                alice.Join(Group, 50230);
                bob.Join(Group, 50230);
                Peer.WaitFor(() => alice.Client.Presence.Count == 2);
                alice.Do(delegate
                {
                    Upload upload = new Upload(alice.Client, new byte[100], "dropped.bin", 8, 512, 30);
                    upload.InitializeTransfer();
                    upload.Dispose();
                });

                // Past the 3 s wait for receivers to connect, the game thread still runs.
                Thread.Sleep(3500);
                // An empty action completes only if the game thread still serves its dispatcher.
                alice.Do(delegate { });
            }
        }

        /// <summary>
        /// An upload fed its receivers' packets directly, with no game loop to resend a window.
        /// </summary>
        private class FedUpload : Upload
        {
            public FedUpload(MulticastClient client, byte[] data)
                : base(client, data, "fed.bin", 8, 512, 30)
            {
            }

            public void Feed(PacketType type, byte sender, int sequence)
            {
                // Sized as received packets are, since the upload returns them to its pool.
                ProcessPacket(new DataTransferPacket(fullPacketSize)
                {
                    Type = type, SenderID = sender, TransferID = transferID, Sequence = sequence,
                });
            }
        }

        [Fact]
        public void AWindowMovesOnWhenTheReceiversLeftAckItAndIsSentAtOnce()
        {
            // This client joins but has no running game loop, so the upload moves only through
            // Feed calls.
            MulticastClient client = new MulticastClient(new Game());
            client.JoinGroup(Group, 50220);
            using (UdpClient receiver = new UdpClient())
            {
                receiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // ReuseAddress lets this socket share the port with other sockets on the machine.
                receiver.Client.Bind(new IPEndPoint(IPAddress.Any, 50221));
                receiver.JoinMulticastGroup(IPAddress.Parse("224.96.32.11"));
                // Receive throws after 5 s instead of blocking when no window is sent.
                receiver.Client.ReceiveTimeout = 5000;
                FedUpload upload = new FedUpload(client, new byte[5000]);
                int progress = 0;
                upload.ProgressChanged += (transfer, actual, of) => progress = actual;

                // Receivers 5 and 6 accept; 5 acks the first window, then aborts; 6 acks it.
                upload.Feed(PacketType.DTR_Ack, 5, 0);
                upload.Feed(PacketType.DTR_Ack, 6, 0);
                // 4016 is 8 packets of 502 content bytes, the start of the second window of the
                // 5000 bytes.
                upload.Feed(PacketType.DTR_Ack, 5, 4016);
                upload.Feed(PacketType.DTR_Abort, 5, 0);
                // With 5 gone, this ack from 6 completes the first window.
                upload.Feed(PacketType.DTR_Ack, 6, 4016);

                Assert.Equal(4016, progress);
                IPEndPoint from = null;
                // The int at byte 6 of the datagram must be 4016: the second window went out when
                // the last ack arrived, not on a later resend.
                Assert.Equal(4016, BitConverter.ToInt32(receiver.Receive(ref from), 6));
            }
        }

        [Fact]
        public void SpinLockLetsOneThreadInAtATime()
        {
            SpinLock spinlock = new SpinLock(100);
            int inside = 0, overlaps = 0;
            ThreadStart work = delegate
            {
                for (int i = 0; i < 100000; i++)
                {
                    spinlock.Lock();
                    // inside counts threads in the locked section, so any value above one is an
                    // overlap.
                    if (Interlocked.Increment(ref inside) > 1)
                        Interlocked.Increment(ref overlaps);
                    // Holding the lock briefly makes the other thread likely to contend for it.
                    Thread.SpinWait(20);
                    Interlocked.Decrement(ref inside);
                    spinlock.Unlock();
                    Thread.SpinWait(20);
                }
            };
            Thread[] threads = { new Thread(work), new Thread(work) };
            foreach (Thread thread in threads)
                thread.Start();
            foreach (Thread thread in threads)
                thread.Join();

            Assert.Equal(0, overlaps);
        }

        [Fact]
        public void UploadWithFewerThanTwoMembersFinishesWithFalse()
        {
            using (Peer alice = new Peer("Alice"))
            {
                bool? success = null;
                alice.Do(delegate
                {
                    alice.Client.JoinGroup(Group, 50210);
                    Upload upload = new Upload(alice.Client, new byte[100], "lonely.bin", 8, 512, 30);
                    upload.OpertionFinished += (transfer, result) => success = result;
                    upload.InitializeTransfer();
                });

                // Do has waited for InitializeTransfer, which reported false with only one member
                // in the group.
                Assert.False(success);
            }
        }

        [Fact]
        public void WindowFillsTakesCleansAndMovesOn()
        {
            // Windows of 4 packets of 10 bytes over 45 bytes: one full window, then one of 5 bytes.
            byte[] source = Enumerable.Range(0, 45).Select(i => (byte)i).ToArray();
            // The pool starts empty and makes 20-byte packets on demand. The window covers 45
            // bytes in packets of 10 bytes, four packets at a time.
            UDPWindow sending = new UDPWindow(new PacketPool<DataTransferPacket>(0, 20, size => new DataTransferPacket(size)), 45, 10, 4);

            Assert.True(sending.FillWindow(source, 1, 7));
            Assert.Equal(new[] { 0, 10, 20, 30 }, sending.Select(p => p.Sequence).OrderBy(s => s));
            // Content starts at byte 10 of each packet, and ContentSize counts 4 more bytes than
            // the data, so 10 data bytes give a ContentSize of 14.
            Assert.All(sending, p => Assert.Equal(source.Skip(p.Sequence).Take(10), p.Data.Skip(10).Take(p.ContentSize - 4)));
            sending.Clean();
            Assert.True(sending.FillWindow(source, 1, 7));
            // The last 5 bytes fit one packet, giving a ContentSize of 9.
            Assert.Equal(9, sending.Single().ContentSize);
            sending.Clean();
            // Returns false once every byte has been sent.
            Assert.False(sending.FillWindow(source, 1, 7));

            byte[] target = new byte[45];
            UDPWindow receiving = new UDPWindow(new PacketPool<DataTransferPacket>(0, 20, size => new DataTransferPacket(size)), 45, 10, 4);
            // Sequence 40 lies past the first window, which spans bytes 0 to 39, so it is refused.
            Assert.False(receiving.AddPacket(new DataTransferPacket(1, source, 40, 5)));
            Assert.True(receiving.AddPacket(new DataTransferPacket(1, source, 0, 10)));
            // A duplicate of a packet already held is refused.
            Assert.False(receiving.AddPacket(new DataTransferPacket(1, source, 0, 10)));
            for (int seq = 10; seq < 40; seq += 10)
                Assert.True(receiving.AddPacket(new DataTransferPacket(1, source, seq, 10)));
            Assert.True(receiving.IsFull);
            // Copies the window's data into target and moves WindowStart from 0 to 40.
            receiving.Clean(target);
            Assert.Equal(40, receiving.WindowStart);
            Assert.Equal(source.Take(40), target.Take(40));

            Assert.True(receiving.AddPacket(new DataTransferPacket(1, source, 40, 5)));
            Assert.True(receiving.IsFull);
            receiving.Clean(target);
            Assert.Equal(45, receiving.WindowStart);
            Assert.Equal(source, target);
        }

        [Fact]
        public void PacketFieldsReadBackAsWritten()
        {
            byte[] hash = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            DataTransferInitPacket sent = new DataTransferInitPacket(3, 513, "report.txt")
            {
                FileLength = 70000, Hash = hash, PacketFullSize = 512, PacketInWindow = 8,
                RetryTimeout = 30, AddressDelta = new byte[] { 32, 1 }, Port = 56983,
            };
            // Parsed back from the sent bytes, so each field below checks both writing and
            // reading.
            DataTransferInitPacket init = new DataTransferInitPacket(sent.Data);
            Assert.Equal(PacketType.DataTransferInit, init.Type);
            Assert.Equal(3, init.SenderID);
            Assert.Equal(513, init.TransferID);
            Assert.Equal(70000, init.FileLength);
            Assert.Equal(hash, init.Hash);
            Assert.Equal(512, init.PacketFullSize);
            Assert.Equal(8, init.PacketInWindow);
            Assert.Equal(30, init.RetryTimeout);
            Assert.Equal(new byte[] { 32, 1 }, init.AddressDelta);
            Assert.Equal(56983, init.Port);
            Assert.Equal("report.txt", init.FileName);

            byte[] source = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            byte[] target = new byte[40];
            // CopyContentTo writes at the packet's own sequence, here bytes 20 to 29 of target.
            new DataTransferPacket(3, source, 20, 10).CopyContentTo(target);
            Assert.Equal(source.Skip(20).Take(10), target.Skip(20).Take(10));
            DataTransferPacket ack = DataTransferPacket.GetAck(2, 513, 4016);
            Assert.Equal(new object[] { PacketType.DTR_Ack, (byte)2, (ushort)513, 4016 },
                new object[] { ack.Type, ack.SenderID, ack.TransferID, ack.Sequence });
        }

        [Fact]
        public void DownloadRefusesABadAnnouncement()
        {
            MulticastClient client = new MulticastClient(new Game());
            // A valid announcement; each bad case below changes one field of a fresh copy.
            Func<DataTransferInitPacket> announce = () => new DataTransferInitPacket(1, 7, "a.bin")
            {
                FileLength = 10, PacketFullSize = 512, PacketInWindow = 8, RetryTimeout = 30,
            };

            DataTransferInitPacket wrongType = announce();
            wrongType.Type = PacketType.TextMessage;
            DataTransferInitPacket negativeLength = announce();
            negativeLength.FileLength = -1;
            DataTransferInitPacket tinyPackets = announce();
            tinyPackets.PacketFullSize = 10;

            foreach (DataTransferInitPacket bad in new[] { wrongType, negativeLength, tinyPackets })
                Assert.Throws<ArgumentException>(() => new Download(bad, client));
            // The client skips an announcement from a sender it does not know.
            Assert.True(client.ProcessLongPackets(announce()));
        }
    }
}
