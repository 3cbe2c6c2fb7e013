// Stands in for Navisworks: saved items (viewpoints, folders, selection sets).
namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
    }

    public class GroupItem : SavedItem
    {
    }

    /// <summary>A selection of model items, as a selection set holds it.</summary>
    public class Selection
    {
    }
}
