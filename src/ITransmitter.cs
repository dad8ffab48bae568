using System;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 具体到网络和数据通讯设备,在此实现.
    /// </summary>
    public interface ITransmitter
    {
        /// <summary>
        /// 发送数据
        /// </summary>
        Task<bool> SendData(DataBusPacket packet);

        /// <summary>
        /// Raised for received packets; the bus copies them into the node with the matching NodeId.
        /// </summary>
        event EventHandler<DataBusPacket> NewData;

        /// <summary>
        /// 启动. 准备工作
        /// </summary>
        void Start();

        /// <summary>
        /// 终止. 释放资源
        /// </summary>
        void Stop();
    }
}
