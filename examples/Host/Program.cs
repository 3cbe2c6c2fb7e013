// Does the host's part for the add-in, over the stand-in Navisworks: opens a small model whose
// items carry Revit element ids, selects them, creates ElementIdGrabberPlugin and runs the command
// named on the command line, with a message loop until the windows it opened are closed.
// Usage: Host ID_FENTAREN_COPY_ELEMENT_ID (any command id of the FENTAREN tab).
using System;
using System.Windows;
using Autodesk.Navisworks.Api;
using FENTAREN.Navisworks.ElementIdGrabber;
using Application = Autodesk.Navisworks.Api.Application;

internal static class Program
{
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

        // The message loop runs until the last window the command opened is closed.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        app.Startup += (s, e) =>
        {
            int result = new ElementIdGrabberPlugin().ExecuteCommand(command);
            Console.WriteLine(command + " returned " + result + ".");
            if (app.Windows.Count == 0) app.Shutdown();
        };
        return app.Run();
    }
}
