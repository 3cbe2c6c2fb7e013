/*
 * Writes profile rules to a binary .dat in the shape the Appearance Profiler plugin reads, and
 * reads the plugin's XML profiles back into those rules. Write creates instances of the plugin's
 * item type without running any constructor and keys each one, by reference, to its DatRule.
 * BinaryFormatter then serializes the list, and a surrogate writes each item's fields from its
 * DatRule under the plugin's field names. FromProfileXml matches XML elements by local name, so
 * namespace prefixes do not matter. It keeps only property rules whose condition is Equal or
 * NotEqual and counts every other rule as skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>One rule, in the runtime's own shape.</summary>
    public sealed class DatRule
    {
        /// <summary>
        /// Category and Property hold display texts and Value holds the compared text; the
        /// surrogate writes a null in any of them as an empty string.
        /// </summary>
        public string Category, Property, Value;
        /// <summary>
        /// NotEqual picks the written condition "does not equal" over "equals"; Hidden is written
        /// as isHidden.
        /// </summary>
        public bool NotEqual, Hidden;
        public byte R, G, B;
        /// <summary>
        /// No range is enforced here; when read from XML, a missing or non-integer value becomes 0.
        /// </summary>
        public int Transparency;
    }

    /// <summary>
    /// Writes the Profile Files folder's own persistence format: a List of the plugin's
    /// PropertyListItem serialized with BinaryFormatter. Also reads an Appearance Profiler
    /// XML profile into rules for it.
    /// </summary>
    internal static class DatExport
    {
        /// <summary>
        /// These three names must match the plugin's assembly and type full names exactly, or Write
        /// throws when it resolves them.
        /// </summary>
        private const string AssemblyName = "Navisworks.AutoAppearance.Plugin";
        private const string ItemType = "Autodesk.Navisworks.AutoAppearancePlugin.ViewModel.PropertyListItem";
        private const string BaseType = "Autodesk.Navisworks.AutoAppearancePlugin.ViewModel.SelectorListItemVM2";

        /// <summary>The rules, in the .dat's format, through the product's own serializer.</summary>
        public static void Write(string path, IList<DatRule> rules)
        {
            Assembly plugin = ProfilerAssembly();
            Type item = plugin.GetType(ItemType, throwOnError: true);
            // The list is a List of the base type, and the items added to it are of the derived
            // item type; the non-generic IList.Add throws if an item is not assignable to the
            // element type.
            Type listType = plugin.GetType(BaseType, throwOnError: true);

            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(listType));
            // The surrogate looks each item up in this dictionary while Serialize runs, so every
            // item in the list must also be a key here.
            Dictionary<object, DatRule> data = new Dictionary<object, DatRule>(new ByReference());
            foreach (DatRule r in rules)
            {
                // Constructors are skipped and all fields stay at their defaults; the objects
                // exist only to carry their type into the file.
                object o = FormatterServices.GetUninitializedObject(item);
                data[o] = r;
                list.Add(o);
            }

            SurrogateSelector sel = new SurrogateSelector();
            // The items are never constructed; the surrogate writes their fields under the plugin's own type.
            sel.AddSurrogate(item, new StreamingContext(StreamingContextStates.All), new ItemSurrogate(data));
            // The surrogate applies only to the exact item type; the list itself is serialized
            // normally and keeps the plugin's type names.
            BinaryFormatter bf = new BinaryFormatter { SurrogateSelector = sel };
            // File.Create overwrites an existing file, and an exception during Serialize leaves a
            // partly written file behind.
            using (FileStream fs = File.Create(path)) bf.Serialize(fs, list);
        }

        /// <summary>An Appearance Profiler XML profile, read into .dat rules.</summary>
        public static List<DatRule> FromProfileXml(string xmlPath, out string name, out int skipped)
        {
            XmlDocument doc = new XmlDocument();
            // Load throws on a missing file or malformed XML; the exception reaches the caller.
            doc.Load(xmlPath);
            // With no Name element the file name is used, so "C:\p\Pipes.xml" gives "Pipes".
            name = doc.SelectSingleNode("//*[local-name()='SingleFilePersistedItemAppearanceProfileV2']/*[local-name()='Name']")?.InnerText
                ?? Path.GetFileNameWithoutExtension(xmlPath);

            List<DatRule> rules = new List<DatRule>();
            skipped = 0;
            foreach (XmlElement rule in doc.SelectNodes("//*[local-name()='PersistedItemAppearanceProfileRuleV2']").OfType<XmlElement>())
            {
                // GetAttribute returns an empty string when xsi:type is absent, and the EndsWith
                // test then sends that rule to skipped.
                string type = rule.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
                string cond = Text(rule, "Condition");
                // For example, a property rule with the condition "Contains" is counted in skipped
                // and left out of the list.
                if (!type.EndsWith("PropertyRuleV2", StringComparison.Ordinal) || (cond != "Equal" && cond != "NotEqual"))
                {
                    skipped++;
                    continue;
                }

                rules.Add(new DatRule
                {
                    Category = Text(rule, "Category"),
                    Property = Text(rule, "Property"),
                    Value = rule.SelectSingleNode("*[local-name()='Value']/*[local-name()='data']")?.InnerText ?? "",
                    NotEqual = cond == "NotEqual",
                    Hidden = Text(rule, "Hidden") == "true",
                    R = Byte(Text(rule, "Color/R")),
                    G = Byte(Text(rule, "Color/G")),
                    B = Byte(Text(rule, "Color/B")),
                    Transparency = int.TryParse(Text(rule, "Transparency"), out int t) ? t : 0
                });
            }

            return rules;
        }

        /// <summary>A capture, in the .dat's format.</summary>
        public static List<DatRule> FromRules(IList<ProfileRule> rules, IList<Look> looks)
        {
            // Each rule's Class indexes looks, and an out-of-range Class throws; NotEqual and
            // Hidden stay false.
            return rules.Select(r => new DatRule
            {
                Category = r.Prop.CategoryDisplay,
                Property = r.Prop.PropertyDisplay,
                Value = r.Value,
                R = looks[r.Class].R,
                G = looks[r.Class].G,
                B = looks[r.Class].B,
                Transparency = looks[r.Class].Transparency
            }).ToList();
        }

        private static Assembly ProfilerAssembly()
        {
            // Compares the simple assembly name only, so any loaded version matches.
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblyName);
            if (loaded != null)
            {
                return loaded;
            }

            // Not loaded yet: the product's code sits beside its own Document class.
            string dir = Path.GetDirectoryName(typeof(Autodesk.Navisworks.Api.Document).Assembly.Location);
            // LoadFrom throws if the DLL is not in that folder.
            return Assembly.LoadFrom(Path.Combine(dir, AssemblyName + ".dll"));
        }

        /// <summary>
        /// Walks the slash-separated path one child element at a time, matching by local name; for
        /// example, "Color/R" finds Color and then its R. A missing step yields "".
        /// </summary>
        private static string Text(XmlElement e, string path)
        {
            XmlNode n = e;
            foreach (string seg in path.Split('/'))
            {
                n = n?.SelectSingleNode("*[local-name()='" + seg + "']");
            }

            return n?.InnerText ?? "";
        }

        private static byte Byte(string s) => byte.TryParse(s, out byte v) ? v : (byte)0;

        // A PropertyListItem's fields, for serialization only, under the names the plugin writes.
        private sealed class ItemSurrogate : ISerializationSurrogate
        {
            private readonly Dictionary<object, DatRule> _data;

            public ItemSurrogate(Dictionary<object, DatRule> data)
            {
                _data = data;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                // The dictionary indexer throws for an object that Write did not register.
                DatRule r = _data[obj];
                info.AddValue("transparency", r.Transparency);
                info.AddValue("colorR", r.R);
                info.AddValue("colorG", r.G);
                info.AddValue("colorB", r.B);
                info.AddValue("isHidden", r.Hidden);
                info.AddValue("category", r.Category ?? "");
                info.AddValue("property", r.Property ?? "");
                // The condition is written as a phrase, not as the XML profile's Equal or
                // NotEqual.
                info.AddValue("condition", r.NotEqual ? "does not equal" : "equals");
                info.AddValue("value", r.Value ?? "");
            }

            /// <summary>
            /// Reading through this surrogate is not supported; it only writes.
            /// </summary>
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) => throw new NotSupportedException();
        }

        // Two distinct items can be value-equal; the surrogate must still answer each its own record.
        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
