// Stand-in for the WPF tree list of Aga.Controls, which no registry serves here: a ListView whose
// rows are the nodes of a tree model, a node's children shown below it while it is expanded. Only
// the members 002's clash list uses.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace Aga.Controls.Tree
{
    public interface ITreeModel
    {
        IEnumerable GetChildren(object parent);
        bool HasChildren(object parent);
    }

    /// <summary>A row of the tree: the model's object as Tag, and its child nodes once asked for.</summary>
    public class TreeNode : INotifyPropertyChanged
    {
        private readonly TreeList _tree;
        private List<TreeNode> _nodes;
        private bool _isExpanded;

        internal TreeNode(TreeList tree, TreeNode parent, object tag)
        {
            _tree = tree;
            Parent = parent;
            Tag = tag;
            Level = parent == null ? 0 : parent.Level + 1;
        }

        public object Tag { get; }
        public TreeNode Parent { get; }
        public int Level { get; }

        public ReadOnlyCollection<TreeNode> Nodes
        {
            get
            {
                if (_nodes == null)
                    _nodes = _tree.Model == null ? new List<TreeNode>() : _tree.Model.GetChildren(Tag).Cast<object>().Select(c => new TreeNode(_tree, this, c)).ToList();
                return _nodes.AsReadOnly();
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                _tree.OnExpandedChanged(this);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        internal IEnumerable<TreeNode> VisibleDescendants() => _isExpanded ? Nodes.SelectMany(n => new[] { n }.Concat(n.VisibleDescendants())) : Enumerable.Empty<TreeNode>();

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class TreeList : ListView
    {
        private ITreeModel _model;
        private List<TreeNode> _roots = new List<TreeNode>();

        /// <summary>Setting the model shows its top-level objects, collapsed.</summary>
        public ITreeModel Model
        {
            get => _model;
            set
            {
                _model = value;
                _roots = value == null ? new List<TreeNode>() : value.GetChildren(null).Cast<object>().Select(o => new TreeNode(this, null, o)).ToList();
                Items.Clear();
                foreach (TreeNode node in _roots) Items.Add(node);
            }
        }

        public ReadOnlyCollection<TreeNode> Nodes => _roots.AsReadOnly();

        internal void OnExpandedChanged(TreeNode node)
        {
            int index = Items.IndexOf(node);
            if (index < 0) return;
            if (node.IsExpanded)
            {
                foreach (TreeNode child in node.VisibleDescendants()) Items.Insert(++index, child);
            }
            else
            {
                while (index + 1 < Items.Count && Items[index + 1] is TreeNode next && next.Level > node.Level) Items.RemoveAt(index + 1);
            }
        }
    }
}
