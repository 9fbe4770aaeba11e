/*
 * Abstract base for a parent-linked tree, where Append links a child in both directions and Remove
 * takes a node out of its parent's child list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public abstract class TreeNode
    {
        private readonly List<TreeNode> _children;
        public TreeNode Parent { get; protected set; }
        /// <summary>
        /// Returns a read-only wrapper over the live list, so callers see later appends but cannot
        /// change the list directly.
        /// </summary>
        public ReadOnlyCollection<TreeNode> Children => _children.AsReadOnly();


        protected TreeNode()
        {
            _children = new List<TreeNode>();
            Parent = null;
        }

        public TreeNode Append(TreeNode child)
        {
            if (child == null)
            {
                // A null child is ignored and null is returned.
                return null;
            }
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        protected void RemoveChild(TreeNode child)
        {
            // List.Remove deletes only the first occurrence.
            _children.Remove(child);
        }

        public void Remove()
        {
            // Throws NullReferenceException on a root, whose Parent is null; the removed node's
            // Parent is not cleared.
            Parent.RemoveChild(this);
        }
    }
}
