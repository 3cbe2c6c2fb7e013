// Stands in for Navisworks: the items of a model tree and their properties.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class ModelItem
    {
        /// <summary>Like the host's items, each carries its name as the Item/Name property.</summary>
        public ModelItem(string displayName, string classDisplayName = null)
        {
            DisplayName = displayName;
            ClassDisplayName = classDisplayName;
            var item = new PropertyCategory(PropertyCategoryNames.Item, "Item");
            item.Properties.Add(new DataProperty(DataPropertyNames.ItemName, "Name", VariantData.FromDisplayString(displayName ?? "")));
            PropertyCategories.Add(item);
        }

        public string DisplayName { get; }
        public string ClassDisplayName { get; }
        public ModelItem Parent { get; private set; }
        public ModelItemCollection Children { get; } = new ModelItemCollection();
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        /// <summary>Set on the root item of a loaded model.</summary>
        public Model Model { get; internal set; }
        public bool HasModel => Model != null;

        public bool IsLayer { get; set; }
        public bool IsComposite { get; set; }
        public bool IsInsert { get; set; }
        public bool IsCollection { get; set; }
        public bool IsHidden { get; internal set; }
        public bool IsRequired { get; internal set; }

        /// <summary>The item's shape, null for a group.</summary>
        public ModelGeometry Geometry { get; set; }
        public bool HasGeometry => Geometry != null;

        /// <summary>The item, then its descendants depth first.</summary>
        public IEnumerable<ModelItem> DescendantsAndSelf
        {
            get
            {
                yield return this;
                foreach (ModelItem child in Children)
                    foreach (ModelItem item in child.DescendantsAndSelf)
                        yield return item;
            }
        }

        public ModelItem AddChild(ModelItem child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }
    }

    /// <summary>An item's colour and transparency: as the source file has it, and as shown now.</summary>
    public class ModelGeometry
    {
        public ModelGeometry(Color originalColor, double originalTransparency)
        {
            OriginalColor = PermanentColor = originalColor;
            OriginalTransparency = PermanentTransparency = originalTransparency;
        }

        public Color OriginalColor { get; }
        public double OriginalTransparency { get; }
        public BoundingBox3D BoundingBox { get; set; } = new BoundingBox3D();
        public Color PermanentColor { get; internal set; }
        public double PermanentTransparency { get; internal set; }
    }

    /// <summary>A colour with channels from 0 to 1.</summary>
    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
    }

    public class ModelItemCollection : List<ModelItem>
    {
        public ModelItemCollection() { }

        public ModelItemCollection(ModelItemCollection items) : base(items) { }

        /// <summary>The first item, null when there is none.</summary>
        public ModelItem First => Count == 0 ? null : this[0];

        /// <summary>
        /// Becomes everything in the document that is not held: the largest items that neither
        /// are, hold nor lie under a held item.
        /// </summary>
        public void Invert(Document document)
        {
            var held = new HashSet<ModelItem>(this);
            var inverse = new List<ModelItem>();
            void Visit(ModelItem item)
            {
                if (held.Contains(item)) return;
                if (!item.DescendantsAndSelf.Any(held.Contains)) { inverse.Add(item); return; }
                foreach (ModelItem child in item.Children) Visit(child);
            }
            foreach (ModelItem root in document.Models.RootItems) Visit(root);
            Clear();
            AddRange(inverse);
        }

        /// <summary>The box around the geometry of the items and everything under them.</summary>
        public BoundingBox3D BoundingBox()
        {
            var box = new BoundingBox3D();
            foreach (ModelItem item in this)
                foreach (ModelItem part in item.DescendantsAndSelf)
                    if (part.HasGeometry) box = box.Extend(part.Geometry.BoundingBox);
            return box;
        }
    }

    public class PropertyCategoryCollection : List<PropertyCategory>
    {
        public PropertyCategory FindCategoryByName(string name) => Find(c => c.Name == name);

        public PropertyCategory FindCategoryByDisplayName(string displayName) => Find(c => c.DisplayName == displayName);

        public DataProperty FindPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName) =>
            FindCategoryByDisplayName(categoryDisplayName)?.Properties.FindPropertyByDisplayName(propertyDisplayName);

        public DataProperty FindPropertyByName(string categoryName, string propertyName) =>
            FindCategoryByName(categoryName)?.Properties.FindPropertyByName(propertyName);
    }

    /// <summary>Internal names of the categories every item carries.</summary>
    public static class PropertyCategoryNames
    {
        public const string Item = "LcOaNode";
    }

    /// <summary>Internal names of the properties every item carries.</summary>
    public static class DataPropertyNames
    {
        public const string ItemName = "LcOaSceneBaseUserName";
    }

    public class PropertyCategory
    {
        public PropertyCategory(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();
    }

    public class DataPropertyCollection : List<DataProperty>
    {
        public DataProperty FindPropertyByName(string name) => Find(p => p.Name == name);

        public DataProperty FindPropertyByDisplayName(string displayName) => Find(p => p.DisplayName == displayName);
    }

    public class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value)
        {
            Name = name;
            DisplayName = displayName;
            Value = value;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }
}
