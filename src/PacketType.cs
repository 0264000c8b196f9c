namespace CyviTia.Phone.Net
{
    /// <summary>
    /// Packet type, the first byte of every packet.
    /// </summary>
    public enum PacketType : byte
    {
        PresenceRequest,
        PresenceResponse,
        RegisterMember,
        LeaveGroup,
        TextMessage,
        InfoRequest,
        InfoResponse,
        Ping,
        PingResponse,
        DataTransferInit,
        DataTransfer,
        DTR_Nak,
        DTR_Ack,
        DTR_Abort,
    }
}
