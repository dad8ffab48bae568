/*
 * Runs a periodic bus in which one configured node is the local one: every RefreshFrequency
 * milliseconds its buffer is sent through the transmitter, and each packet the transmitter reports
 * is copied into the node with the matching id. The constructor builds the nodes from the config
 * and creates the timer disarmed. Start starts the transmitter, marks the nodes started and arms
 * the timer, and Stop reverses these steps. Each tick disarms the timer, sends, and re-arms it
 * only after the send completes, so sends never overlap.
 */
using Garretor.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.DataBuses
{
    /// <summary>
    /// Derived classes add their own ways to fill the current node's data, and they reach the send
    /// through the protected UpdateAsync, which the timer also calls.
    /// </summary>
    public abstract class DataBusBase<TNode> : IDataBus<TNode> where TNode : INode, INodeInternal, new()
    {
        /// <summary>
        /// 心跳定时器
        /// </summary>
        private Timer _refreshTimer;

        /// <summary>
        /// 耗时计算
        /// </summary>
        private Stopwatch _refreshStopwatch;

        /// <summary>
        /// 当前配置
        /// </summary>
        protected DataBusConfig Config { get; private set; }

        protected readonly ITransmitter Transmitter;

        /// <summary>
        /// 节点集合
        /// </summary>
        public NodeCollection<TNode> Nodes { get; private set; }

        /// <summary>
        /// 当前节点
        /// </summary>
        public TNode CurrentNode { get; private set; }


        /// <summary>
        /// 刷新频率,发送频率
        /// </summary>
        public int RefreshFrequency => Config.RefreshFrequency;

        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        protected readonly ILogger Logger;

        /// <summary>
        /// Keyed by NodeId for the receive path. The field starts empty and InitNodes replaces it.
        /// </summary>
        private ConcurrentDictionary<int, TNode> _nodes = new ConcurrentDictionary<int, TNode>();

        public DataBusBase(DataBusConfig config, ITransmitter transmitter, ILogger<DataBusBase<TNode>> logger)
        {                       
            Check.NotNull(config, nameof(config));
            Check.NotNull(transmitter, nameof(transmitter));
            this.Config = config;
            Transmitter = transmitter;

            // This is subscribed before InitNodes runs, so a packet raised that early finds the
            // empty initial dictionary and is dropped instead of failing.
            Transmitter.NewData += NewData;

            // Logger is not checked, and every log call uses ?., so a null logger only silences
            // logging.
            Logger = logger;

            InitNodes();
            InitRefreshTimer();
        }

        /// <summary>
        /// 接受数据
        /// </summary>
        private void NewData(object sender, DataBusPacket e)
        {
            // Packets whose NodeId matches no configured node are ignored.
            if (_nodes.TryGetValue(e.NodeId, out TNode n))
            {
                n.UpdateData(e.Buffer);
            }
        }


        /// <summary>
        /// 初始化节点
        /// </summary>
        private void InitNodes()
        {
            // ToDictionary throws when two nodes share a NodeId, so ids must be unique.
            _nodes = new ConcurrentDictionary<int, TNode>(Config.Nodes.Select(nodeInfo =>
            {
                TNode node = new TNode();
                node.Config(nodeInfo);
                return node;
            }).ToDictionary(node => node.NodeId));
            // The collection copies the values into its own list, which fixes the node order used
            // by ForEach and ToString.
            Nodes = new NodeCollection<TNode>(_nodes.Values);
            // First throws when no node is marked current. If several are marked, which one wins
            // depends on the dictionary's value order.
            CurrentNode = Nodes.First(node => node.IsCurrent);
        }

        /// <summary>
        /// 初始化心跳定时器
        /// </summary>
        private void InitRefreshTimer()
        {
            // A due time of Timeout.Infinite leaves the timer disarmed, so nothing is sent before
            // Start.
            _refreshTimer = new Timer(OnRefreshTimerCallback, null, Timeout.Infinite, 0);
            _refreshStopwatch = new Stopwatch();
        }

        /// <summary>
        /// 启动定时
        /// </summary>
        private void StartRefresh()
        {
            // Both due time and period are RefreshFrequency milliseconds; the callback overrides
            // the period after each run. A fresh token source lets a Start after Stop keep sending.
            _cancellationTokenSource = new CancellationTokenSource();
            _refreshTimer.Change(Config.RefreshFrequency, Config.RefreshFrequency);
        }

        private void StopRefresh()
        {
            // Disarms the timer; the flag keeps an in-flight send from re-arming it when it ends.
            _cancellationTokenSource.Cancel();
            _refreshTimer.Change(Timeout.Infinite, 0);
        }

        /// <summary>
        /// Disarming first keeps the next tick from firing while this send is still pending, and
        /// the continuation re-arms the timer.
        /// </summary>
        protected virtual void OnRefreshTimerCallback(object state)
        {
            _refreshStopwatch.Restart();
            _refreshTimer.Change(Timeout.Infinite, 0);
            UpdateAsync().ContinueWith(t =>
            {
                _refreshStopwatch.Stop();
                // Result is read only after a successful completion. A fault logs its exception,
                // while a false result or a cancellation logs with a null exception.
                if (t.Status != TaskStatus.RanToCompletion || !t.Result) Logger?.LogWarning(t.Exception, "DataBusBase 发送失败");
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _refreshTimer.Change(Timeout.Infinite, 0);
                }
                else
                {
                    // The wait is counted from the start of the send, which keeps ticks on the
                    // frequency. With 20 ms and a 7 ms send, the next tick comes after 13 ms. A 25
                    // ms send gives -5, which is clamped to 0, so the next tick fires at once.
                    long dueTime = Config.RefreshFrequency - _refreshStopwatch.ElapsedMilliseconds;
                    if (dueTime < 0) dueTime = 0;
                    // The period passed here never repeats on its own, because the next callback
                    // disarms the timer at once.
                    _refreshTimer.Change(dueTime, Config.RefreshFrequency);
                }
            });
        }

        /// <summary>
        /// 占上送的数据
        /// </summary>
        protected virtual async Task<bool> UpdateAsync()
        {
            // Sends the current node's id with its Buffer segment as it stands at this moment. The
            // timer and the derived buses' update methods all end here.
            return await Transmitter.SendData(new DataBusPacket(CurrentNode.NodeId, CurrentNode.Buffer));
        }

        /// <summary>
        /// 启动
        /// </summary>
        public virtual void Start()
        {
            // The transmitter starts before the timer is armed, so the first tick sends through a
            // started transmitter.
            Transmitter.Start();
            // IsStarted feeds each node's online state, and DefaultNode reports offline while it
            // is false.
            Nodes.ForEach(node => node.IsStarted = true);
            StartRefresh();
            Logger?.LogInformation("DataBusBase 启动");
        }

        public virtual void Stop()
        {
            Transmitter.Stop();
            Nodes.ForEach(node => node.IsStarted = false);
            StopRefresh();
            Logger?.LogInformation("DataBusBase 停止");
        }

        /// <summary>
        /// Writes one line per node, in the collection's order.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            foreach (var item in Nodes)
            {
                stringBuilder.AppendLine(item.ToString());
            }
            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// 配置
    /// </summary>
    public class DataBusConfig
    {
        /// <summary>
        /// 节点配置
        /// </summary>
        public List<NodeInfo> Nodes { get; set; }

        /// <summary>
        /// 刷新频率 毫秒
        /// </summary>
        public int RefreshFrequency { get; set; } = 20;
    }
}
