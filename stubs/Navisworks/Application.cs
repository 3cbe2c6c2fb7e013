// Stands in for Navisworks: the host application, its active document and its main window.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.ApplicationParts;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>The open document; the host program (or a test) sets it.</summary>
        public static Document ActiveDocument { get; set; }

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
