/*
 * Turns captured property rules and their per-class looks into Appearance Profiler files, and
 * hosts the ribbon commands that reach those tools. ProfileFile writes the two-document profile
 * XML and a CSV summary. Each rule takes its color and transparency from looks at its class index.
 * DatExport builds the profiler's binary .dat, either from those same rules or from a profile XML
 * already on disk, by serializing uninitialized instances of the profiler's own item type whose
 * data a surrogate fills from DatRule objects. ElementIdGrabberPlugin sends every command through
 * Run, which checks the license, dispatches to copying, capture, export, panes or windows, and
 * turns any exception into an error toast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Forms = System.Windows.Forms;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Profile file writer for the Appearance Profiler (PersistedItem V2
    /// serialization).
    ///
    ///   - Root, then TWO documents in one file: SingleFilePersistedItemVersion
    ///     (Version 2) and SingleFilePersistedItemAppearanceProfileV2.
    ///   - Per rule, in this exact order: xsi:type = PropertyRuleV2,
    ///     Transparency, Color (A,R,G,B,ScA,ScR,ScG,ScB), Hidden, Category,
    ///     Property, Value, Condition.
    ///   - Color carries both byte and linear form.
    ///   - UTF-8 declaration + CRLF line endings.
    ///
    /// Looks are per CLASS (palette entries), not per rule.
    /// </summary>
    public static class ProfileFile
    {
        public static string BuildXml(string profileName, IList<ProfileRule> rules, IList<Look> looks)
        {
            // Output collects here as a string; the XML declaration is prepended only after the
            // writer is done.
            StringBuilder sb = new StringBuilder();
            // Indented output puts each element on its own line; whatever line break the writer
            // uses is normalized to CRLF once writing ends.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(true),
                OmitXmlDeclaration = true   // we write the declaration ourselves, exactly once
            };

            // The StringBuilder is read only after both using blocks close, because disposing the
            // XmlWriter flushes its buffered text into sb.
            using (StringWriter sw = new StringWriter(sb, CultureInfo.InvariantCulture))
            using (XmlWriter w = XmlWriter.Create(sw, settings))
            {
                // XML allows a single top element, so Root wraps the version document and the
                // profile document as siblings.
                w.WriteStartElement("Root");

                w.WriteStartElement("SingleFilePersistedItemVersion");
                // Declaring both prefixes on each document keeps xsi in scope for the xsi:type
                // attribute written inside the profile.
                w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteElementString("Version", "2");
                w.WriteEndElement();

                w.WriteStartElement("SingleFilePersistedItemAppearanceProfileV2");
                w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteStartElement("Profile");
                // Rules are written in list order; an empty list still yields an empty Profile
                // element followed by Name.
                foreach (ProfileRule r in rules)
                {
                    // r.Class is a position in looks, so every rule sharing a class gets identical
                    // color and transparency; a class outside the list's range makes the indexer
                    // throw and no XML is returned.
                    Look look = looks[r.Class];
                    w.WriteStartElement("PersistedItemAppearanceProfileRuleV2");
                    // Passing the xsi namespace reuses the prefix declared on the enclosing
                    // document rather than declaring a new one.
                    w.WriteAttributeString("xsi", "type", "http://www.w3.org/2001/XMLSchema-instance",
                        "PersistedItemAppearanceProfilePropertyRuleV2");
                    w.WriteElementString("Transparency", look.Transparency.ToString(CultureInfo.InvariantCulture));
                    w.WriteStartElement("Color");
                    // Alpha is fixed at full opacity in both forms (255 and ScA 1); how
                    // see-through a rule is travels only in Transparency.
                    w.WriteElementString("A", "255");
                    w.WriteElementString("R", look.R.ToString(CultureInfo.InvariantCulture));
                    w.WriteElementString("G", look.G.ToString(CultureInfo.InvariantCulture));
                    w.WriteElementString("B", look.B.ToString(CultureInfo.InvariantCulture));
                    w.WriteElementString("ScA", "1");
                    // The Sc fields hold linear values: R=255 writes 255 and ScR "1", while R=0
                    // writes 0 and "0".
                    w.WriteElementString("ScR", Sc(look.R));
                    w.WriteElementString("ScG", Sc(look.G));
                    w.WriteElementString("ScB", Sc(look.B));
                    w.WriteEndElement(); // Color
                    // Every rule written here is visible.
                    w.WriteElementString("Hidden", "false");
                    // Both attribute and text, matching the format's own examples.
                    w.WriteStartElement("Category");
                    // The Internal attribute holds the internal category name and the element text
                    // holds its display name, so one element carries both.
                    w.WriteAttributeString("Internal", r.Prop.CategoryName);
                    w.WriteString(r.Prop.CategoryDisplay);
                    w.WriteEndElement();
                    w.WriteStartElement("Property");
                    w.WriteAttributeString("Internal", r.Prop.PropertyName);
                    w.WriteString(r.Prop.PropertyDisplay);
                    w.WriteEndElement();
                    w.WriteStartElement("Value");
                    w.WriteStartElement("data");
                    // The value is always typed as a wide string, and XmlWriter escapes characters
                    // such as & or < in it.
                    w.WriteAttributeString("type", "wstring");
                    w.WriteString(r.Value);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    // Every rule written here uses Equal, so it matches only elements whose
                    // property text equals Value.
                    w.WriteElementString("Condition", "Equal");
                    w.WriteEndElement(); // rule
                }
                w.WriteEndElement(); // Profile
                w.WriteElementString("Name", profileName);
                w.WriteEndElement(); // SingleFilePersistedItemAppearanceProfileV2

                w.WriteEndElement(); // Root
            }
            // Normalizing in two steps first folds existing CRLF to LF, so the second step cannot
            // turn "\r\n" into "\r\r\n"; both "a\nb" and "a\r\nb" come out as "a\r\nb".
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n"
                 + sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// One CSV row per rule under a fixed header, with CRLF after every line including the
        /// last, and color looked up by class index as in BuildXml.
        /// </summary>
        public static string BuildCsv(IList<ProfileRule> rules, IList<Look> looks)
        {
            StringBuilder sb = new StringBuilder();
            // Ten columns; Parts, the last, takes r.Parts as it is.
            sb.Append("Rule,Category,Property,Value,Color,R,G,B,Transparency %,Parts\r\n");
            for (int i = 0; i < rules.Count; i++)
            {
                ProfileRule r = rules[i];
                Look look = looks[r.Class];
                // The row number is one-based, so the first rule is row 1; only the category,
                // property and value texts pass through Csv, while the hex string and numbers are
                // appended unquoted.
                sb.Append(i + 1).Append(',').Append(Csv(r.Prop.CategoryDisplay)).Append(',')
                  .Append(Csv(r.Prop.PropertyDisplay)).Append(',').Append(Csv(r.Value)).Append(',')
                  .Append(look.Hex).Append(',').Append(look.R).Append(',').Append(look.G).Append(',')
                  .Append(look.B).Append(',').Append(look.Transparency).Append(',').Append(r.Parts).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The profiler stores linear color; its ScR fields carry that, not sRGB.
        /// </summary>
        public static string Sc(byte c)
        {
            // Casting to float rounds each step to single precision, so G9 below prints exactly
            // enough digits to round-trip that value.
            double x = (float)(c / 255.0);
            // Values at or below the 0.04045 threshold use the straight-line segment: c=10 gives
            // x≈0.0392 and about 0.00304. Above it the power curve applies: c=128 gives x≈0.502
            // and ((0.502+0.055)/1.055)^2.4 ≈ 0.2159.
            double linear = (float)(x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4));
            return linear.ToString("G9", CultureInfo.InvariantCulture);
        }

        public static string SafeName(string name)
        {
            // The set comes from the running platform, so which characters get replaced can differ
            // between systems; '/' is in it everywhere.
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            StringBuilder sb = new StringBuilder();
            // A null name is treated as empty and ends in the fallback below.
            foreach (char c in name ?? "")
            {
                sb.Append(invalid.Contains(c) ? '-' : c);
            }
            // Surrounding whitespace and then trailing dots are stripped, so "A/B. " becomes
            // "A-B".
            string clean = sb.ToString().Trim().TrimEnd('.');
            // A name that empties out, such as null, "" or "...", falls back to "Captured colors".
            return clean.Length == 0 ? "Captured colors" : clean;
        }

        private static string Csv(string s)
        {
            s = s ?? "";
            // A field holding a comma, quote, CR or LF is wrapped in quotes with inner quotes
            // doubled, so say "hi", becomes "say ""hi"","; anything else passes unchanged, and
            // null becomes empty.
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>
    /// One rule as the Appearance Profiler sees it. Color is the CLASS's
    /// color, repeated on each rule.
    /// </summary>
    public sealed class DatRule
    {
        /// <summary>
        /// Category and Property hold whatever names the source supplied: display names from
        /// FromRules, element text from FromProfileXml.
        /// </summary>
        public string Category, Property, Value;
        /// <summary>
        /// NotEqual false means the rule tests for equality; the surrogate writes that as "equals".
        /// </summary>
        public bool NotEqual, Hidden;
        /// <summary>
        /// Color is stored in byte form only; the .dat gets these bytes with no linear counterpart.
        /// </summary>
        public byte R, G, B;
        public int Transparency;
    }

    /// <summary>
    /// Writes the .dat the profiler's own Import button reads: a serialized
    /// generic List of the profiler's item base type, each item written
    /// through a surrogate from a DatRule.
    /// </summary>
    internal static class DatExport
    {
        /// <summary>
        /// The assembly's simple name, used both to find an already loaded copy and to build the
        /// file name to load.
        /// </summary>
        private const string AssemblyName = "Navisworks.AutoAppearance.Plugin";
        private const string ItemType = "Autodesk.Navisworks.AutoAppearancePlugin.ViewModel.PropertyListItem";

        public static void Write(string path, IList<DatRule> rules)
        {
            // Passing true makes GetType throw when the type is absent instead of returning null.
            Type item = ProfilerAssembly().GetType(ItemType, true);
            // The list is typed on the base type, so its element type is the base while each entry
            // is the derived item.
            Type baseType = item.BaseType;

            // The element type is known only at run time, so the generic List is built by
            // reflection and used through the non-generic IList.
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(baseType));
            // Keys are compared by identity, so each uninitialized item maps to its own rule
            // whatever Equals or GetHashCode the item type defines.
            var byReference = new Dictionary<object, DatRule>(new ByReference());
            foreach (DatRule r in rules)
            {
                // GetUninitializedObject runs no constructor and leaves every field at its
                // default; the data that gets written comes from the surrogate, not from these
                // objects.
                object obj = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(item);
                byReference[obj] = r;
                list.Add(obj);
            }

            // The surrogate is registered for the derived item type in every streaming context, so
            // the formatter asks it for the data of each list entry.
            var surrogates = new System.Runtime.Serialization.SurrogateSelector();
            surrogates.AddSurrogate(item,
                new System.Runtime.Serialization.StreamingContext(
                    System.Runtime.Serialization.StreamingContextStates.All), new ItemSurrogate(byReference));
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter
            {
                SurrogateSelector = surrogates
            };
            // File.Create replaces any existing file at path, and the whole list is written as one
            // graph.
            using (FileStream stream = File.Create(path))
            {
                formatter.Serialize(stream, list);
            }
        }

        /// <summary>
        /// Reads a profile file so any profile already on disk can become a
        /// .dat. Element names are matched by local name, past any namespace.
        /// </summary>
        public static List<DatRule> FromProfileXml(string xmlPath, out string name, out int skipped)
        {
            // Load throws on a missing file or malformed XML; nothing is caught here.
            var doc = new XmlDocument();
            doc.Load(xmlPath);

            // The profile name is the Name child of the profile document; without one, the file
            // name minus its extension stands in, so "Pipes.xml" gives "Pipes".
            XmlNode nameNode = doc.SelectSingleNode(
                "//*[local-name()='SingleFilePersistedItemAppearanceProfileV2']/*[local-name()='Name']");
            name = nameNode != null ? nameNode.InnerText : Path.GetFileNameWithoutExtension(xmlPath);

            var rules = new List<DatRule>();
            skipped = 0;
            // Rules are found at any depth by local name, in document order, so the output keeps
            // the file's rule order.
            foreach (XmlElement rule in doc.SelectNodes("//*[local-name()='PersistedItemAppearanceProfileRuleV2']"))
            {
                // Only Equal / NotEqual property rules fit a flat .dat; the rest
                // are dropped and counted.
                string type = rule.GetAttribute("type",
                    "http://www.w3.org/2001/XMLSchema-instance");
                // A missing Condition reads as empty and so fails the check below.
                string condition = Text(rule, "Condition");
                // GetAttribute returns an empty string when xsi:type is absent, which fails
                // EndsWith, so untyped rules are skipped too;
                // "PersistedItemAppearanceProfilePropertyRuleV2" passes.
                if (!type.EndsWith("PropertyRuleV2", StringComparison.Ordinal)
                    || (condition != "Equal" && condition != "NotEqual"))
                {
                    skipped++;
                    continue;
                }
                // Missing or unreadable fields fall back to empty text, false or 0, so a damaged
                // rule still yields a DatRule. Hidden holds only for the exact text "true", and
                // colors come from the byte fields R, G and B, not the linear Sc ones.
                rules.Add(new DatRule
                {
                    Category = Text(rule, "Category"),
                    Property = Text(rule, "Property"),
                    Value = rule.SelectSingleNode("*[local-name()='Value']/*[local-name()='data']")?.InnerText ?? "",
                    NotEqual = condition == "NotEqual",
                    Hidden = Text(rule, "Hidden") == "true",
                    R = Byte(Text(rule, "Color/R")),
                    G = Byte(Text(rule, "Color/G")),
                    B = Byte(Text(rule, "Color/B")),
                    Transparency = int.TryParse(Text(rule, "Transparency"), out int t) ? t : 0
                });
            }
            return rules;
        }

        /// <summary>From the tool's own captured rules.</summary>
        public static List<DatRule> FromRules(IList<ProfileRule> rules, IList<Look> looks)
        {
            // Rules built here always test equality and are never hidden, since those fields keep
            // their defaults; names are the display names, and color and transparency come from
            // the rule's class in looks.
            return rules.Select(r => new DatRule
            {
                Category = r.Prop.CategoryDisplay, Property = r.Prop.PropertyDisplay, Value = r.Value,
                R = looks[r.Class].R, G = looks[r.Class].G, B = looks[r.Class].B,
                Transparency = looks[r.Class].Transparency
            }).ToList();
        }

        /// <summary>
        /// Prefers a profiler assembly already in the current AppDomain, matched by simple name,
        /// and otherwise loads the DLL from disk.
        /// </summary>
        private static System.Reflection.Assembly ProfilerAssembly()
        {
            // LoadFrom makes a second identity if the module is open; reuse it.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == AssemblyName);
            if (loaded != null)
            {
                return loaded;
            }
            // The folder is that of the assembly defining Document, so the profiler DLL is
            // expected next to the Navisworks API.
            return System.Reflection.Assembly.LoadFrom(
                Path.Combine(Path.GetDirectoryName(typeof(Document).Assembly.Location), AssemblyName + ".dll"));
        }

        /// <summary>
        /// Walks a slash-separated path one child element at a time by local name and returns the
        /// last node's text, or "" once a step finds nothing; "Color/R" reads the R child of Color.
        /// </summary>
        private static string Text(XmlElement e, string path)
        {
            XmlNode node = e;
            foreach (string step in path.Split('/'))
            {
                // Each step takes only the first matching child; a null node carries through the
                // remaining steps without throwing.
                node = node?.SelectSingleNode("*[local-name()='" + step + "']");
            }
            return node?.InnerText ?? "";
        }

        private static byte Byte(string s)
        {
            // Out-of-range or non-numeric text becomes 0, so "300", "-1" and "" all give 0.
            return byte.TryParse(s, out byte b) ? b : (byte)0;
        }

        /// <summary>
        /// Supplies each list item's serialized data from the DatRule mapped to it, under the
        /// member names written below.
        /// </summary>
        private sealed class ItemSurrogate : System.Runtime.Serialization.ISerializationSurrogate
        {
            private readonly Dictionary<object, DatRule> _data;
            public ItemSurrogate(Dictionary<object, DatRule> data) { _data = data; }

            public void GetObjectData(object obj, System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
            {
                // Every object added in Write has an entry, so the lookup finds it; any other
                // instance of the item type would throw KeyNotFoundException.
                DatRule r = _data[obj];
                info.AddValue("transparency", r.Transparency);
                info.AddValue("colorR", r.R);
                info.AddValue("colorG", r.G);
                info.AddValue("colorB", r.B);
                info.AddValue("isHidden", r.Hidden);
                // Null strings are written as empty, so the stream never holds a null for these
                // names.
                info.AddValue("category", r.Category ?? "");
                info.AddValue("property", r.Property ?? "");
                // The condition is stored as words, not as the XML's Equal or NotEqual tokens.
                info.AddValue("condition", r.NotEqual ? "does not equal" : "equals");
                info.AddValue("value", r.Value ?? "");
            }

            public object SetObjectData(object obj, System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context, System.Runtime.Serialization.ISurrogateSelector selector)
            {
                // Only writing is supported; reading a .dat through this surrogate throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Compares by identity and uses the identity hash, ignoring any Equals or GetHashCode the
        /// item type overrides.
        /// </summary>
        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }

    /// <summary>
    /// Ribbon: the FENTAREN tab and its commands.
    /// </summary>
    [Plugin("ElementIdGrabber", "ZENDEZA",
        DisplayName = "Copy Element ID",
        ToolTip = "Copy the Revit Element ID of the selection for Revit's Select by ID")]
    [RibbonLayout("ElementIdGrabber.xaml")]
    [RibbonTab("ID_FENTAREN_TAB", DisplayName = "FENTAREN")]
    [Command("ID_FENTAREN_COPY_ELEMENT_ID", DisplayName = "Copy Element ID",
        Shortcut = "Ctrl+Alt+E", ShortcutWindowTypes = "SplitViewer",
        ToolTip = "Copy the Revit Element ID of the selection (Ctrl+Alt+E)",
        ExtendedToolTip = "IDs are de-duplicated and joined with ';', ready to paste into Revit > Manage > Select by ID.")]
    [Command("ID_FENTAREN_COPY_ID_DETAILS", DisplayName = "Copy ID + Details",
        Shortcut = "Ctrl+Shift+Alt+E", ShortcutWindowTypes = "SplitViewer",
        ToolTip = "Copy ID, name and source file for each selected element (Ctrl+Shift+Alt+E)",
        ExtendedToolTip = "One tab-separated line per element: ID, name, source file. Pastes into Excel as three columns.")]
    [Command("ID_FENTAREN_CAPTURE_COLORS", DisplayName = "Capture Color Profile",
        ToolTip = "Turn how this model is colored into an Appearance Profiler profile",
        ExtendedToolTip = "Reads every part's color, finds the property values that explain it (System Abbreviation, Category and so on), and saves a profile plus a .dat anyone can Import into the Appearance Profiler.")]
    [Command(ElementIdGrabberPlugin.ExportDatCommand, DisplayName = "Profile to .dat",
        ToolTip = "Save any Appearance Profiler profile as a .dat to share",
        ExtendedToolTip = "The 2026 Appearance Profiler can import a .dat but not export one. Pick a profile and this writes the .dat its Import... button reads.")]
    [Command("ID_FENTAREN_SECTION_PALETTE", DisplayName = "Section Palette",
        Shortcut = "Ctrl+Alt+X", ShortcutWindowTypes = "SplitViewer",
        ToolTip = "Floating palette with all six section planes and the section box (Ctrl+Alt+X)",
        ExtendedToolTip = "Turn planes on, set their facing, type positions in feet and inches, nudge by a step, box the selection, and save the view, all from one window that stays open.")]
    [Command("ID_FENTAREN_VIEWS_PANE", DisplayName = "Views & Markup",
        Shortcut = "Ctrl+Alt+K", ShortcutWindowTypes = "SplitViewer",
        ToolTip = "Saved viewpoints, comments and markup in one pane (Ctrl+Alt+K)",
        ExtendedToolTip = "New view saves at once and you type the name in place, no Enter needed. Rename, folders, drag to move, update from the current view, comments with status, and the markup tools with color and thickness.")]
    [Command("ID_FENTAREN_SELECTION_TREE", DisplayName = "Selection Tree",
        Shortcut = "Ctrl+Alt+L", ShortcutWindowTypes = "SplitViewer",
        ToolTip = "Selection Tree with expand/collapse all, expand/collapse selected, and a stronger search (Ctrl+Alt+L)",
        ExtendedToolTip = "Standard, Compact, Properties and Sets like the built-in tree, plus right-click Expand all, Collapse all, Expand selected, Collapse selected and Expand to level, and a search box that filters the tree by name, wildcard, regex or Property=value.")]
    [Command("ID_FENTAREN_THEME", DisplayName = "Theme",
        ToolTip = "Dark or Light colors for the FENTAREN panes, or your own",
        ExtendedToolTip = "Pick a preset, then change any color (background, buttons, text, accent and so on). The Views and Section panes and the notices update at once, and the choice is remembered.")]
    [Command("ID_FENTAREN_LICENSE", DisplayName = "License",
        ToolTip = "Trials and license keys for FENTAREN Element ID, Section and Views",
        ExtendedToolTip = "FENTAREN Element ID, FENTAREN Section and FENTAREN Views each have a free 30-day trial, then need a Gumroad license key (or one bundle key for all three). Capture Color Profile and Profile to .dat come free with any of them. A key works on up to 5 computers.")]
    public class ElementIdGrabberPlugin : CommandHandlerPlugin
    {
        // Run and TryShowCommandHelp switch on these strings, so each must equal the id given in
        // the Command or RibbonTab attribute above; only ExportDatCommand is referenced from its
        // attribute, while the others repeat the literal.
        public const string TabId = "ID_FENTAREN_TAB";
        public const string CopyIdCommand = "ID_FENTAREN_COPY_ELEMENT_ID";
        public const string CopyDetailsCommand = "ID_FENTAREN_COPY_ID_DETAILS";
        public const string CaptureColorsCommand = "ID_FENTAREN_CAPTURE_COLORS";
        public const string ExportDatCommand = "ID_FENTAREN_EXPORT_DAT";
        public const string SectionPaletteCommand = "ID_FENTAREN_SECTION_PALETTE";
        public const string ViewsPaneCommand = "ID_FENTAREN_VIEWS_PANE";
        public const string SelectionTreeCommand = "ID_FENTAREN_SELECTION_TREE";
        public const string ThemeCommand = "ID_FENTAREN_THEME";
        public const string LicenseCommand = "ID_FENTAREN_LICENSE";

        // Always returns 0; failures are reported by Run as toasts rather than through the return
        // value.
        public override int ExecuteCommand(string name, params string[] parameters)
        {
            Run(name);
            return 0;
        }

        // One route for every entry point, so a license expiring mid-session
        // is caught at use rather than discovered at startup.
        internal static void Run(string name)
        {
            try
            {
                // A name that matches no case does nothing and shows nothing.
                switch (name)
                {
                    case CopyIdCommand:
                    case CopyDetailsCommand:
                        // Both copy commands need the Element ID piece itself; without it the
                        // locked window opens with null text and a null check.
                        if (!License.Has(Piece.ElementId))
                        {
                            LockedWindow.ShowFor(Piece.ElementId, MainWindow(), null, null);
                            break;
                        }
                        Copy(details: name == CopyDetailsCommand);
                        break;
                    case CaptureColorsCommand:
                    case ExportDatCommand:
                        // These two free tools are unlocked by any one of the
                        // paid tools. Only a machine with none of them sees the
                        // buy window.
                        if (!License.HasAny())
                        {
                            // The free tools show the Element ID locked window with their own
                            // message, and pass License.HasAny itself as the check.
                            LockedWindow.ShowFor(Piece.ElementId, MainWindow(),
                                "Capture Color Profile and Profile to .dat come free with any FENTAREN tool. " +
                                "Start a free trial of one to use them.",
                                License.HasAny);
                            break;
                        }
                        if (name == CaptureColorsCommand)
                        {
                            ColorCapture.Run(MainWindow());
                        }
                        else
                        {
                            ColorCapture.ExportProfileToDat(MainWindow());
                        }
                        break;
                    case SectionPaletteCommand:
                        SectionPane.Toggle();
                        break;
                    case ViewsPaneCommand:
                        ViewsPane.Toggle();
                        break;
                    case SelectionTreeCommand:
                        SelectionTreePane.Toggle();
                        break;
                    case ThemeCommand:
                        ThemeWindow.ShowFor(MainWindow());
                        break;
                    case LicenseCommand:
                        LicenseWindow.ShowFor(MainWindow());
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Each command gets its own title; both copy commands and any unlisted name fall
                // to "Copy Element ID failed.", and the second line carries the exception's
                // message.
                Toast.Show(new ToastMessage
                {
                    Line1 = name == CaptureColorsCommand ? "Capture Color Profile failed."
                          : name == ExportDatCommand ? "Profile to .dat failed."
                          : name == SectionPaletteCommand ? "Section Palette failed."
                          : name == ViewsPaneCommand ? "Views & Markup failed."
                          : name == SelectionTreeCommand ? "Selection Tree failed."
                          : name == ThemeCommand ? "Theme failed."
                          : name == LicenseCommand ? "License failed."
                          : "Copy Element ID failed.",
                    Line2 = ex.Message,
                    Kind = ToastKind.Error
                }, MainWindow());
            }
        }

        // F1 on a command opens that command's article in the guide.
        public override bool TryShowCommandHelp(string name)
        {
            // Commands sharing a tool share an article: both copy commands open the Element ID
            // one, and capture and export open the color one.
            switch (name)
            {
                case CopyIdCommand:
                case CopyDetailsCommand: Help.Open(Help.ElementId); break;
                case CaptureColorsCommand:
                case ExportDatCommand: Help.Open(Help.Color); break;
                case SectionPaletteCommand: Help.Open(Help.Section); break;
                case ViewsPaneCommand: Help.Open(Help.Views); break;
                case SelectionTreeCommand: Help.Open(Help.Tree); break;
                case ThemeCommand: Help.Open(Help.Theme); break;
                case LicenseCommand: Help.Open(Help.License); break;
                // Any other name opens the guide without an anchor.
                default: Help.Open(); break;
            }
            // Always reports the help as shown, since Help.Open swallows its own failures.
            return true;
        }

        public override CommandState CanExecuteCommand(string name)
        {
            // Every command stays enabled; licensing is checked when Run executes it.
            return new CommandState(true);
        }

        private static void Copy(bool details)
        {
            System.IntPtr owner = MainWindow();
            Document doc = Application.ActiveDocument;
            // No document or an empty one counts as no selection, so both end in the same "nothing
            // selected" toast.
            ModelItemCollection selection = doc == null || doc.IsClear ? null : doc.CurrentSelection.SelectedItems;
            if (selection == null || selection.Count == 0)
            {
                Toast.Show(IdFormat.NothingSelected(), owner);
                return;
            }

            // The scan stops at IdResolver.MaxItems; when it stopped early, cap holds a note built
            // from how many were scanned out of how many were selected, otherwise null.
            ScanResult scan = IdResolver.Scan(selection, IdResolver.MaxItems);
            string cap = scan.Capped ? IdFormat.CapNote(scan.Scanned, scan.Selected) : null;

            List<long> ids;
            string text;
            if (details)
            {
                // In details mode the IDs come from the distinct elements, so the count in the
                // message matches the lines copied.
                var elems = IdFormat.DistinctElements(scan.Found);
                ids = elems.Select(r => r.Id).ToList();
                text = IdFormat.BuildDetails(elems);
            }
            else
            {
                // In plain mode the IDs are de-duplicated and joined into a single list for
                // pasting.
                ids = IdFormat.DistinctIds(scan.Found);
                text = IdFormat.BuildIdList(ids);
            }

            // The result message is built before the clipboard is touched, and is replaced only
            // when there were IDs and writing the clipboard failed; with no IDs the clipboard is
            // left untouched.
            ToastMessage message = IdFormat.Result(ids, scan.Found, scan.Missing, cap);
            if (ids.Count > 0 && !ClipboardHelper.TrySetText(text))
            {
                message = new ToastMessage
                {
                    Line1 = "Clipboard is busy. Nothing was copied.",
                    Line2 = "Another app is holding it. Try again.",
                    Kind = ToastKind.Error
                };
            }
            // One toast is shown per copy, owned by the main window handle, which may be zero.
            Toast.Show(message, owner);
        }

        // Handle of the main window, or zero when it cannot be had.
        internal static System.IntPtr MainWindow()
        {
            try
            {
                System.Windows.Forms.IWin32Window gui = Application.Gui.MainWindow;
                return gui == null ? System.IntPtr.Zero : gui.Handle;
            }
            catch { return System.IntPtr.Zero; }
        }
    }
}
