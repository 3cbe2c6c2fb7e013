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

namespace Autodesk.Navisworks.Api.Plugins
{
    /// <summary>Every plugin the host creates from its attributes.</summary>
    public abstract class Plugin
    {
    }

    /// <summary>
    /// Sees the 3D view's mouse and keys before the current tool. Buttons: 1 is left, 3 is right;
    /// returning true consumes the event.
    /// </summary>
    public abstract class InputPlugin : Plugin
    {
        public virtual bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset) => false;
        public virtual bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset) => false;
        public virtual bool MouseDrag(View view, KeyModifiers modifiers, int x, int y, double timeOffset) => false;
        public virtual bool MouseUp(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset) => false;
        public virtual bool MouseMove(View view, KeyModifiers modifiers, int x, int y, double timeOffset) => false;
        public virtual Cursor GetCursor(View view, KeyModifiers modifier) => Cursor.Default;
    }

    /// <summary>A tool that takes the 3D view's mouse and keys while it is the current tool.</summary>
    public abstract class ToolPlugin : InputPlugin
    {
        public virtual bool ContextMenu(View view, int x, int y) => false;
        public virtual void OverlayRender(View view, Graphics graphics) { }
    }

    /// <summary>Draws over the 3D view each time it is redrawn.</summary>
    public abstract class RenderPlugin : Plugin
    {
        public virtual void OverlayRender(View view, Graphics graphics) { }
    }

    /// <summary>A pane the host docks; it asks the plugin for the control to show.</summary>
    public abstract class DockPanePlugin : Plugin
    {
        public bool Visible { get; set; }
        public abstract System.Windows.Forms.Control CreateControlPane();
        public abstract void DestroyControlPane(System.Windows.Forms.Control pane);
        public virtual void OnVisibleChanged() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight)
        {
            PreferredWidth = preferredWidth;
            PreferredHeight = preferredHeight;
        }

        public int PreferredWidth { get; }
        public int PreferredHeight { get; }
        public bool AutoScroll { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
    }

    /// <summary>A plugin the host knows of, found by "name.developerId"; it creates the plugin once.</summary>
    public class PluginRecord
    {
        private readonly Type _type;

        internal PluginRecord(Type type, PluginAttribute attribute)
        {
            _type = type;
            Id = attribute.Name + "." + attribute.DeveloperId;
            DisplayName = attribute.DisplayName ?? attribute.Name;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public Plugin LoadedPlugin { get; private set; }
        public bool IsLoaded => LoadedPlugin != null;

        public Plugin LoadPlugin() => LoadedPlugin ??= (Plugin)Activator.CreateInstance(_type);
    }

    /// <summary>Runs the commands of a ribbon tab: the host calls it with a command's id.</summary>
    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);
        public virtual CommandState CanExecuteCommand(string name) => new CommandState(true);
        public virtual bool TryShowCommandHelp(string name) => false;
    }

    /// <summary>The ribbon layout file, looked for in a language folder beside the plugin's dll.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string resourceName) { ResourceName = resourceName; }

        public string ResourceName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }

        public string Id { get; }
        public string DisplayName { get; set; }
    }

    /// <summary>One command of a command handler, with its id in the ribbon layout.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }

        public string Id { get; }
        public string DisplayName { get; set; }
        public string Shortcut { get; set; }
        public string ShortcutWindowTypes { get; set; }
        public string ToolTip { get; set; }
        public string ExtendedToolTip { get; set; }
    }

    /// <summary>Whether a command can run now.</summary>
    public class CommandState
    {
        public CommandState(bool isEnabled) { IsEnabled = isEnabled; }

        public bool IsEnabled { get; }
    }

    /// <summary>A command plugin that runs when asked, with arguments.</summary>
    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
        public virtual CommandState CanExecute() => null;
    }

    public class AddInPluginRecord : PluginRecord
    {
        internal AddInPluginRecord(Type type, PluginAttribute attribute) : base(type, attribute) { }

        public CommandState CanExecute() => ((AddInPlugin)LoadPlugin()).CanExecute();

        public int Execute(params string[] parameters) => ((AddInPlugin)LoadPlugin()).Execute(parameters);
    }

    public class ToolPluginRecord : PluginRecord
    {
        internal ToolPluginRecord(Type type, PluginAttribute attribute) : base(type, attribute) { }

        public new ToolPlugin LoadedPlugin => (ToolPlugin)base.LoadedPlugin;

        public new ToolPlugin LoadPlugin() => (ToolPlugin)base.LoadPlugin();
    }
}
