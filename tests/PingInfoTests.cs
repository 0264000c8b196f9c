/*
 * Tests the ping test's log output, the info request and response exchange between two peers,
 * address validation, join failure reporting and the size limit of an info response.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class PingInfoTests
    {
        private const string Group = "224.64.32.12";

        [Fact]
        public void PingTestLogsItsFigures()
        {
            // pingtest.log can hold text from earlier runs, so its length before the test marks
            // where this run's text starts.
            long before = File.Exists("pingtest.log") ? new FileInfo("pingtest.log").Length : 0;
            Func<string> added = delegate
            {
                try
                {
                    // Reads only what was appended after the recorded length.
                    return File.ReadAllText("pingtest.log").Substring((int)before);
                }
                catch (IOException)
                {
                    // Missing, or held by the writer.
                    return "";
                }
            };
            using (Peer alice = new Peer("Alice"))
            using (Peer bob = new Peer("Bob"))
            {
                alice.Join(Group, 50300);
                bob.Join(Group, 50300);

                alice.Do(alice.Client.PingTest);
                // The ping test is done once its "---" line appears in the new text.
                Peer.WaitFor(() => added().Contains("---"));
            }

            // Read after both peers have left. The figures must show 128 sent and at least one
            // received.
            Match figures = Regex.Match(added(), @"sent=128, rcv=(\d+)");
            Assert.True(figures.Success);
            Assert.True(int.Parse(figures.Groups[1].Value) > 0);
        }

        [Fact]
        public void InfoRequestIsAnsweredAndReadBack()
        {
            using (Peer alice = new Peer("Alice"))
            using (Peer bob = new Peer("Bob"))
            {
                InfoResponsePacket answer = null;
                // Both processors are added before joining so no request or answer arrives
                // unhandled.
                bob.Client.AddPacketProcessor(delegate(IMulticastPacket packet)
                {
                    if (packet.Type != PacketType.InfoRequest || packet.SenderID == bob.Client.MyID)
                        return false;
                    bob.Client.SendInfoResponse(packet.GetText(RawPacket.HeaderLength, packet.ContentSize), "noon");
                    return true;
                });
                alice.Client.AddPacketProcessor(delegate(IMulticastPacket packet)
                {
                    if (packet.Type != PacketType.InfoResponse || packet.SenderID == alice.Client.MyID)
                        return false;
                    // The bytes are copied so the answer does not share the received packet's
                    // buffer, which can be reused once the processor returns.
                    answer = new InfoResponsePacket((byte[])packet.Data.Clone());
                    return true;
                });
                alice.Join(Group, 50302);
                bob.Join(Group, 50302);

                alice.Do(() => alice.Client.SendInfoRequest("time"));
                Peer.WaitFor(() => answer != null);

                Assert.Equal("time", answer.Request);
                Assert.Equal("noon", answer.Response);
            }
        }

        [Fact]
        public void ValidateIPTakesOnlyMulticastAddresses()
        {
            // Only dotted addresses whose first part is 224 to 239 and whose parts are each at
            // most 255 pass.
            Assert.True(MulticastClient.ValidateIP("224.0.0.1"));
            Assert.True(MulticastClient.ValidateIP("239.255.255.255"));
            Assert.False(MulticastClient.ValidateIP("223.255.255.255"));
            Assert.False(MulticastClient.ValidateIP("240.0.0.1"));
            Assert.False(MulticastClient.ValidateIP("224.256.0.1"));
            Assert.False(MulticastClient.ValidateIP("224.0.0.256"));
            Assert.False(MulticastClient.ValidateIP("224x64.32.8"));
            Assert.False(MulticastClient.ValidateIP("224,64.32.8"));
        }

        [Fact]
        public void JoinGroupOnABadAddressRaisesInitializationFailed()
        {
            MulticastClient client = new MulticastClient(new Game());
            // With no InitializationFailed handler, the bad address throws.
            Assert.Throws<ArgumentException>(() => client.JoinGroup("224x64.32.8", 50304));

            Exception failure = null;
            client.InitializationFailed += ex => failure = ex;
            // With a handler, the same failure is passed to it instead of being thrown.
            client.JoinGroup("224x64.32.8", 50304);
            Assert.IsType<ArgumentException>(failure);
        }

        [Fact]
        public void InfoResponseOverOnePacketIsRefused()
        {
            // "time" and 501 characters fill a 512-byte packet exactly; one more character is
            // refused.
            Assert.Equal(512, new InfoResponsePacket("time", new string('x', 501)).Data.Length);
            Assert.Throws<ArgumentException>(() => new InfoResponsePacket("time", new string('x', 502)));
        }
    }
}
