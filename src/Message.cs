namespace CyviTia.Phone.Net
{
    /// <summary>
    /// A chat message or a notice kept in MulticastClient.Messages.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Reads a TextMessage packet; the sender is the sender's ID until Log puts the name in.
        /// </summary>
        public Message(IMulticastPacket packet)
            : this(packet.GetText(RawPacket.HeaderLength, packet.ContentSize), packet.SenderID.ToString())
        {
        }

        public Message(string message, string sender)
        {
            Text = message;
            Sender = sender;
        }

        public string Sender { get; set; }
        public string Text { get; private set; }
    }
}
