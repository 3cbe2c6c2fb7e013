// Stands in for Navisworks: saved items (viewpoints, folders, selection sets).
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        public string DisplayName { get; set; }

        /// <summary>A copy of this item, which the document stores in place of the one handed in.</summary>
        internal virtual SavedItem CreateCopy() => (SavedItem)MemberwiseClone();
    }

    public abstract class GroupItem : SavedItem
    {
        public List<SavedItem> Children { get; private set; } = new List<SavedItem>();

        internal override SavedItem CreateCopy()
        {
            var copy = (GroupItem)base.CreateCopy();
            copy.Children = Children.ConvertAll(c => c.CreateCopy());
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

    /// <summary>A selection of model items, as a selection set holds it.</summary>
    public class Selection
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
}
