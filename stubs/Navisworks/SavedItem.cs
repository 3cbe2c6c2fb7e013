// Stands in for Navisworks: saved items (viewpoints, folders, selection sets).
using System;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; private set; } = Guid.NewGuid();
        public GroupItem Parent { get; internal set; }
        public virtual bool IsGroup => false;

        /// <summary>A copy of this item, with the same guid, which the document stores in place of the one handed in.</summary>
        internal virtual SavedItem CreateCopy()
        {
            var copy = (SavedItem)MemberwiseClone();
            copy.Parent = null;
            return copy;
        }
    }

    /// <summary>The items of a group; adding one makes the group its parent.</summary>
    public class SavedItemCollection : Collection<SavedItem>
    {
        private readonly GroupItem _owner;

        internal SavedItemCollection(GroupItem owner) { _owner = owner; }

        /// <summary>Where the item with this guid stands, -1 if it is not here.</summary>
        public int IndexOfGuid(Guid guid)
        {
            for (int i = 0; i < Count; i++) if (this[i].Guid == guid) return i;
            return -1;
        }

        protected override void InsertItem(int index, SavedItem item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, SavedItem item)
        {
            this[index].Parent = null;
            item.Parent = _owner;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }

    public abstract class GroupItem : SavedItem
    {
        protected GroupItem() { Children = new SavedItemCollection(this); }

        public SavedItemCollection Children { get; private set; }
        public override bool IsGroup => true;

        internal override SavedItem CreateCopy()
        {
            var copy = (GroupItem)base.CreateCopy();
            copy.Children = new SavedItemCollection(copy);
            foreach (SavedItem child in Children) copy.Children.Add(child.CreateCopy());
            return copy;
        }
    }

    public class FolderItem : GroupItem
    {
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint)
        {
            Viewpoint = viewpoint.CreateCopy();
        }

        public Viewpoint Viewpoint { get; }
    }

    /// <summary>A saved selection: fixed items, or a search the document runs again each time.</summary>
    public class SelectionSet : SavedItem
    {
        private readonly ModelItemCollection _items;
        private readonly Search _search;

        public SelectionSet(ModelItemCollection items) { _items = new ModelItemCollection(items); }

        public SelectionSet(Search search) { _search = search; }

        public bool HasSearch => _search != null;

        public ModelItemCollection GetSelectedItems(Document document) =>
            HasSearch ? _search.FindAll(document, false) : new ModelItemCollection(_items);
    }

    public class SavedItemChangedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentSavedViewpoints
    {
        public GroupItem RootItem { get; } = new FolderItem();

        /// <summary>Stores a copy of the item at the end of the top level.</summary>
        public void AddCopy(SavedItem item) => RootItem.Children.Add(item.CreateCopy());
    }

    public class DocumentSelectionSets
    {
        public GroupItem RootItem { get; } = new FolderItem();

        public event EventHandler<SavedItemChangedEventArgs> Changed;

        /// <summary>Stores a copy of the item at the end of the top level.</summary>
        public void AddCopy(SavedItem item)
        {
            RootItem.Children.Add(item.CreateCopy());
            Changed?.Invoke(this, new SavedItemChangedEventArgs());
        }

        /// <summary>Puts a copy of the item in place of the one at that index of the group.</summary>
        public void ReplaceWithCopy(GroupItem parent, int index, SavedItem item)
        {
            parent.Children[index] = item.CreateCopy();
            Changed?.Invoke(this, new SavedItemChangedEventArgs());
        }
    }
}
