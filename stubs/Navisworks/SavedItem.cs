// Stands in for Navisworks: saved items (viewpoints, folders, selection sets).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; private set; } = Guid.NewGuid();
        public GroupItem Parent { get; internal set; }
        public virtual bool IsGroup => false;
        public CommentCollection Comments { get; internal set; } = new CommentCollection();

        /// <summary>A copy of this item, with the same guid, which the document stores in place of the one handed in.</summary>
        internal virtual SavedItem CreateCopy()
        {
            var copy = (SavedItem)MemberwiseClone();
            copy.Parent = null;
            copy.Comments = new CommentCollection();
            foreach (Comment c in Comments) copy.Comments.Add(new Comment(c));
            return copy;
        }

        /// <summary>A copy with new guids, this item's and those of everything under it.</summary>
        public SavedItem CreateUniqueCopy()
        {
            SavedItem copy = CreateCopy();
            copy.NewGuids();
            return copy;
        }

        private void NewGuids()
        {
            Guid = Guid.NewGuid();
            if (this is GroupItem group) foreach (SavedItem child in group.Children) child.NewGuids();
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

        public Viewpoint Viewpoint { get; internal set; }
    }

    /// <summary>A group of views played one after another.</summary>
    public class SavedViewpointAnimation : GroupItem
    {
    }

    /// <summary>A pause between the views of an animation.</summary>
    public class SavedViewpointAnimationCut : SavedItem
    {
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
    /// <summary>The document's saved viewpoints: a tree of views, folders and animations.</summary>
    public class DocumentSavedViewpoints
    {
        private readonly Document _document;
        private SavedItem _current;

        internal DocumentSavedViewpoints(Document document) { _document = document; }

        public GroupItem RootItem { get; } = new FolderItem();

        public event EventHandler<SavedItemChangedEventArgs> Changed;
        public event EventHandler<EventArgs> CurrentSavedViewpointChanged;

        /// <summary>The saved view shown now; null when none is.</summary>
        public SavedItem CurrentSavedViewpoint
        {
            get => _current;
            set
            {
                _current = value == null ? null : ResolveGuid(value.Guid);
                if (_current is SavedViewpoint view) _document.CurrentViewpoint.CopyFrom(view.Viewpoint);
                CurrentSavedViewpointChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The stored item with this guid, anywhere in the tree; null if there is none.</summary>
        public SavedItem ResolveGuid(Guid guid)
        {
            var stack = new Stack<SavedItem>(new[] { RootItem });
            while (stack.Count > 0)
            {
                SavedItem item = stack.Pop();
                if (item.Guid == guid) return item;
                if (item is GroupItem group) foreach (SavedItem child in group.Children) stack.Push(child);
            }
            return null;
        }

        /// <summary>Stores a copy of the item at the end of the top level.</summary>
        public void AddCopy(SavedItem item) => AddCopy(RootItem, item);

        /// <summary>Stores a copy of the item at the end of the group.</summary>
        public void AddCopy(GroupItem parent, SavedItem item) => InsertCopy(parent, parent.Children.Count, item);

        public void InsertCopy(GroupItem parent, int index, SavedItem item)
        {
            Live(parent).Children.Insert(index, item.CreateCopy());
            Raise();
        }

        public void Move(GroupItem from, int fromIndex, GroupItem to, int toIndex)
        {
            GroupItem source = Live(from), target = Live(to);
            SavedItem item = source.Children[fromIndex];
            source.Children.RemoveAt(fromIndex);
            target.Children.Insert(Math.Min(toIndex, target.Children.Count), item);
            Raise();
        }

        public void Remove(GroupItem parent, SavedItem item)
        {
            GroupItem live = Live(parent);
            live.Children.RemoveAt(live.Children.IndexOfGuid(item.Guid));
            if (_current != null && ResolveGuid(_current.Guid) == null) CurrentSavedViewpoint = null;
            Raise();
        }

        public void EditDisplayName(SavedItem item, string name)
        {
            ResolveGuid(item.Guid).DisplayName = name;
            Raise();
        }

        /// <summary>The saved view takes the current viewpoint.</summary>
        public void ReplaceFromCurrentView(SavedViewpoint view)
        {
            ((SavedViewpoint)ResolveGuid(view.Guid)).Viewpoint = _document.CurrentViewpoint.CreateCopy();
            Raise();
        }

        public void AddComment(SavedItem item, Comment comment)
        {
            ResolveGuid(item.Guid).Comments.Add(new Comment(comment));
            Raise();
        }

        public void EditComments(SavedItem item, CommentCollection comments)
        {
            var copy = new CommentCollection();
            foreach (Comment c in comments) copy.Add(new Comment(c));
            ResolveGuid(item.Guid).Comments = copy;
            Raise();
        }

        private GroupItem Live(GroupItem group) => (GroupItem)ResolveGuid(group.Guid);

        private void Raise() => Changed?.Invoke(this, new SavedItemChangedEventArgs());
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
