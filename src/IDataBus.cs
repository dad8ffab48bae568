namespace Garretor.DataBuses
{
    /// <summary>
    /// 数据总线
    /// </summary>
    public interface IDataBus<TNode> where TNode : INode, INodeInternal
    {

        /// <summary>
        /// 启动数据总线
        /// </summary>
        void Start();

        /// <summary>
        /// 终止数据总线
        /// </summary>
        void Stop();

        /// <summary>
        /// 所有节点
        /// </summary>
        NodeCollection<TNode> Nodes { get; }

        /// <summary>
        /// 节点接口
        /// </summary>
        TNode CurrentNode { get; }

        /// <summary>
        /// 上送频率
        /// </summary>
        int RefreshFrequency { get; }
    }
}
