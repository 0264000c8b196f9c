/*
 * Tests group membership with two peers on one group and port. Joining gives IDs in join order and
 * the same member list on both sides, a chat message arrives under its sender's name, and leaving
 * removes the member and raises the membership event with false. A second test checks that sending
 * or leaving without having joined only adds system messages.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace CyviTia.Phone.Net.Tests
{
    public class GroupTests
    {
        private const string Group = "224.64.32.10";
        private const ushort Port = 50100;

        [Fact]
        public void MembersJoinChatAndLeave()
        {
            using (Peer alice = new Peer("Alice"))
            using (Peer bob = new Peer("Bob"))
            {
                List<string> changes = new List<string>();
                // The handlers run on the peers' game threads while the test thread reads the
                // list, so every access takes the lock.
                alice.Client.GroupMembershipChanged += (client, joined) => { lock (changes) changes.Add("Alice " + joined); };
                bob.Client.GroupMembershipChanged += (client, joined) => { lock (changes) changes.Add("Bob " + joined); };

                alice.Join(Group, Port);
                bob.Join(Group, Port);
                // Alice's list reaching two means Bob's join has reached her.
                Peer.WaitFor(() => alice.Client.Presence.Count == 2);

                Assert.Equal(1, alice.Client.MyID);
                Assert.Equal(2, bob.Client.MyID);
                foreach (Peer peer in new[] { alice, bob })
                    Assert.Equal(new[] { "Alice", "Bob" }, peer.Client.Presence.ToArray().Select(m => m.Name).OrderBy(n => n));
                lock (changes)
                    Assert.Equal(new[] { "Alice True", "Bob True" }, changes.Distinct());

                alice.Do(() => alice.Client.SendMessage("hello"));
                Peer.WaitFor(() => bob.Client.Messages.ToArray().Any(m => m.Sender == "Alice" && m.Text == "hello"));

                // Bob leaves on his own game thread; Alice's list dropping back to one shows it
                // arrived.
                bob.Do(bob.Client.LeaveGroup);
                Peer.WaitFor(() => alice.Client.Presence.Count == 1);
                Assert.Equal("Alice", alice.Client.Presence.Single().Name);
                lock (changes)
                    Assert.Equal("Bob False", changes.Last());
            }
        }

        [Fact]
        public void SendingOrLeavingBeforeJoiningIsLogged()
        {
            // This client never joins, so the calls go straight from the test thread with no game
            // loop running.
            MulticastClient client = new MulticastClient(new Game());

            client.SendMessage("hello");
            client.LeaveGroup();

            Assert.Equal(new[] { "Message was not sent since you are not joined to the group", "You are not a member a group." },
                client.Messages.Select(m => m.Text));
            Assert.All(client.Messages, m => Assert.Equal("system", m.Sender));
        }
    }
}
