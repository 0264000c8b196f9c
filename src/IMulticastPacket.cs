using System.Net;

namespace CyviTia.Phone.Net
{
    /// <summary>
    /// A packet of the multicast protocol, as the client reads and writes it.
    /// </summary>
    public interface IMulticastPacket
    {
        PacketType Type { get; set; }
        ushort TransferID { get; set; }
        byte SenderID { get; set; }
        ushort ContentSize { get; set; }
        byte[] Data { get; }
        IPEndPoint Sender { get; set; }

        string GetText(ushort start, ushort length);
    }
}
