/*
 * Holds one node's identity from NodeInfo and its latest payload as a segment over a reusable
 * array. Bus data arrives through the segment overload of UpdateData, which stamps the receive
 * time that OnLine uses. The array overload copies without stamping it. BindBuffer swaps in a
 * caller-owned segment, and only the current node may do this.
 */
using System;
using System.Text;

namespace Garretor.DataBuses
{
    /// <summary>
    /// 节点默认实现. 继续它，然后跟你的数据协议绑定
    /// </summary>
    public class DefaultNode : INode, INodeInternal
    {

        #region 节点公共属性
        /// <summary>
        /// 节点ID
        /// </summary>
        public int NodeId { get; private set; }

        /// <summary>
        /// 节点名称
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 是否当前节点
        /// </summary>
        public bool IsCurrent { get; private set; }

        /// <summary>
        /// 是否在线. 已启动且为当前节点，或在50毫秒内拿到了总线数据，才算节点在线
        /// </summary>
        public bool OnLine => IsStarted && (IsCurrent || (DateTime.Now - _lastUpdateTime).TotalMilliseconds <= 50);


        /// <summary>
        /// 节点数据
        /// </summary>
        public byte[] GetData()
        {
            // Returns a copy of the segment, which is empty before any data arrives.
            return _buffer.ToArray();
        }
        #endregion

        #region 实现内部接口

        /// <summary>
        /// 缓冲区
        /// </summary>
        ArraySegment<byte> INodeInternal.Buffer => _buffer;

        /// <summary>
        /// 最后更新时间
        /// </summary>
        private DateTime _lastUpdateTime;

        /// <summary>
        /// The bus sets this in Start and Stop, and OnLine stays false while it is false.
        /// </summary>
        public bool IsStarted { get; set; }
        void INodeInternal.Config(NodeInfo nodeInfo)
        {
            NodeId = nodeInfo.NodeId;
            Name = nodeInfo.Name;
            IsCurrent = nodeInfo.IsCurrent;
            // Starts with a 65535-byte array and a zero-length segment.
            _buffer = new ArraySegment<byte>(new byte[65535], 0, 0);
        }

        private ArraySegment<byte> _buffer;
        /// <summary>
        /// 更新节点数据
        /// </summary>
        void INodeInternal.UpdateData(byte[] buffer, int offset, int count)
        {
            var array = _buffer.Array;
            // The check uses the whole array, so the array is reused whenever it is big enough.
            // For example, a count of 70000 allocates 84000 bytes, and later smaller updates copy
            // into that array from index 0.
            if (count > _buffer.Array.Length)
            {
                array = new byte[(int)(count * 1.2)];
            }
            Array.Copy(buffer, offset, array, 0, count);
            _buffer = new ArraySegment<byte>(array, 0, count);
        }

        void INodeInternal.UpdateData(ArraySegment<byte> buffer)
        {
            // The time is stamped before the copy, and only on this path.
            _lastUpdateTime = DateTime.Now;
            ((INodeInternal)this).UpdateData(buffer.Array, buffer.Offset, buffer.Count);
        }

        #endregion

        /// <summary>
        /// 绑定数据
        /// </summary>
        public void BindBuffer(ArraySegment<byte> buffer)
        {
            // Other nodes get their data from the bus, so only the current node can bind.
            if (!IsCurrent) throw new NotSupportedException("只能对当前节点进行数据绑定");
            _buffer = buffer;
        }

        /// <summary>
        /// Produces tab-separated fields for the name, the role, the online state, and the bytes as
        /// dash-joined hex, such as 01-0A.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Name).Append("\t")
                .Append(IsCurrent ? "当前节点" : "其它节点").Append("\t")
                .Append(OnLine ? "在线" : "离线").Append("\t")
                .Append(BitConverter.ToString(GetData()));
            return sb.ToString();
        }
    }
}
