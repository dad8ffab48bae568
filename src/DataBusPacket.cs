/*
 * Pairs a node id with its payload segment, for outgoing sends and for incoming NewData events
 * alike.
 */
using System;
using System.Buffers;

namespace Garretor.DataBuses
{
    public struct DataBusPacket
    {
        public int NodeId { get; set; }
        public ArraySegment<byte> Buffer { get; set; }

        public DataBusPacket(int nodeId, ArraySegment<byte> buffer)
        {
            NodeId = nodeId;
            Buffer = buffer;
        }
    }
}
