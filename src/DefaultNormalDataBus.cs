/*
 * Copies caller data into the current node and sends it at once, and the timer keeps resending the
 * last copy between calls.
 */
using Garretor.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 普通数据拷贝的方式
    /// </summary>
    public class DefaultNormalDataBus<TNode> : DataBusBase<TNode>, INormalDataBus<TNode> where TNode : INode, INodeInternal, new()
    {
        public DefaultNormalDataBus(DataBusConfig config, ITransmitter transmitter, ILogger<DefaultNormalDataBus<TNode>> logger) : base(config, transmitter, logger)
        {
        }

        /// <summary>
        /// 外部数据源发生变更,通知
        /// </summary>
        public async Task<bool> UpdateData(byte[] buffer, int offset, int count)
        {
            // This array overload does not stamp a receive time.
            CurrentNode.UpdateData(buffer, offset, count);
            // Returns the transmitter's success flag, and exceptions from the send reach the
            // caller.
            return await UpdateAsync();
        }

        public async Task<bool> UpdateData(ArraySegment<byte> buffer)
        {
            // Only the segment's Count bytes, starting at its Offset, are copied.
            return await UpdateData(buffer.Array, buffer.Offset, buffer.Count);
        }
    }
}
