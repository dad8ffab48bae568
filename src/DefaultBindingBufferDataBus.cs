/*
 * Lets the caller bind its own segment as the current node's data, so each timer tick and each
 * explicit UpdateAsync sends whatever that segment holds at that moment.
 */
using Garretor.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 数据总线（绑定缓冲区）
    /// </summary>
    public class DefaultBindingBufferDataBus<TNode> : DataBusBase<TNode>, IBindingBufferDataBus<TNode> where TNode : INode, INodeInternal, new()
    {
        public DefaultBindingBufferDataBus(DataBusConfig config, ITransmitter transmitter, ILogger<DefaultBindingBufferDataBus<TNode>> logger) : base(config, transmitter, logger)
        {
        }

        /// <summary>
        /// 绑定缓冲区
        /// </summary>
        public void BindBuffer(ref ArraySegment<byte> buffer)
        {
            Check.NotNull(buffer, nameof(buffer));
            // CurrentNode is always the node marked current, so DefaultNode's check for the
            // current node passes here.
            this.CurrentNode.BindBuffer(buffer);
        }

        /// <summary>
        /// 数据更新
        /// </summary>
        public async Task UpdateAsync()
        {
            // Sends at once, in addition to the timer's sends, and the success flag is not passed
            // back.
            await base.UpdateAsync();
        }
    }
}
