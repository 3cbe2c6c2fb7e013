// Does the host's part for the add-in, over the stand-in Navisworks: opens a small model whose
// items carry Revit element ids, selects them, creates ElementIdGrabberPlugin and runs the command
// named on the command line, with a message loop until the windows it opened are closed. A pane
// command shows its dock pane in a window of its own, as PaneWindows below does the host's part.
// Usage: Host ID_FENTAREN_COPY_ELEMENT_ID (any command id of the FENTAREN tab).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ApplicationParts;
using Autodesk.Navisworks.Api.Plugins;
using FENTAREN.Navisworks.ElementIdGrabber;
using Application = Autodesk.Navisworks.Api.Application;

internal static class Program
{
    /// <summary>
    /// The host's part of showing a dock pane: the first show creates the plugin from its record and
    /// puts its control in a form of its own; a later show shows the same form. The close box hides
    /// the pane, as closing a docked pane does.
    /// </summary>
    private sealed class PaneWindows : IApplicationGui
    {
        private readonly ApplicationGui _flags = new ApplicationGui();
        private readonly Dictionary<string, Form> _forms = new Dictionary<string, Form>();

        public IWin32Window MainWindow => null;
        public bool AnyShown => _forms.Values.Any(f => f.Visible);

        public bool GetDockPanePluginVisibility(string id) => _flags.GetDockPanePluginVisibility(id);

        public void SetDockPanePluginVisibility(string id, bool visible)
        {
            _flags.SetDockPanePluginVisibility(id, visible);
            if (!_forms.TryGetValue(id, out Form form))
            {
                PluginRecord record = Application.Plugins.FindPlugin(id);
                if (!visible || record == null) return;
                var plugin = (DockPanePlugin)record.LoadPlugin();
                var size = plugin.GetType().GetCustomAttribute<DockPanePluginAttribute>();
                form = new Form { Text = record.DisplayName, ClientSize = new System.Drawing.Size(size.PreferredWidth, size.PreferredHeight), Tag = plugin };
                Control pane = plugin.CreateControlPane();
                pane.Dock = DockStyle.Fill;
                form.Controls.Add(pane);
                form.FormClosing += (s, e) =>
                {
                    if (e.CloseReason != CloseReason.UserClosing) return;
                    e.Cancel = true;
                    SetDockPanePluginVisibility(id, false);
                };
                _forms[id] = form;
            }
            form.Visible = visible;
            var shown = (DockPanePlugin)form.Tag;
            shown.Visible = visible;
            shown.OnVisibleChanged();
        }

        public void SetDockPanePluginActive(string id)
        {
            if (_forms.TryGetValue(id, out Form form)) form.Activate();
        }
    }

    private static ModelItem Part(string name, string category, string categoryDisplay, string property, string propertyDisplay, VariantData value)
    {
        var item = new ModelItem(name, "Part");
        var cat = new PropertyCategory(category, categoryDisplay);
        cat.Properties.Add(new DataProperty(property, propertyDisplay, value));
        item.PropertyCategories.Add(cat);
        return item;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string command = args.Length > 0 ? args[0] : ElementIdGrabberPlugin.CopyIdCommand;

        var root = new ModelItem("Tower.rvt");
        var doc = new Document { Title = "Tower" };
        doc.Models.Add(new Model(@"C:\Models\Tower.nwc", root));
        var wall = root.AddChild(Part("Basic Wall", "LcRevitId", "Element ID", "LcOaNat64AttributeValue", "Value", VariantData.FromNat64(316450)));
        var door = root.AddChild(Part("Single Door", "LcOaElement", "Element", "LcOaId", "Id", VariantData.FromInt32(316772)));
        var window = root.AddChild(new ModelItem("Fixed Window [318004]"));
        doc.CurrentSelection.CopyFrom(new[] { wall, door, window });
        Application.ActiveDocument = doc;

        var panes = new PaneWindows();
        Application.Gui = panes;
        WindowsFormsHost.EnableWindowsFormsInterop();

        // The message loop runs until the last window the command opened is closed, its WPF windows
        // and its pane forms alike.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (s, e) =>
        {
            int result = new ElementIdGrabberPlugin().ExecuteCommand(command);
            Console.WriteLine(command + " returned " + result + ".");
            var idle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            idle.Tick += (_, __) => { if (app.Windows.Count == 0 && !panes.AnyShown) app.Shutdown(); };
            idle.Start();
        };
        return app.Run();
    }
}
