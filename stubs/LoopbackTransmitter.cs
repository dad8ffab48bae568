// Stand-in for the caller's network or communication device (ITransmitter); no real device is here.
// Transmitters made on one shared medium hand each packet that one of them sends to every other
// started transmitter on that medium, in process and at once.
using Garretor.DataBuses;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garretor.DataBuses.Stubs
{
    /// <summary>
    /// 回环发送器: 代替真实的通讯设备
    /// </summary>
    public class LoopbackTransmitter : ITransmitter
    {
        /// <summary>
        /// 共享介质上的所有发送器
        /// </summary>
        private readonly List<LoopbackTransmitter> _medium;

        private volatile bool _started;

        public LoopbackTransmitter(List<LoopbackTransmitter> medium)
        {
            _medium = medium;
            lock (_medium)
            {
                _medium.Add(this);
            }
        }

        public event EventHandler<DataBusPacket> NewData;

        /// <summary>
        /// 发送数据: 交给介质上其它已启动的发送器, 不回送给自己
        /// </summary>
        public Task<bool> SendData(DataBusPacket packet)
        {
            if (!_started) return Task.FromResult(false);
            LoopbackTransmitter[] others;
            lock (_medium)
            {
                others = _medium.ToArray();
            }
            foreach (var other in others)
            {
                if (other != this && other._started)
                {
                    other.NewData?.Invoke(this, packet);
                }
            }
            return Task.FromResult(true);
        }

        public void Start() => _started = true;

        public void Stop() => _started = false;
    }
}
