using Autodesk.Navisworks.Api;

namespace FENTAREN.Navisworks.ElementIdGrabber {

    /// <summary>What the ID Grabber found under one selection.</summary>
    internal sealed class ScanResult {
        public readonly System.Collections.Generic.List<FoundId> Found = new System.Collections.Generic.List<FoundId>();
        /// <summary>
        /// Missing counts only examined items. Items past the cap are in neither Found nor Missing.
        /// </summary>
        public int Missing;     // items examined that carried no id
        public int Scanned;     // how many were actually examined
        public int Selected;    // how many items the selection held
        /// <summary>True when the selection was larger than the scan cap —
        /// only the first <see cref="IdResolver.MaxItems"/> in selection
        /// order were checked.</summary>
        public bool Capped { get { return Scanned < Selected; } }
    }

    /// <summary>
    /// Model item -> the Revit ID the item or its nearest ancestor carries.
    ///
    /// Tried in order on each level: the Element ID category (matched on its
    /// internal name as well as its display name), then the Element/Id
    /// property, then an id written into the display name as <c>[123]</c>.
    /// </summary>
    internal static class IdResolver {
        /// <summary>
        /// This is the cap callers pass in. Scan itself uses whatever limit it is given.
        /// </summary>
        public const int MaxItems = 5000;

        // Internal name of the category these exports carry the id under.
        private const string RevitIdCategory = "LcRevitId";
        private const string RevitIdCategoryDisplay = "Element ID";
        private const string RevitIdProperty = "LcOaNat64AttributeValue";
        private const string RevitIdPropertyDisplay = "Value";

        private const string ElementCategoryDisplay = "Element";
        private const string ElementIdPropertyDisplay = "Id";

        /// <summary>
        /// Resolve up to <paramref name="maxItems"/> items, in selection order,
        /// keeping the first id each one yields. Items past the cap are not
        /// examined at all, so a huge pick stays quick.
        /// </summary>
        public static ScanResult Scan(ModelItemCollection selection, int maxItems) {
            // Selected is read from Count before the loop, so Capped compares the full selection
            // with what was actually examined.
            ScanResult result = new ScanResult { Selected = selection.Count };
            foreach (ModelItem item in selection) {
                // The check comes before the increment, so exactly maxItems items are examined. A
                // limit of 0 examines none.
                if (result.Scanned >= maxItems)
                    break;
                result.Scanned++;
                FoundId f = Resolve(item);
                if (f != null) {
                    result.Found.Add(f);
                } else {
                    result.Missing++;
                }
            }
            return result;
        }

        /// <summary>The Revit ID for one item, or null when neither property nor name yields one.</summary>
        public static FoundId Resolve(ModelItem item) {
            // The walk goes from the item up through its parents, and the first level that yields
            // any id wins. A nearer id therefore shadows one on an ancestor.
            for (ModelItem node = item; node != null; node = node.Parent) {
                long id;
                if (TryFromRevitIdCategory(node, out id) ||
                    TryFromElementCategory(node, out id) ||
                    IdFormat.TryParseIdFromName(node.DisplayName, out id))
                    return new FoundId {
                        Id = id,
                        Name = string.IsNullOrEmpty(node.DisplayName) ? node.ClassDisplayName : node.DisplayName,
                        SourceFile = SourceFileOf(node)
                    };
            }
            return null;
        }

        private static bool TryFromRevitIdCategory(ModelItem node, out long id) {
            id = 0;
            // The internal name is tried first and the display name only if that fails.
            PropertyCategory category = node.PropertyCategories.FindCategoryByName(RevitIdCategory)
                ?? node.PropertyCategories.FindCategoryByDisplayName(RevitIdCategoryDisplay);
            if (category == null)
                return false;
            DataProperty property = category.Properties.FindPropertyByName(RevitIdProperty)
                ?? category.Properties.FindPropertyByDisplayName(RevitIdPropertyDisplay);
            return property != null && TryReadId(property.Value, out id);
        }

        private static bool TryFromElementCategory(ModelItem node, out long id) {
            id = 0;
            // This category and property are found by display name only.
            DataProperty property = node.PropertyCategories.FindPropertyByDisplayName(ElementCategoryDisplay, ElementIdPropertyDisplay);
            return property != null && TryReadId(property.Value, out id);
        }

        private static bool TryReadId(VariantData value, out long id) {
            id = 0;
            if (value == null || value.IsNone)
                return false;
            // An unsigned value above long.MaxValue cannot fit in a long, so it is rejected rather
            // than cast to a negative number.
            if (value.IsNat64) {
                ulong n64 = value.ToNat64();
                if (n64 == 0 || n64 > long.MaxValue)
                    return false;
                id = (long)n64;
                return true;
            }
            if (value.IsInt64) {
                id = value.ToInt64();
                return id > 0;
            }
            if (value.IsInt32) {
                id = value.ToInt32();
                return id > 0;
            }
            if (value.IsNat32) {
                // Every unsigned 32-bit value fits in a long, so only zero is rejected here.
                id = value.ToNat32();
                return id > 0;
            }
            // String values follow the same digits-only, positive rule as ids read from names.
            if (value.IsDisplayString)
                return IdFormat.TryParseId(value.ToDisplayString(), out id);
            return value.IsIdentifierString && IdFormat.TryParseId(value.ToIdentifierString(), out id);
        }

        /// <summary>
        /// The model file an item came from, trimmed for display: a path the
        /// toast shows in full runs off the edge of the pill and hides the
        /// warning stacked under it. The nearest ancestor that is a model root
        /// gives its model's file name (or its own name); failing that, the
        /// top-most item's name.
        /// </summary>
        private static string SourceFileOf(ModelItem node) {
            ModelItem lastNamed = node;
            // The search starts at the node itself. The first item that has a model ends it, using
            // the model's file name and falling back to that item's own name.
            for (ModelItem p = node; p != null; p = p.Parent) {
                if (p.HasModel) {
                    Model m = p.Model;
                    return IdFormat.FileNameOnly(m != null ? m.SourceFileName : null)
                        ?? IdFormat.FileNameOnly(p.DisplayName);
                }
                // If no item has a model, lastNamed ends on the top-most ancestor.
                lastNamed = p;
            }
            return IdFormat.FileNameOnly(lastNamed.DisplayName);
        }
    }
}
