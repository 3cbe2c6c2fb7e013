// Stands in for Navisworks: the items of a model tree and their properties.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public class ModelItem
    {
        public ModelItem(string displayName, string classDisplayName = null)
        {
            DisplayName = displayName;
            ClassDisplayName = classDisplayName;
        }

        public string DisplayName { get; }
        public string ClassDisplayName { get; }
        public ModelItem Parent { get; private set; }
        public ModelItemCollection Children { get; } = new ModelItemCollection();
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        /// <summary>Set on the root item of a loaded model.</summary>
        public Model Model { get; internal set; }
        public bool HasModel => Model != null;

        public ModelItem AddChild(ModelItem child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }
    }

    public class ModelItemCollection : List<ModelItem>
    {
    }

    public class PropertyCategoryCollection : List<PropertyCategory>
    {
        public PropertyCategory FindCategoryByName(string name) => Find(c => c.Name == name);

        public PropertyCategory FindCategoryByDisplayName(string displayName) => Find(c => c.DisplayName == displayName);

        public DataProperty FindPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName) =>
            FindCategoryByDisplayName(categoryDisplayName)?.Properties.FindPropertyByDisplayName(propertyDisplayName);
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
