using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 数据子系统
    /// </summary>
    public interface IBindingCallbackDataBus<TNode> : IDataBus<TNode> where TNode : INode, INodeInternal
    {
        /// <summary>
        /// 绑定数据回调
        /// </summary>
        void BindBuffer(Func<byte[]> callback);

        /// <summary>
        /// 数据更新
        /// </summary>
        Task UpdateAsync();
    }
}
