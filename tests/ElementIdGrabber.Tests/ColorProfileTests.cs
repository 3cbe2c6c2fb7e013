/*
 * Tests the colour-profile capture and export on in-memory models. The first test reaches the
 * non-public ColorCapture.Capture by reflection on a pipe model whose colour follows a property
 * one level above the coloured parts. It then checks the report's fields, the profile XML and the
 * .dat file with its .csv and .xml siblings. Other tests build a profile with
 * ProfileFile.BuildXml, turn it into DatRule entries with DatExport, and read the binary .dat back
 * through a serialization surrogate to see the entries as written. ProfileInference is tested on
 * hand-made samples, from choosing the key that explains the colours down to counting false
 * colours and leftovers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class ColorProfileTests
    {
        /// <summary>
        /// Channels run from 0 to 1; the first test expects Red to come out as 255, 0, 0 in the
        /// profile XML.
        /// </summary>
        private static readonly Color Red = new Color(1, 0, 0), Blue = new Color(0, 0, 1), Gray = new Color(0.5, 0.5, 0.5);

        /// <summary>
        /// Gives the leaf geometry in the given colour with no transparency. Properties are grouped
        /// by category, and each category and property gets an internal name of Lc plus its shown
        /// name, so ("Item", "System", v) becomes LcItem/LcSystem shown as Item/System.
        /// </summary>
        private static ModelItem Part(string name, Color color, params (string Category, string Property, string Value)[] values)
        {
            var item = new ModelItem(name) { Geometry = new ModelGeometry(color, 0) };
            foreach (var group in values.GroupBy(v => v.Category))
            {
                var cat = new PropertyCategory("Lc" + group.Key, group.Key);
                foreach (var v in group)
                    cat.Properties.Add(new DataProperty("Lc" + v.Property, v.Property, VariantData.FromDisplayString(v.Value)));
                item.PropertyCategories.Add(cat);
            }
            return item;
        }

        /// <summary>Pipes coloured by their system, whose value sits on the run above them.</summary>
        private static Document PipeModel()
        {
            // The 30 runs cycle through Supply, Return and Vent (run % 3), so each system gets 10
            // runs and 40 pipes, 120 in all. The system value sits only on the run, so Capture
            // must relate each pipe's colour to a property of its parent. Size alternates between
            // 2in and 4in, and GUID is fresh for every pipe, so neither follows the colour.
            var root = new ModelItem("Plant.nwd");
            var doc = new Document { Title = "Plant.nwd" };
            doc.Models.Add(new Model(@"C:\Models\Plant.nwd", root));
            string[] systems = { "Supply", "Return", "Vent" };
            Color[] colors = { Red, Blue, Gray };
            for (int run = 0; run < 30; run++)
            {
                int s = run % 3;
                var parent = root.AddChild(Part("Run " + run, null, ("Item", "System", systems[s])));
                // Part always attaches geometry; clearing it leaves the run uncoloured, so the
                // report's Correct count of 120 is exactly the pipes.
                parent.Geometry = null;
                for (int i = 0; i < 4; i++)
                    parent.AddChild(Part("Pipe", colors[s], ("Item", "Size", (i % 2 == 0 ? "2in" : "4in")),
                        ("Element", "GUID", Guid.NewGuid().ToString())));
            }
            return doc;
        }

        /// <summary>
        /// Reads a public instance field by name; each value comes back as object and is either
        /// cast or compared boxed.
        /// </summary>
        private static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Capture is non-public and static, so it is found and invoked by reflection. It returns
        /// the report object, or null when the Progress was cancelled, as the second test checks.
        /// </summary>
        private static object Capture(Document doc, Progress progress) =>
            typeof(ColorCapture).GetMethod("Capture", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { doc, progress });

        [Fact]
        public void CaptureFindsTheExplainingPropertyAndWritesTheThreeFiles()
        {
            object report = Capture(PipeModel(), new Progress("Capture Color Profile", ""));

            var rules = (List<ProfileRule>)Field(report, "Rules");
            // Expects one rule per system value, all on the same Item > System property, with all
            // 120 pipes predicted right and none given a wrong colour.
            Assert.Equal(new[] { "Return", "Supply", "Vent" }, rules.Select(r => r.Value).OrderBy(v => v));
            Assert.All(rules, r => Assert.Equal("Item > System", r.Prop.Label));
            Assert.Equal(120, Field(report, "Correct"));
            Assert.Equal(0, Field(report, "FalseColored"));

            string xmlPath = (string)Field(report, "ProfilerPath"), datPath = (string)Field(report, "DatPath");
            // The finally block deletes the profile XML and the .xml, .csv and .dat files, derived
            // from datPath by changing the extension, even when an assertion fails.
            try
            {
                Assert.StartsWith(ColorCapture.ProfilerFolder(), xmlPath);
                var xml = XDocument.Load(xmlPath);
                var supply = xml.Descendants("PersistedItemAppearanceProfileRuleV2").ToList();
                Assert.Equal(3, supply.Count);
                // Supply is run 0's system and run 0 uses Red, so its rule carries 255, 0, 0. The
                // Category element holds the shown name, with the internal LcItem name as an
                // attribute, just as Part built it.
                var rule = supply.Single(e => e.Element("Value").Element("data").Value == "Supply");
                Assert.Equal("Item", rule.Element("Category").Value);
                Assert.Equal("LcItem", rule.Element("Category").Attribute("Internal").Value);
                Assert.Equal("System", rule.Element("Property").Value);
                Assert.Equal(new[] { "255", "0", "0" }, new[] { "R", "G", "B" }.Select(c => rule.Element("Color").Element(c).Value));
                Assert.True(File.Exists(Path.ChangeExtension(datPath, ".csv")));
                Assert.True(File.Exists(Path.ChangeExtension(datPath, ".xml")));
                Assert.True(new FileInfo(datPath).Length > 0);
            }
            finally
            {
                File.Delete(xmlPath);
                foreach (string ext in new[] { ".xml", ".csv", ".dat" }) File.Delete(Path.ChangeExtension(datPath, ext));
            }
        }

        [Fact]
        public void CaptureWithNoExplainingPropertyWritesNothingAndCancelStops()
        {
            // Twenty parts alternate between Red and Blue and carry no properties at all, so no
            // property can explain the colours.
            var root = new ModelItem("Odd.nwd");
            var doc = new Document { Title = "Odd" };
            doc.Models.Add(new Model("Odd.nwd", root));
            for (int i = 0; i < 20; i++) root.AddChild(Part("Part " + i, i % 2 == 0 ? Red : Blue));
            string folder = ColorCapture.ProfilerFolder();
            // Comparing the folder's file count before and after shows that Capture wrote no file
            // when it found no rules.
            int before = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;

            object report = Capture(doc, new Progress("", ""));

            Assert.Empty((List<ProfileRule>)Field(report, "Rules"));
            Assert.Null(Field(report, "ProfilerPath"));
            Assert.Equal(before, Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0);

            // A Progress cancelled before the call makes Capture return null, even on the pipe
            // model that does yield rules.
            var canceled = new Progress("", "");
            canceled.Cancel();
            Assert.Null(Capture(PipeModel(), canceled));
        }

        /// <summary>Reads each PropertyListItem's entries back as the surrogate wrote them.</summary>
        private sealed class Reader : ISerializationSurrogate
        {
            /// <summary>
            /// Keyed by the deserialized object itself: SetObjectData returns obj unchanged, so
            /// that same instance ends up in the list and can be looked up.
            /// </summary>
            public readonly Dictionary<object, Dictionary<string, object>> Items = new Dictionary<object, Dictionary<string, object>>();

            /// <summary>
            /// Only reading is needed; serializing through this surrogate throws.
            /// </summary>
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context) => throw new NotSupportedException();

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                var entries = new Dictionary<string, object>();
                // Copies every name/value pair stored for the object, so the test can look entries
                // up by the key names written to the file.
                for (var e = info.GetEnumerator(); e.MoveNext();) entries[e.Name] = e.Value;
                Items[obj] = entries;
                return obj;
            }
        }

        [Fact]
        public void ProfileToDatWritesTheRulesTheProfilerImports()
        {
            var prop = new PropRef { CategoryName = "LcItem", CategoryDisplay = "Item", PropertyName = "LcSystem", PropertyDisplay = "System" };
            // Rules pick a look by Class: class 1 takes the opaque red look, class 2 the blue one
            // with transparency 40, and index 0 is never referenced.
            var looks = new List<Look> { default, new Look(255, 0, 0, 0), new Look(0, 0, 255, 40) };
            var rules = new List<ProfileRule>
            {
                new ProfileRule { Prop = prop, Value = "Supply", Class = 1 },
                new ProfileRule { Prop = prop, Value = "Return", Class = 2 },
            };
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string xmlPath = Path.Combine(dir, "Plant.xml"), datPath = Path.Combine(dir, "Plant.dat");
            File.WriteAllText(xmlPath, ProfileFile.BuildXml("Plant colors", rules, looks));

            // The rules are read back from the saved XML rather than passed on directly. name is
            // expected to be the profile's name, and dropped counts the rules that were not kept.
            List<DatRule> dat = DatExport.FromProfileXml(xmlPath, out string name, out int dropped);
            DatExport.Write(datPath, dat);

            Assert.Equal("Plant colors", name);
            Assert.Equal(0, dropped);
            // With throwOnError true, the test fails at once if the assembly defining
            // PropertyListItem cannot be loaded.
            Type itemType = Type.GetType("Autodesk.Navisworks.AutoAppearancePlugin.ViewModel.PropertyListItem, Navisworks.AutoAppearance.Plugin", true);
            var reader = new Reader();
            var selector = new SurrogateSelector();
            selector.AddSurrogate(itemType, new StreamingContext(StreamingContextStates.All), reader);
            IList list;
            // BinaryFormatter rebuilds the list and hands each PropertyListItem to Reader, which
            // records its entries.
            using (var fs = File.OpenRead(datPath)) list = (IList)new BinaryFormatter { SurrogateSelector = selector }.Deserialize(fs);
            Assert.Equal(2, list.Count);
            // The second entry is the Return rule. Class 2 gives blue 0, 0, 255 as bytes,
            // transparency 40 as an int, isHidden false and the condition equals.
            var second = reader.Items[list[1]];
            Assert.Equal("Item", second["category"]);
            Assert.Equal("System", second["property"]);
            Assert.Equal("Return", second["value"]);
            Assert.Equal("equals", second["condition"]);
            Assert.Equal(new object[] { (byte)0, (byte)0, (byte)255, 40, false },
                new[] { "colorR", "colorG", "colorB", "transparency", "isHidden" }.Select(k => second[k]));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FromProfileXmlDropsBySetRulesAndOtherConditions()
        {
            const string xsi = "http://www.w3.org/2001/XMLSchema-instance";
            // Every rule is Hidden, with category Item and property Layer; only the xsi:type, the
            // Condition and the value differ.
            Func<string, string, string, XElement> rule = (type, cond, value) => new XElement("PersistedItemAppearanceProfileRuleV2",
                new XAttribute(XNamespace.Get(xsi) + "type", type),
                new XElement("Hidden", "true"), new XElement("Category", "Item"), new XElement("Property", "Layer"),
                new XElement("Value", new XElement("data", value)), new XElement("Condition", cond));
            string path = Path.GetTempFileName();
            // Of the four rules, NotEqual 0 and Equal 1 are property rules and are kept, while the
            // set rule and the Contains rule are dropped, so dropped is 2. The profile has no
            // name, so the file name without extension is expected instead.
            new XDocument(new XElement("Root", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XElement("Profile",
                rule("PersistedItemAppearanceProfilePropertyRuleV2", "NotEqual", "0"),
                rule("PersistedItemAppearanceProfileSetRuleV2", "Equal", "Set A"),
                rule("PersistedItemAppearanceProfilePropertyRuleV2", "Contains", "A"),
                rule("PersistedItemAppearanceProfilePropertyRuleV2", "Equal", "1")))).Save(path);

            List<DatRule> rules = DatExport.FromProfileXml(path, out string name, out int dropped);

            Assert.Equal(Path.GetFileNameWithoutExtension(path), name);
            Assert.Equal(2, dropped);
            Assert.Equal(new[] { "0", "1" }, rules.Select(r => r.Value));
            // The first kept rule keeps both its NotEqual condition and its Hidden flag.
            Assert.True(rules[0].NotEqual && rules[0].Hidden);
            Assert.False(rules[1].NotEqual);
            File.Delete(path);
        }

        [Fact]
        public void InferencePrefersTheExplainingPropertyAndSkipsIdentifiers()
        {
            // The 40 samples alternate between class 1 and class 2. System matches the class
            // exactly, and Layer is swapped on every fourth sample, so it agrees 30 times in 40.
            // GUID is unique per sample, Element Id also matches the class exactly, and the last
            // sample gets class None.
            var sample = new List<IDictionary<string, string>>();
            var cls = new List<int>();
            for (int i = 0; i < 40; i++)
            {
                int c = i % 2 + 1;
                sample.Add(new Dictionary<string, string>
                {
                    { PropRef.MakeKey("Item", "System"), c == 1 ? "Supply" : "Return" },
                    // Agrees with the colour on 3 parts in 4.
                    { PropRef.MakeKey("Item", "Layer"), i % 4 == 3 ? (c == 1 ? "B" : "A") : (c == 1 ? "A" : "B") },
                    { PropRef.MakeKey("Item", "GUID"), "g" + i },
                    { PropRef.MakeKey("Element", "Element Id"), c == 1 ? "1" : "2" },
                });
                cls.Add(i == 39 ? ProfileInference.None : c);
            }

            // Only System is chosen. Element Id is left out although it fits the class as well as
            // System, being an identifier, as the next assert shows.
            Assert.Equal(new[] { PropRef.MakeKey("Item", "System") }, ProfileInference.ChooseKeys(sample, cls));
            Assert.True(ProfileInference.IsIdentifier(PropRef.MakeKey("Element", "Element Id")));
            // Under a category named Element ID, the property Category is expected not to count as
            // an identifier.
            Assert.False(ProfileInference.IsIdentifier(PropRef.MakeKey("Element ID", "Category")));

            // Supply is seen twice with class 1, so it maps to 1. Return is seen with classes 2, 2
            // and 1, so the majority 2 wins and index 4 is predicted 2. The null value at index 5
            // leaves its prediction at 0.
            var values = new[] { "Supply", "Supply", "Return", "Return", "Return", null };
            var classes = new[] { 1, 1, 2, 2, 1, 3 };
            var pred = new int[6];
            ProfileInference.PassResult pass = ProfileInference.Evaluate("k", values, classes, pred, 1, 0);
            ProfileInference.Apply(pass, values, pred);
            Assert.Equal(new[] { 1, 1, 2, 2, 2, 0 }, pred);
            // Only index 4 counts as false coloured (class 1, predicted 2); index 5, predicted 0,
            // does not.
            Assert.Equal(1, ProfileInference.CountFalseColored(classes, pred));
            // Pairs each class with how many of its items were not predicted as it: one of class 1
            // at index 4 and one of class 3 at index 5.
            Assert.Equal(new[] { new KeyValuePair<int, int>(1, 1), new KeyValuePair<int, int>(3, 1) }, ProfileInference.Leftovers(classes, pred));
        }

        [Fact]
        public void BuildXmlWritesByteAndLinearColour()
        {
            var prop = new PropRef { CategoryName = "c", CategoryDisplay = "C", PropertyName = "p", PropertyDisplay = "P" };
            string xml = ProfileFile.BuildXml("X", new[] { new ProfileRule { Prop = prop, Value = "v", Class = 1 } },
                new[] { default(Look), new Look(128, 10, 255, 25) });

            // The Sc values are the sRGB channels made linear. 128/255 ≈ 0.502 gives ((0.502 +
            // 0.055) / 1.055)^2.4 ≈ 0.2159, while 10/255 ≈ 0.0392 lies below 0.04045 and is
            // divided by 12.92, giving 0.00304.
            XElement color = XDocument.Parse(xml).Descendants("Color").Single();
            Assert.Equal(new[] { "255", "128", "10", "255", "1", "0.215860531", "0.00303526991", "1" },
                new[] { "A", "R", "G", "B", "ScA", "ScR", "ScG", "ScB" }.Select(c => color.Element(c).Value));
            // Transparency 25 is written unchanged.
            Assert.Equal("25", XDocument.Parse(xml).Descendants("Transparency").Single().Value);
        }
    }
}
