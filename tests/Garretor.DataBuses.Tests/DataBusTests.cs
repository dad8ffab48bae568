/*
 * xUnit tests that drive the three bus kinds over in-memory loopback transmitters. Each test
 * builds its own medium list, so buses from different tests never hear each other. Timing is
 * handled in two ways: WaitUntil polls for a condition, and buses built with NoTick send only when
 * asked. The tests cover configuration checks, timer sending and stopping, receive filtering and
 * online tracking, byte ranges, bound memory and callbacks, and the text form of nodes and buses.
 */
using Garretor.DataBuses.Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garretor.DataBuses.Tests
{
    public class DataBusTests
    {
        /// <summary>
        /// A period no test lasts, so a bus built with it sends only when asked directly.
        /// </summary>
        private const int NoTick = 600000;

        /// <summary>
        /// A refreshFrequency of 20 sends quickly enough for the polls below; the configure test
        /// expects the value to appear as RefreshFrequency.
        /// </summary>
        private static DataBusConfig Config(int currentId, int refreshFrequency = 20)
        {
            return new DataBusConfig
            {
                RefreshFrequency = refreshFrequency,
                Nodes = new List<NodeInfo>
                {
                    new NodeInfo { NodeId = 1, Name = "a", IsCurrent = currentId == 1 },
                    new NodeInfo { NodeId = 2, Name = "b", IsCurrent = currentId == 2 },
                    new NodeInfo { NodeId = 3, Name = "c", IsCurrent = currentId == 3 },
                },
            };
        }

        private static DefaultNormalDataBus<DefaultNode> NormalBus(List<LoopbackTransmitter> medium, int currentId, int refreshFrequency = 20)
        {
            // A null logger is passed, and these tests expect every bus kind to accept it.
            return new DefaultNormalDataBus<DefaultNode>(Config(currentId, refreshFrequency), new LoopbackTransmitter(medium), null);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // The condition is checked before each 5 ms sleep, so a condition that already holds
            // returns at once. A condition still false after 5 s fails the test with this message.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met within 5 s");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void Configure_BuildsTheNodeTableAndRejectsBadConfigs()
        {
            var medium = new List<LoopbackTransmitter>();
            var bus = NormalBus(medium, 2, 50);

            // The IDs are sorted first, so the assertion does not depend on the order in which the
            // node table lists them.
            Assert.Equal(new[] { 1, 2, 3 }, bus.Nodes.Select(n => n.NodeId).OrderBy(id => id));
            foreach (var name in new[] { "a", "b", "c" })
            {
                Assert.Equal(name, bus.Nodes[name].Name);
            }
            // An unknown name is expected to give null rather than to throw.
            Assert.Null(bus.Nodes["x"]);
            Assert.Same(bus.Nodes["b"], bus.CurrentNode);
            Assert.Equal(50, bus.RefreshFrequency);

            var duplicate = Config(1);
            // Setting the third node's ID to 1 repeats node 1's ID, and the constructor is
            // expected to reject that with ArgumentException.
            duplicate.Nodes[2].NodeId = 1;
            Assert.Throws<ArgumentException>(() => new DefaultNormalDataBus<DefaultNode>(duplicate, new LoopbackTransmitter(medium), null));
            // With currentId 0, no node is marked current.
            Assert.Throws<InvalidOperationException>(() => new DefaultNormalDataBus<DefaultNode>(Config(0), new LoopbackTransmitter(medium), null));
            Assert.Throws<ArgumentNullException>("config", () => new DefaultNormalDataBus<DefaultNode>(null, new LoopbackTransmitter(medium), null));
            Assert.Throws<ArgumentNullException>("transmitter", () => new DefaultNormalDataBus<DefaultNode>(Config(1), null, null));
        }

        [Fact]
        public async Task StartAndStop_SendOnTheTimerUntilStopped()
        {
            var medium = new List<LoopbackTransmitter>();
            var sender = NormalBus(medium, 1);
            var peer = NormalBus(medium, 2);
            var copy = peer.Nodes["a"];
            peer.Start();
            // The data is set before the sender starts, so the peer's copy can only receive it
            // from the timer after Start.
            await sender.UpdateData(new byte[] { 7, 8 }, 0, 2);

            sender.Start();
            WaitUntil(() => copy.OnLine);
            Assert.Equal(new byte[] { 7, 8 }, copy.GetData());

            sender.Stop();
            // Stop is expected to mark every node of the stopped bus offline, its own node
            // included.
            Assert.All(sender.Nodes, node => Assert.False(node.OnLine));
            await sender.UpdateData(new byte[] { 9 }, 0, 1);
            // The 100 ms pause leaves time for a stray send to arrive; the copy still holding {7,
            // 8} shows nothing was sent after Stop.
            Thread.Sleep(100);
            Assert.Equal(new byte[] { 7, 8 }, copy.GetData());

            // Started again, the bus goes on sending on the timer, not just once.
            int sends = 0;
            // This extra device counts packets from node 1. Reaching five shows the restarted bus
            // sends repeatedly, about every 20 ms, and not just once.
            var device = new LoopbackTransmitter(medium);
            device.NewData += (s, packet) => { if (packet.NodeId == 1) Interlocked.Increment(ref sends); };
            device.Start();
            sender.Start();
            WaitUntil(() => Volatile.Read(ref sends) >= 5);
            sender.Stop();
            peer.Stop();
        }

        [Fact]
        public async Task Receive_IgnoresUnknownIdsAndTracksWhetherAPeerIsOnline()
        {
            var medium = new List<LoopbackTransmitter>();
            var receiver = NormalBus(medium, 1, NoTick);
            var peer = NormalBus(medium, 2);
            var device = new LoopbackTransmitter(medium);
            var copy = receiver.Nodes["b"];
            receiver.Start();
            device.Start();

            // ID 99 is not in the table. SendData still reports true because the device is
            // started, yet no node may store the byte.
            Assert.True(await device.SendData(new DataBusPacket(99, new ArraySegment<byte>(new byte[] { 5 }))));
            Assert.All(receiver.Nodes, node => Assert.Empty(node.GetData()));
            Assert.False(copy.OnLine);

            peer.Start();
            WaitUntil(() => copy.OnLine);
            peer.Stop();
            // The test expects node b to go offline within 100 ms after its peer stops sending.
            Thread.Sleep(100);
            Assert.False(copy.OnLine);
            receiver.Stop();
        }

        [Fact]
        public async Task NormalBus_UpdateDataSendsJustTheRangeAtOnce()
        {
            var medium = new List<LoopbackTransmitter>();
            var bus = NormalBus(medium, 1, NoTick);
            var peer = NormalBus(medium, 2, NoTick);
            var copy = peer.Nodes["a"];
            var data = new byte[] { 1, 2, 3, 4, 5 };

            // Before Start the send fails and returns false, yet the current node still takes
            // bytes 1..2 of data, {2, 3}.
            Assert.False(await bus.UpdateData(data, 1, 2));
            Assert.Equal(new byte[] { 2, 3 }, bus.CurrentNode.GetData());
            Assert.Empty(copy.GetData());

            bus.Start();
            peer.Start();
            // The copy already holds the bytes when the await returns, because the loopback
            // transmitter delivers inside SendData.
            Assert.True(await bus.UpdateData(data, 1, 2));
            Assert.Equal(new byte[] { 2, 3 }, copy.GetData());
            // The segment starts at offset 2 with count 3, giving {3, 4, 5}.
            Assert.True(await bus.UpdateData(new ArraySegment<byte>(data, 2, 3)));
            Assert.Equal(new byte[] { 3, 4, 5 }, copy.GetData());

            // Longer than the node's preallocated 65535 bytes, so both nodes grow.
            var large = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            // (byte)i wraps every 256, so the 70000 bytes form a repeating 0..255 pattern that
            // catches misplaced copies.
            Assert.True(await bus.UpdateData(large, 0, large.Length));
            Assert.Equal(large, copy.GetData());
            bus.Stop();
            peer.Stop();
        }

        [Fact]
        public async Task BindingBufferBus_SendsTheCallersOwnMemory()
        {
            var memory = new byte[] { 0, 0, 0 };
            var segment = new ArraySegment<byte>(memory);

            var medium = new List<LoopbackTransmitter>();
            var ticking = new DefaultBindingBufferDataBus<DefaultNode>(Config(1), new LoopbackTransmitter(medium), null);
            var peer = NormalBus(medium, 2, NoTick);
            // Writes to memory after binding, such as memory[1] = 7, are expected in the next
            // tick's packet without binding again.
            ticking.BindBuffer(ref segment);
            peer.Start();
            ticking.Start();
            memory[1] = 7;
            WaitUntil(() => peer.Nodes["a"].GetData().SequenceEqual(new byte[] { 0, 7, 0 }));
            ticking.Stop();

            var quietMedium = new List<LoopbackTransmitter>();
            // A separate medium with only NoTick buses, so the packet UpdateAsync sends is the
            // only one that reaches quietPeer.
            var direct = new DefaultBindingBufferDataBus<DefaultNode>(Config(1, NoTick), new LoopbackTransmitter(quietMedium), null);
            var quietPeer = NormalBus(quietMedium, 2, NoTick);
            // The same segment is bound again; memory now holds {0, 7, 0}, and the write below
            // makes it {0, 7, 9}.
            direct.BindBuffer(ref segment);
            direct.Start();
            quietPeer.Start();
            memory[2] = 9;
            await direct.UpdateAsync();
            Assert.Equal(new byte[] { 0, 7, 9 }, quietPeer.Nodes["a"].GetData());

            // A node view on a normal bus is expected to refuse binding.
            Assert.Throws<NotSupportedException>(() => peer.Nodes["a"].BindBuffer(segment));
            direct.Stop();
            peer.Stop();
            quietPeer.Stop();
        }

        [Fact]
        public void BindingCallbackBus_SendsTheCallbacksLatestBytesOnEachTick()
        {
            var medium = new List<LoopbackTransmitter>();
            var bus = new DefaultBindingCallbackDataBus<DefaultNode>(Config(1), new LoopbackTransmitter(medium), null);
            var peer = NormalBus(medium, 2, NoTick);
            var copy = peer.Nodes["a"];
            peer.Start();
            bus.Start();
            Thread.Sleep(100);
            // With no callback bound, the ticks send nothing, so the peer never sees node a come
            // online.
            Assert.False(copy.OnLine);

            Assert.Throws<ArgumentNullException>("getData", () => bus.BindBuffer(null));
            byte value = 1;
            // The lambda captures the local value, so setting value = 2 changes what the next tick
            // sends.
            bus.BindBuffer(() => new[] { value });
            WaitUntil(() => copy.GetData().SequenceEqual(new byte[] { 1 }));
            value = 2;
            WaitUntil(() => copy.GetData().SequenceEqual(new byte[] { 2 }));

            // A callback that throws or returns null skips its tick; later ticks still send.
            int calls = 0;
            // Call 1 throws, call 2 returns null, and later calls return {3}. Seeing {3} arrive
            // shows the bus kept ticking after both failures.
            bus.BindBuffer(() =>
            {
                calls++;
                if (calls == 1) throw new InvalidOperationException("not ready");
                return calls == 2 ? null : new byte[] { 3 };
            });
            WaitUntil(() => copy.GetData().SequenceEqual(new byte[] { 3 }));
            bus.Stop();
            peer.Stop();
        }

        [Fact]
        public async Task NodeViews_CopyTheDataAndDescribeEachNode()
        {
            var bus = NormalBus(new List<LoopbackTransmitter>(), 1, NoTick);
            await bus.UpdateData(new byte[] { 0xAB, 0x01 }, 0, 2);

            var data = bus.CurrentNode.GetData();
            // Changing the returned array must leave the node alone, which shows GetData hands out
            // a copy.
            data[0] = 0;
            Assert.Equal(new byte[] { 0xAB, 0x01 }, bus.CurrentNode.GetData());
            // The text form is tab-separated: name, role, online state, then the data as
            // dash-joined hex bytes.
            Assert.Equal("a\t当前节点\t离线\tAB-01", bus.CurrentNode.ToString());

            bus.Start();
            // Start alone is expected to mark the bus's own node online.
            Assert.Equal("a\t当前节点\t在线\tAB-01", bus.CurrentNode.ToString());
            // A node never heard from shows offline with an empty data field.
            Assert.Equal("b\t其它节点\t离线\t", bus.Nodes["b"].ToString());
            // The bus text is expected to be one line per node, in the order Nodes lists them.
            var lines = bus.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(bus.Nodes.Select(node => node.ToString()), lines);
            bus.Stop();
        }
    }
}
