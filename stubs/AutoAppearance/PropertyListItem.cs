// Stands in for the Navisworks Appearance Profiler plugin: the rule types that its .dat files
// hold, found by name. The add-in writes their fields itself, so they carry none.
using System;

namespace Autodesk.Navisworks.AutoAppearancePlugin.ViewModel
{
    /// <summary>The element type of the list a .dat holds.</summary>
    [Serializable]
    public abstract class SelectorListItemVM2
    {
    }

    /// <summary>One By Property rule.</summary>
    public class PropertyListItem : SelectorListItemVM2
    {
    }
}
