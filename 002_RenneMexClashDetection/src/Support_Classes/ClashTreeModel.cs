using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aga.Controls.Tree;

namespace RenneMex.Clash_Detection.Support_Classes
{
    // Top-level entries are the ClashItem items passed into the constructor (ClashGroups);
    // descendants are discovered through each item's Children collection.
    internal class ClashTreeModel : ITreeModel
    {
        private readonly IEnumerable<ClashItem> _clashGroups;
        public ClashTreeModel(IEnumerable<ClashItem> clashGroups) => _clashGroups = clashGroups;

        /// <summary>
        /// Returns the live Children collection, so the tree sees items added to it later.
        /// </summary>
        public IEnumerable GetChildren(object parent)
        {
            // A null parent asks for the root's children: the top-level items we were
            // constructed with.
            if (parent == null) return _clashGroups;

            // Anything that isn't a ClashItem is a leaf.
            return parent is ClashItem item ? (item.Children ?? System.Linq.Enumerable.Empty<ClashItem>()) : System.Linq.Enumerable.Empty<ClashItem>();
        }

        /// <summary>
        /// A null Children collection throws here, although GetChildren tolerates one.
        /// </summary>
        public bool HasChildren(object parent) => parent is ClashItem item && item.Children.Any();
    }
}
