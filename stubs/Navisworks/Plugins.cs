// Stands in for Navisworks: the attributes and base classes its plugins are declared with.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>Names a plugin; the host finds it as "name.developerId".</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }
}
