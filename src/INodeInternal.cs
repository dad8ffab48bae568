using System;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 暴露给基类的接口
    /// </summary>
    public interface INodeInternal
    {
        /// <summary>
        /// 是否已启动
        /// </summary>
        bool IsStarted { get; set; }

        /// <summary>
        /// 节点配置
        /// </summary>
        void Config(NodeInfo nodeInfo);

        /// <summary>
        /// 更新数据
        /// </summary>
        void UpdateData(byte[] buffer, int offset, int count);


        /// <summary>
        /// 更新数据
        /// </summary>
        void UpdateData(ArraySegment<byte> buffer);

        /// <summary>
        /// 节点Buffer
        /// </summary>
        ArraySegment<byte> Buffer { get; }

        /// <summary>
        /// 绑定数据
        /// </summary>
        void BindBuffer(ArraySegment<byte> buffer);
    }
}
