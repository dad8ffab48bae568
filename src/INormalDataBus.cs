/*
 * Contract for buses that receive current-node data by explicit copy calls, each reporting whether
 * the send succeeded.
 */
using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 数据子系统
    /// </summary>
    public interface INormalDataBus<TNode> : IDataBus<TNode> where TNode : INode, INodeInternal
    {
        /// <summary>
        /// 外部数据源发生变更,通知,更新当前节点的值.
        /// </summary>
        Task<bool> UpdateData(byte[] buffer, int offset, int count);

        Task<bool> UpdateData(ArraySegment<byte> buffer);
    }
}
