/*
 * Runs three buses of different kinds on one shared in-process loopback medium, each configured as
 * a different node of the same three-node table. Each bus is started, then fed through its own
 * update path: a byte range, a bound buffer and a bound callback. After a short wait the program
 * prints every bus, and it prints the normal bus once more after all are stopped. The sent bytes
 * come from hexadecimal command-line arguments, or default to three fixed bytes.
 */
using Garretor.DataBuses;
using Garretor.DataBuses.Stubs;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.DataBuses.Example
{
    /// <summary>
    /// 三个设备, 每种总线一个, 在同一个回环介质上互相发送数据
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 三个节点的配置, currentId 为本设备的节点
        /// </summary>
        private static DataBusConfig Config(int currentId)
        {
            // All three buses get the same IDs and names; only IsCurrent differs, and that is how
            // each bus knows which node is its own.
            return new DataBusConfig
            {
                Nodes = new List<NodeInfo>
                {
                    new NodeInfo { NodeId = 1, Name = "normal", IsCurrent = currentId == 1 },
                    new NodeInfo { NodeId = 2, Name = "buffer", IsCurrent = currentId == 2 },
                    new NodeInfo { NodeId = 3, Name = "callback", IsCurrent = currentId == 3 },
                },
            };
        }

        public static async Task Main(string[] args)
        {
            // Each argument is parsed as one hex byte, so "a1 ff" gives {0xA1, 0xFF}; a non-hex
            // argument or one above ff makes Convert.ToByte throw.
            var bytes = args.Length > 0 ? args.Select(arg => Convert.ToByte(arg, 16)).ToArray() : new byte[] { 0xA1, 0xB2, 0xC3 };

            using (var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true)))
            {
                // Every transmitter built on this list joins it, and this shared list is the only
                // link between the three buses.
                var medium = new List<LoopbackTransmitter>();
                var normalBus = new DefaultNormalDataBus<DefaultNode>(Config(1), new LoopbackTransmitter(medium),
                    loggerFactory.CreateLogger<DefaultNormalDataBus<DefaultNode>>());
                var bufferBus = new DefaultBindingBufferDataBus<DefaultNode>(Config(2), new LoopbackTransmitter(medium),
                    loggerFactory.CreateLogger<DefaultBindingBufferDataBus<DefaultNode>>());
                var callbackBus = new DefaultBindingCallbackDataBus<DefaultNode>(Config(3), new LoopbackTransmitter(medium),
                    loggerFactory.CreateLogger<DataBusBase<DefaultNode>>());

                // The buses are started before any update is pushed.
                normalBus.Start();
                bufferBus.Start();
                callbackBus.Start();

                await normalBus.UpdateData(bytes, 0, bytes.Length);

                var buffer = new byte[4];
                var segment = new ArraySegment<byte>(buffer);
                // The segment wraps the buffer array itself, so the write to buffer[0] below
                // changes the bound bytes without binding again.
                bufferBus.BindBuffer(ref segment);
                buffer[0] = 0x42;
                await bufferBus.UpdateAsync();

                int counter = 0;
                // Interlocked keeps the count exact if the callback runs on more than one thread;
                // each call returns the new count as four bytes.
                callbackBus.BindBuffer(() => BitConverter.GetBytes(Interlocked.Increment(ref counter)));

                // The wait gives packets and ticks time to arrive before the text forms are
                // printed.
                await Task.Delay(300);
                Console.WriteLine($"normal bus:{Environment.NewLine}{normalBus}");
                Console.WriteLine($"buffer bus:{Environment.NewLine}{bufferBus}");
                Console.WriteLine($"callback bus:{Environment.NewLine}{callbackBus}");

                normalBus.Stop();
                bufferBus.Stop();
                callbackBus.Stop();
                // Printed again to show the node state once the bus has stopped.
                Console.WriteLine($"normal bus after Stop:{Environment.NewLine}{normalBus}");
            }
        }
    }
}
