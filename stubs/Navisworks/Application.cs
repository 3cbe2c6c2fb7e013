// Stands in for Navisworks: the host application, its active document and its main window.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api.ApplicationParts;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        private static Document _activeDocument;

        /// <summary>The open document; the host program (or a test) sets it.</summary>
        public static Document ActiveDocument
        {
            get => _activeDocument;
            set
            {
                _activeDocument = value;
                ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static event EventHandler<EventArgs> ActiveDocumentChanged;

        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();

        public static IApplicationGui Gui { get; set; } = new ApplicationGui();

        /// <summary>The progress of the one long task running, until EndProgress.</summary>
        public static Progress BeginProgress(string title, string message) => Progress = new Progress(title, message);

        public static void EndProgress() => Progress = null;

        public static Progress Progress { get; private set; }
    }

    /// <summary>A long task's progress bar; the user (or a test) may cancel it.</summary>
    public class Progress
    {
        public Progress(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; }
        public string Message { get; }
        public double Fraction { get; private set; }
        public int Updates { get; private set; }
        public bool IsCanceled { get; private set; }

        /// <summary>Moves the bar to a fraction 0..1; false once canceled.</summary>
        public bool Update(double fraction)
        {
            Fraction = fraction;
            Updates++;
            return !IsCanceled;
        }

        public void Cancel() => IsCanceled = true;
    }
}

namespace Autodesk.Navisworks.Api.ApplicationParts
{
    /// <summary>The plugins of the loaded assemblies, found from their [Plugin] attributes.</summary>
    public class ApplicationPlugins
    {
        private readonly Dictionary<string, PluginRecord> _records = new Dictionary<string, PluginRecord>();

        public IEnumerable<PluginRecord> PluginRecords
        {
            get
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type type in types)
                    {
                        PluginRecord record = Record(type);
                        if (record != null) yield return record;
                    }
                }
            }
        }

        /// <summary>The record of a plugin class; null for other classes and for one that fails to load.</summary>
        private PluginRecord Record(Type type)
        {
            try
            {
                var attribute = type.GetCustomAttribute<PluginAttribute>();
                if (attribute == null || type.IsAbstract || !typeof(Plugin).IsAssignableFrom(type)) return null;
                string id = attribute.Name + "." + attribute.DeveloperId;
                if (!_records.TryGetValue(id, out PluginRecord record))
                    _records[id] = record = typeof(ToolPlugin).IsAssignableFrom(type) ? new ToolPluginRecord(type, attribute)
                        : typeof(AddInPlugin).IsAssignableFrom(type) ? new AddInPluginRecord(type, attribute)
                        : new PluginRecord(type, attribute);
                return record;
            }
            catch (TypeLoadException)
            {
                return null;
            }
        }

        public PluginRecord FindPlugin(string id) => PluginRecords.FirstOrDefault(r => r.Id == id);
    }

    public interface IApplicationGui
    {
        IWin32Window MainWindow { get; }
        bool GetDockPanePluginVisibility(string id);
        void SetDockPanePluginVisibility(string id, bool visible);
        void SetDockPanePluginActive(string id);
    }

    /// <summary>Pane visibility kept in memory; the stand-in has no main window of its own.</summary>
    public sealed class ApplicationGui : IApplicationGui
    {
        private readonly HashSet<string> _visible = new HashSet<string>();

        public IWin32Window MainWindow { get; set; }
        public string ActivePane { get; private set; }

        public bool GetDockPanePluginVisibility(string id) => _visible.Contains(id);

        public void SetDockPanePluginVisibility(string id, bool visible)
        {
            if (visible) _visible.Add(id); else _visible.Remove(id);
        }

        public void SetDockPanePluginActive(string id) => ActivePane = id;
    }
}
