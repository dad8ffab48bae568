using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 数据子系统
    /// </summary>
    public interface IBindingBufferDataBus<TNode>:IDataBus<TNode> where TNode : INode, INodeInternal
    {
        /// <summary>
        /// 绑定缓冲区
        /// </summary>
        void BindBuffer(ref ArraySegment<byte> buffer);

        /// <summary>
        /// 数据更新
        /// </summary>
        Task UpdateAsync();
    }
}
