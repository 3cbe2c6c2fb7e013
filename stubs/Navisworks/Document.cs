// Stands in for Navisworks: a document holding an in-memory model tree and the current selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public class Document
    {
        public Document()
        {
            CurrentSelection = new DocumentCurrentSelection();
            SavedViewpoints = new DocumentSavedViewpoints(this);
        }

        /// <summary>True while no model is loaded.</summary>
        public bool IsClear => Models.Count == 0;

        public string Title { get; set; }
        public string FileName { get; set; }
        public DocumentModels Models { get; } = new DocumentModels();
        public DocumentCurrentSelection CurrentSelection { get; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public DocumentTool Tool { get; } = new DocumentTool();
        public DocumentSavedViewpoints SavedViewpoints { get; }
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();
        /// <summary>
        /// The units start as feet and any caller may set them, whereas Navisworks gives a document
        /// the units of the model it has loaded.
        /// </summary>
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
    /// <summary>The loaded models; loading one raises CollectionChanged.</summary>
    public class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> _models = new List<Model>();

        public event EventHandler<EventArgs> CollectionChanged;

        public int Count => _models.Count;

        public void Add(Model model)
        {
            _models.Add(model);
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerator<Model> GetEnumerator() => _models.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden)
        {
            foreach (ModelItem item in items) item.IsHidden = hidden;
        }

        public void SetRequired(IEnumerable<ModelItem> items, bool required)
        {
            foreach (ModelItem item in items) item.IsRequired = required;
        }

        public void ResetAllHidden()
        {
            foreach (ModelItem item in RootItemDescendantsAndSelf) item.IsHidden = false;
        }

        public void OverridePermanentColor(IEnumerable<ModelItem> items, Color color)
        {
            foreach (ModelGeometry g in GeometryOf(items)) g.PermanentColor = color;
        }

        /// <summary>Transparency from 0 (opaque) to 1.</summary>
        public void OverridePermanentTransparency(IEnumerable<ModelItem> items, double transparency)
        {
            foreach (ModelGeometry g in GeometryOf(items)) g.PermanentTransparency = transparency;
        }

        public void ResetPermanentMaterials(IEnumerable<ModelItem> items)
        {
            foreach (ModelGeometry g in GeometryOf(items))
            {
                g.PermanentColor = g.OriginalColor;
                g.PermanentTransparency = g.OriginalTransparency;
            }
        }

        private static IEnumerable<ModelGeometry> GeometryOf(IEnumerable<ModelItem> items) =>
            items.SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Select(i => i.Geometry).Distinct();

        /// <summary>Every item of every model, each root followed by its descendants in tree order.</summary>
        public IEnumerable<ModelItem> RootItems => this.Select(m => m.RootItem);

        public IEnumerable<ModelItem> RootItemDescendantsAndSelf => this.SelectMany(m => m.RootItem.DescendantsAndSelf);
    }

    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
        public bool IsEmpty => SelectedItems.Count == 0;

        public event EventHandler<EventArgs> Changed;

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            var copy = items.ToList();
            SelectedItems.Clear();
            SelectedItems.AddRange(copy);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void CopyFrom(ModelItemCollection items) => CopyFrom((IEnumerable<ModelItem>)items);
    }
}
