using System;
using System.Collections.Generic;

namespace CyviTia.Phone.Net
{
    /// <summary>
    /// Thread-safe pool of packets. It hands out the packet returned longest ago, so a packet
    /// returned right after BeginSendTo is not reused while its send is pending.
    /// </summary>
    public class PacketPool<T>
    {
        private Queue<T> packets;
        private ushort packetSize;
        private Func<ushort, T> create;

        public PacketPool(ushort count, ushort packetSize, Func<ushort, T> create)
        {
            this.packets = new Queue<T>(count);
            this.packetSize = packetSize;
            this.create = create;

            for (int i = 0; i < count; i++)
                packets.Enqueue(create(packetSize));
        }

        /// <summary>
        /// Takes a free packet, or makes a new one when none is free.
        /// </summary>
        public T BorrowPacket()
        {
            lock (packets)
                if (packets.Count > 0)
                    return packets.Dequeue();

            return create(packetSize);
        }

        public void ReturnPacket(T packet)
        {
            lock (packets)
                packets.Enqueue(packet);
        }

        public void Dispose()
        {
            lock (packets)
                packets.Clear();
        }
    }
}
