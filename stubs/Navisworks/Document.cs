// Stands in for Navisworks: a document holding an in-memory model tree and the current selection.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public class Document
    {
        public Document() { CurrentSelection = new DocumentCurrentSelection(); }

        /// <summary>True while no model is loaded.</summary>
        public bool IsClear => Models.Count == 0;

        public string Title { get; set; }
        public string FileName { get; set; }
        public DocumentModels Models { get; } = new DocumentModels();
        public DocumentCurrentSelection CurrentSelection { get; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public DocumentTool Tool { get; } = new DocumentTool();
        public DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentSavedViewpoints();
        public Units Units { get; set; } = Units.Feet;
        public View ActiveView { get; set; } = new View();
    }

    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Micrometers, Mils, Microinches, Miles }

    /// <summary>A loaded model file; its root item is the top of its tree.</summary>
    public class Model
    {
        public Model(string sourceFileName, ModelItem rootItem)
        {
            SourceFileName = sourceFileName;
            RootItem = rootItem;
            rootItem.Model = this;
        }

        public string SourceFileName { get; }
        public ModelItem RootItem { get; }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentModels : List<Model>
    {
        /// <summary>Every item of every model, each root followed by its descendants in tree order.</summary>
        public IEnumerable<ModelItem> RootItems => this.Select(m => m.RootItem);

        public IEnumerable<ModelItem> RootItemDescendantsAndSelf => this.SelectMany(m => m.RootItem.DescendantsAndSelf);
    }

    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
    }
}
