namespace Garretor.DataBuses
{
    /// <summary>
    /// One entry per device; NodeId must be unique and exactly one entry should set IsCurrent.
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public int NodeId { get; set; }

        /// <summary>
        /// 节点名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否当前节点
        /// </summary>
        public bool IsCurrent { get; set; }
    }
}
