/*
 * Holds the endpoint, ID and name of a group member, built from a presence response or from a
 * register or leave packet. Members compare equal when their IDs match, whatever their names or
 * endpoints.
 */
using System;
using System.Net;

namespace CyviTia.Phone.Net
{
    /// <summary>
    /// Store group member information.
    /// </summary>
    public class GroupMember : IEquatable<GroupMember>
    {
        /// <summary>
        /// End point (member ip and port)
        /// </summary>
        public IPEndPoint EndPoint
        {
            get;
            private set;
        }


        /// <summary>
        /// Group unique member ID
        /// </summary>
        public byte ID
        {
            get;
            private set;
        }

        /// <summary>
        /// Member name.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a member information.
        /// </summary>
        /// <param name="packet">Member packet search/register response.</param>
        public GroupMember(IMulticastPacket packet)
        {
            // The name sits at a different place for each packet type. A presence response reads
            // from offset 7 with one byte less than ContentSize, while register and leave packets
            // use the whole content.
            switch (packet.Type)
            {
                case PacketType.PresenceResponse:
                    Name = packet.GetText(7, (ushort)(packet.ContentSize - 1));
                    break;
                case PacketType.RegisterMember:
                case PacketType.LeaveGroup:
                    Name = packet.GetText(RawPacket.HeaderLength, packet.ContentSize);
                    break;
                default:
                    // Any other type is rejected, so a member never exists without a parsed name.
                    throw new NotSupportedException(packet.Type + " is not valid for group member info.");
            }

            this.EndPoint = packet.Sender;
            this.ID = packet.SenderID;
        }

        /// <summary>
        /// Rename member.
        /// </summary>
        /// <param name="name">New name</param>
        public void Rename(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Gets or sets a value indicating that the specified client is ready to play if counting started.
        /// </summary>
        public bool ReadyToPlay { get; set; }

        /// <summary>
        /// Only ID takes part in equality.
        /// </summary>
        public bool Equals(GroupMember other)
        {
            return ID == other.ID;
        }
    }
}
