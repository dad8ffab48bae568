/*
 * Gives callers a view of a bus's nodes. Enumeration and lookup by name are public, while AddNode
 * and ForEach are internal to the assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garretor.DataBuses
{
    public class NodeCollection<TNode> : IEnumerable<TNode> where TNode : INode
    {
        private readonly List<TNode> _nodes;
        internal NodeCollection(IEnumerable<TNode> nodes)
        {
            // Copies the sequence into its own list, so later changes to the source are not seen.
            _nodes = new List<TNode>(nodes);
        }

        internal void AddNode(TNode node)
        {
            _nodes.Add(node);
        }

        /// <summary>
        /// 节点索引
        /// </summary>
        public TNode this[string name]
        {
            get
            {
                // Returns the first node with that name and the default value when none matches,
                // so a duplicate name hides any later node that has it.
                return _nodes.FirstOrDefault(n => n.Name == name);
            }
        }

        /// <summary>
        /// 对每个节点执行操作
        /// </summary>
        internal void ForEach(Action<TNode> action) => _nodes.ForEach(action);

        /// <summary>
        /// 遍历
        /// </summary>
        public IEnumerator<TNode> GetEnumerator() => _nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _nodes.GetEnumerator();
    }
}
