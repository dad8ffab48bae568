using Garretor.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 默认的数据总线  回调
    /// </summary>
    public class DefaultBindingCallbackDataBus<TNode> : DataBusBase<TNode>, IBindingCallbackDataBus<TNode> where TNode : INode, INodeInternal, new()
    {
        public DefaultBindingCallbackDataBus(DataBusConfig config, ITransmitter transmitter, ILogger<DataBusBase<TNode>> logger) : base(config, transmitter, logger)
        {
        }

        /// <summary>
        /// Stays null until BindBuffer runs; while null, each timer tick returns early and nothing
        /// is sent.
        /// </summary>
        private Func<byte[]> _getData;
        /// <summary>
        /// 绑定数据回调
        /// </summary>
        public void BindBuffer(Func<byte[]> getData)
        {
            Check.NotNull(getData, nameof(getData));
            _getData = getData;
        }

        /// <summary>
        /// 数据更新
        /// </summary>
        public async Task UpdateAsync()
        {
            await base.UpdateAsync();
        }

        protected override void OnRefreshTimerCallback(object state)
        {
            // Returning here skips this tick only; the timer keeps its period and fires again.
            if (_getData == null) return;
            // A callback that throws or returns null is logged and its tick skipped, so nothing
            // escapes on the timer thread.
            try
            {
                var data = _getData.Invoke();
                // Copies the callback's bytes into the node before the base callback sends them.
                CurrentNode.UpdateData(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "DataBusBase 数据回调失败");
                return;
            }
            base.OnRefreshTimerCallback(state);
        }
    }
}
