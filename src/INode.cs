namespace Garretor.DataBuses
{
    /// <summary>
    /// 节点
    /// </summary>
    public interface INode
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        int NodeId { get; }

        /// <summary>
        /// 节点名称
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 是否当前节点
        /// </summary>
        bool IsCurrent { get; }

        /// <summary>
        /// 当前节点最新数据
        /// </summary>
        byte[] GetData();

        /// <summary>
        /// 当前几点是否在线
        /// </summary>
        bool OnLine { get; }
    }
}
