/*
 * Captures the color every geometry-bearing part shows in the open model and turns it into
 * Appearance Profiler rules. Run opens a progress bar and calls Capture, which reads each part's
 * current and original color and gives each part a color class. Capture then harvests properties
 * from a sample and lets ProfileInference pick up to six properties greedily. It rebuilds the
 * rules for those properties over the whole model and writes .xml, .csv and .dat files. A single
 * pred array runs through all passes, so each property's rules only count where they improve on
 * the ones before. ExportProfileToDat separately turns an existing profile .xml into a .dat, and
 * ProfileInference sees only strings and class numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;
using Application = Autodesk.Navisworks.Api.Application;
using Color = Autodesk.Navisworks.Api.Color;
using Document = Autodesk.Navisworks.Api.Document;
using Group = Autodesk.Navisworks.Api.GroupItem;
using Layer = Autodesk.Navisworks.Api.GroupItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;
using Rectangle = System.Drawing.Rectangle;
using Selection = Autodesk.Navisworks.Api.Selection;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // ============================================================
    // Color Capture. Reads the color every part already has and writes an
    // Appearance Profiler profile (.xml), with .csv and .dat copies beside it.
    //
    // Works out which properties explain the colors and needs no setup.
    //     Capture Color Profile never colors, uncolors, or moves anything.
    // ============================================================
    internal static class ColorCapture
    {
        /// <summary>
        /// Target sample size: with more parts than this, PickSample takes every (count /
        /// SampleSize)th part, so 30,000 parts give a stride of 5 and 6,000 evenly spaced parts
        /// before the per-color extras.
        /// </summary>
        const int SampleSize = 6000;                       // parts examined
        /// <summary>
        /// Cap per color class, None included, on parts added beyond the strided sample.
        /// </summary>
        const int ExtraPerLook = 150;                      // added parts per look, for the rare ones
        /// <summary>
        /// How many levels Harvest and Resolve climb at most, the part itself counting as the
        /// first.
        /// </summary>
        const int MaxDepth = 16;                           // walk-up bound

        public static void Run(IntPtr owner)
        {
            // Nothing can be read without an open, non-empty document, so the user is told and no
            // progress bar is opened.
            Document doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
            {
                Toast.Show(new ToastMessage { Line1 = "Open a model first.", Kind = ToastKind.Warning }, owner);
                return;
            }

            // EndProgress sits in finally so the bar closes even when Capture throws; Capture
            // signals cancellation by returning null.
            Progress progress = Application.BeginProgress("Capture Color Profile", "Reading part colors");
            Report r;
            try { r = Capture(doc, progress); }
            finally { Application.EndProgress(); }

            if (r == null) { Toast.Show(new ToastMessage { Line1 = "Capture canceled.", Kind = ToastKind.Warning }, owner); return; }
            // Show handles every non-null report, including those where nothing was written.
            Show(r);
        }

        // --- the second tool -----------------------------------------------------
        public static void ExportProfileToDat(IntPtr owner)
        {
            // The file dialog starts in the Profiler folder this host uses, falling back to
            // Documents when that folder doesn't exist yet.
            string folder = ProfilerFolder();
            var pick = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Pick the Appearance Profiler profile to save as .dat",
                Filter = "Appearance Profiler profiles (*.xml)|*.xml",
                InitialDirectory = Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            if (pick.ShowDialog() != true) return;

            string profileName;
            int dropped;
            // The conversion hands back the rules a .dat can hold, the profile's name for the
            // suggested file name, and how many rules it could not carry over.
            List<DatRule> rules = DatExport.FromProfileXml(pick.FileName, out profileName, out dropped);
            if (rules.Count == 0)
            {
                MessageBox.Show("That profile has no By Property rules with Equals or Not Equals, so there is nothing a .dat can hold.",
                    "Profile to .dat", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The same Documents folder Capture writes its copies to, created here so the save
            // dialog can open in it.
            string copyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FENTAREN Color Profiles");
            Directory.CreateDirectory(copyFolder);

            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save the .dat",
                Filter = "Appearance Profiler rules (*.dat)|*.dat",
                InitialDirectory = copyFolder,
                FileName = ProfileFile.SafeName(profileName) + ".dat"
            };
            if (save.ShowDialog() != true) return;
            DatExport.Write(save.FileName, rules);

            string msg = $"Saved {rules.Count} rules to {Path.GetFileName(save.FileName)}.";
            // The extra paragraph and the warning icon appear only when some rules were dropped.
            if (dropped > 0)
                msg += $"\n\n{dropped} rules were left out: By Set rules, and conditions other than Equals and Not Equals, have no .dat form.";
            msg += "\n\nAnyone can load it with Appearance Profiler > Import..., then Apply Profile.";

            // The toast is the quick confirmation; the dialog after it carries the full
            // explanation.
            Toast.Show(new ToastMessage { Line1 = $"Saved {rules.Count} rules to .dat.", Line2 = Path.GetFileName(save.FileName), Kind = ToastKind.Success }, owner);
            MessageBox.Show(msg, "Profile to .dat", MessageBoxButton.OK,
                dropped > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // --- the work ------------------------------------------------------------
        static Report Capture(Document doc, Progress progress)
        {
            // 1. What every leaf's color actually is.
            var leaves = new List<ModelItem>();
            // These lists run in step with leaves: index i means the same part in each, and every
            // later per-part array (cls, pred, values) uses that index too.
            var currentLooks = new List<Look>();
            var sourceLooks = new List<Look>();
            // Set once any part's current look differs from its original, which switches step 2
            // from source colors to overrides.
            bool anyOverrides = false;
            foreach (ModelItem it in doc.Models.RootItemDescendantsAndSelf)
            {
                // Only parts with geometry have a color; group nodes are skipped here but are
                // still reached later as ancestors through Parent.
                if (!it.HasGeometry) continue;
                ModelGeometry g = it.Geometry;
                if (g == null) continue;
                // Permanent values are what the part shows now; original values come from the
                // source model.
                Look current = ToLook(g.PermanentColor, g.PermanentTransparency);
                Look source = ToLook(g.OriginalColor, g.OriginalTransparency);
                leaves.Add(it);
                currentLooks.Add(current);
                sourceLooks.Add(source);
                if (!current.Equals(source)) anyOverrides = true;
                // Every 4096 parts the bar is nudged and cancellation checked; the fraction stays
                // at 0.05 because the total isn't known during this walk.
                if ((leaves.Count & 4095) == 0)
                {
                    progress.Update(0.05);
                    if (progress.IsCanceled) return null;
                }
            }
            // With Parts = 0 the report is answered by Show before any other field is read.
            if (leaves.Count == 0)
                return new Report { Parts = 0, Rules = new List<ProfileRule>(), Looks = new List<Look> { default }, Leftovers = new List<KeyValuePair<int, int>>(), ProfileName = "" };

            // 2. Which colors are being matched against. Current colors when the file has
            //    overrides, where parts without one count as uncolored. Source colors otherwise.
            var looks = new List<Look> { default };
            var lookId = new Dictionary<Look, int>();
            // cls[i] is part i's color class, an index into looks, where 0 (ProfileInference.None)
            // is the default slot meaning uncolored.
            var cls = new int[leaves.Count];
            for (int i = 0; i < leaves.Count; i++)
            {
                // Example: with overrides present, parts A (overridden red), B (untouched) and C
                // (overridden red) give looks [default, red] and cls [1, 0, 1].
                if (anyOverrides && currentLooks[i].Equals(sourceLooks[i])) { cls[i] = ProfileInference.None; continue; }
                Look match = anyOverrides ? currentLooks[i] : sourceLooks[i];
                // Classes are numbered in first-seen order, one per distinct look; lookId never
                // holds the default slot, so a real black opaque part still gets its own class.
                if (!lookId.TryGetValue(match, out int id)) { id = looks.Count; looks.Add(match); lookId[match] = id; }
                cls[i] = id;
            }
            progress.Update(0.15);

            // 3. Which properties could explain that, judged on a sample.
            List<int> sampleIndex = PickSample(cls, looks.Count);
            // Filled by Harvest with every property seen in the sample, so each chosen key can be
            // turned back into a full PropRef in step 4.
            var props = new Dictionary<string, PropRef>(StringComparer.Ordinal);
            // sample[s] and sampleCls[s] describe the same sampled part, the row layout ChooseKeys
            // expects.
            var sample = new List<IDictionary<string, string>>(sampleIndex.Count);
            var sampleCls = new List<int>(sampleIndex.Count);
            for (int s = 0; s < sampleIndex.Count; s++)
            {
                sample.Add(Harvest(leaves[sampleIndex[s]], props));
                sampleCls.Add(cls[sampleIndex[s]]);
                // Progress moves from 0.15 to 0.6 across the sample, checked every 256 parts.
                if ((s & 255) == 0)
                {
                    progress.Update(0.15 + 0.45 * s / sampleIndex.Count);
                    if (progress.IsCanceled) return null;
                }
            }
            progress.Update(0.6);

            // The keys come back in the order they were chosen, and step 4 relies on that order.
            List<string> keys = ProfileInference.ChooseKeys(sample, sampleCls, 6);

            // 4. Each chosen property is read off the whole model, in the order chosen,
            //    and its rules build on the predictions of the earlier ones.
            var pred = new int[leaves.Count];
            var rules = new List<ProfileRule>();
            // Holds Resolve results for one property only, which is why it is cleared before each
            // key; kept across keys it would hand back another property's values.
            var cache = new Dictionary<ModelItem, string>();
            for (int k = 0; k < keys.Count; k++)
            {
                PropRef prop = props[keys[k]];
                cache.Clear();
                // values[i] is the property as part i reads it, or null when neither the part nor
                // an ancestor within MaxDepth has one.
                var values = new string[leaves.Count];
                for (int i = 0; i < leaves.Count; i++)
                {
                    values[i] = Resolve(leaves[i], prop, cache, 0);
                    if ((i & 8191) == 0)
                    {
                        // With 3 keys, halfway through the second gives 0.6 + 0.35 * 1.5 / 3 =
                        // 0.775.
                        progress.Update(0.6 + 0.35 * (k + (double)i / leaves.Count) / keys.Count);
                        if (progress.IsCanceled) return null;
                    }
                }
                // Over the whole model any value with a gain of at least 1 earns a rule and rules
                // cost nothing, unlike the stricter thresholds ChooseKeys used on the sample to
                // choose the key.
                ProfileInference.PassResult pass = ProfileInference.Evaluate(prop.Key, values, cls, pred, 1, 0d);
                // Writing this pass's predictions into pred makes the next key's gains count only
                // improvements; a part matched by a later key's rule takes that later class.
                ProfileInference.Apply(pass, values, pred);
                // Evaluate knows only the key string, so the PropRef is attached here for the
                // writers and the summary.
                foreach (ProfileRule r in pass.Rules) { r.Prop = prop; rules.Add(r); }
            }
            progress.Update(0.97);

            // With no rule there is nothing to write, so no empty profile lands in the Profiler's list.
            if (rules.Count == 0)
                return new Report { Parts = leaves.Count, Colored = cls.Count(c => c != ProfileInference.None), Rules = rules, Looks = looks, Leftovers = ProfileInference.Leftovers(cls, pred) };

            // 5. Write it. The date is in the name, and a number is added when that name is taken.
            string modelName = !string.IsNullOrWhiteSpace(doc.Title) ? doc.Title : Path.GetFileNameWithoutExtension(doc.FileName ?? "");
            if (string.IsNullOrWhiteSpace(modelName)) modelName = "Model";
            // A title that itself ends in an extension loses it here, so a title of Tower.nwd
            // gives Tower.
            modelName = Path.GetFileNameWithoutExtension(modelName);

            string folder = ProfilerFolder();
            string baseName = ProfileFile.SafeName(modelName + " colors " + DateTime.Now.ToString("yyyy-MM-dd"));
            string profileName = baseName;
            // Uniqueness is checked only against the Profiler folder: a taken name gets (2), then
            // (3) appended. Same-named copies in the Documents folder are overwritten.
            for (int n = 2; File.Exists(Path.Combine(folder, profileName + ".xml")); n++)
                profileName = baseName + " (" + n + ")";

            string xml = ProfileFile.BuildXml(profileName, rules, looks);
            Directory.CreateDirectory(folder);
            string written = Path.Combine(folder, profileName + ".xml");
            // UTF8Encoding(true) puts a byte order mark at the start of the file.
            File.WriteAllText(written, xml, new UTF8Encoding(true));

            // The same file, working copies, so sending it on doesn't mean finding where
            // Navisworks keeps it.
            string copyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FENTAREN Color Profiles");
            Directory.CreateDirectory(copyFolder);
            File.WriteAllText(Path.Combine(copyFolder, profileName + ".xml"), xml, new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(copyFolder, profileName + ".csv"), ProfileFile.BuildCsv(rules, looks), new UTF8Encoding(true));

            // And the .dat, which anyone can load with Appearance Profiler > Import...,
            // then Apply Profile.
            string datFile = Path.Combine(copyFolder, profileName + ".dat");
            // Built from the same rules and looks as the .xml, so the .dat describes the same
            // profile.
            DatExport.Write(datFile, DatExport.FromRules(rules, looks));

            // SourceMode is true when no override was found and source colors were matched.
            return new Report
            {
                ProfileName = profileName, ProfilerPath = written, DatPath = datFile, CopyFolder = copyFolder,
                SourceMode = !anyOverrides,
                Parts = leaves.Count, Colored = cls.Count(c => c != ProfileInference.None),
                Correct = ProfileInference.CountCorrectColored(cls, pred),
                FalseColored = ProfileInference.CountFalseColored(cls, pred),
                Rules = rules, Looks = looks, Leftovers = ProfileInference.Leftovers(cls, pred)
            };
        }

        // An evenly strided sample plus up to ExtraPerLook more parts of each color,
        // so rare colors are represented too.
        static List<int> PickSample(int[] cls, int lookCount)
        {
            // A set, so a part already taken by the stride isn't counted again as an extra.
            var chosen = new HashSet<int>();
            // Below SampleSize parts the stride is 1 and every part is sampled.
            int stride = Math.Max(1, cls.Length / SampleSize);
            for (int i = 0; i < cls.Length; i += stride) chosen.Add(i);
            var extra = new int[lookCount];
            for (int i = 0; i < cls.Length; i++)
            {
                int c = cls[i];
                // extra is indexed by class id, so lookCount must exceed every value in cls;
                // extras are taken in model order until a class has ExtraPerLook of them.
                if (extra[c] >= ExtraPerLook) continue;
                if (chosen.Add(i)) extra[c]++;
            }
            // Sorted back into model order so sample rows follow the part order.
            return chosen.OrderBy(i => i).ToList();
        }

        // Every display-string value on the part and its ancestors, keyed by the
        // property's internal names; the nearest value wins.
        static Dictionary<string, string> Harvest(ModelItem item, Dictionary<string, PropRef> props)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            ModelItem node = item;
            // Climbs from the part through at most MaxDepth levels, stopping at the root.
            for (int depth = 0; node != null && depth < MaxDepth; depth++, node = node.Parent)
            {
                foreach (PropertyCategory cat in node.PropertyCategories)
                    foreach (DataProperty p in cat.Properties)
                    {
                        VariantData v = p.Value;
                        // Only values with a display string are kept, and empty strings are
                        // dropped so they never become a rule value.
                        if (v == null || !v.IsDisplayString) continue;
                        string s = v.ToDisplayString();
                        if (s == null || s.Length == 0) continue;
                        string key = PropRef.MakeKey(cat.Name, p.Name);
                        // The part is visited before its ancestors and the first level holding a
                        // key wins, so a part's own value hides its parent's.
                        if (!values.ContainsKey(key))
                        {
                            values[key] = s;
                            // props keeps the display names from the first part that showed the
                            // key.
                            if (!props.ContainsKey(key))
                                props[key] = new PropRef { CategoryName = cat.Name, CategoryDisplay = cat.DisplayName, PropertyName = p.Name, PropertyDisplay = p.DisplayName };
                        }
                    }
            }
            return values;
        }

        // What the property reads as on this part: the part's own value, else the
        // nearest ancestor's. Empty values don't stop the walk.
        static string Resolve(ModelItem node, PropRef prop, Dictionary<ModelItem, string> cache, int depth)
        {
            // Past the root, or MaxDepth levels above the starting part, reads as no value.
            if (node == null || depth >= MaxDepth) return null;
            if (cache.TryGetValue(node, out string cached)) return cached;

            string display = null;
            // Looked up by internal names, matching the key Harvest built.
            DataProperty p = node.PropertyCategories.FindPropertyByName(prop.CategoryName, prop.PropertyName);
            if (p != null && p.Value != null && p.Value.IsDisplayString)
            {
                display = p.Value.ToDisplayString();
                // An empty display string counts as absent so the walk continues upward, as in
                // Harvest.
                if (display.Length == 0) display = null;
            }
            // Because each ancestor's result is cached on the way back, siblings under one parent
            // resolve that parent once.
            string result = display ?? Resolve(node.Parent, prop, cache, depth + 1);
            // Null results are cached too, so a part with no value anywhere up the chain does not
            // walk its ancestors again. A null cut short by MaxDepth is not, since a part nearer
            // that ancestor may still reach a value above the cut.
            if (result != null || node.Parent == null || (cache.TryGetValue(node.Parent, out string up) && up == null)) cache[node] = result;
            return result;
        }

        static Look ToLook(Color c, double transparency)
        {
            // Channels are clamped to 0..1 and scaled to 0..255; transparency becomes a whole
            // percentage, so 0.254 gives 25.
            return new Look(Byte(c.R), Byte(c.G), Byte(c.B), (int)Math.Round(Math.Max(0, Math.Min(1, transparency)) * 100));
        }

        /// <summary>
        /// Math.Round uses banker's rounding, so 0.5 scales to 127.5 and gives 128; out-of-range
        /// input clamps to 0 or 255.
        /// </summary>
        static byte Byte(double v) { return (byte)Math.Round(Math.Max(0, Math.Min(1, v)) * 255); }

        // Named after the host's own install folder, with Navisworks Manage 2026 as the fallback.
        internal static string ProfilerFolder()
        {
            // Fallback folder name, used when the host folder can't be read or doesn't start with
            // Navisworks.
            string year = "Navisworks Manage 2026";
            try
            {
                // The folder holding the Navisworks API assembly names the installed product, and
                // that name becomes the AppData subfolder.
                string dir = Path.GetFileName(Path.GetDirectoryName(typeof(Document).Assembly.Location));
                if (!string.IsNullOrEmpty(dir) && dir.StartsWith("Navisworks", StringComparison.OrdinalIgnoreCase)) year = dir;
            }
            catch { }
            // The result, ApplicationData\Autodesk\<product folder>\AppearanceProfiler, is both
            // where Capture writes profiles and where the export dialog opens.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", year, "AppearanceProfiler");
        }

        // --- the feedback --------------------------------------------------------
        // This result is worth reading, so it's a dialog rather than a toast.
        static void Show(Report r)
        {
            var msg = new StringBuilder();
            if (r.Parts == 0)
            {
                MessageBox.Show("This model has no geometry to read.", "Capture Color Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Either case means no profile was written, so only the reason is shown.
            if (r.Colored == 0 || r.Rules.Count == 0)
            {
                msg.AppendLine(r.Colored == 0
                    ? "No colored parts were found."
                    : "No property explains how this model is colored, so no profile was written.");
                MessageBox.Show(msg.ToString(), "Capture Color Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Colored is nonzero past the check above; 900 correct of 1,000 colored shows 90%.
            double pct = 100.0 * r.Correct / r.Colored;
            msg.AppendLine($"Profile \"{r.ProfileName}\" is in your Appearance Profiler.");
            msg.AppendLine();
            msg.AppendLine(r.SourceMode
                ? "No overrides were found, so this captures the source models' own colors."
                : "Captured the color overrides saved in this file.");
            msg.AppendLine($"{r.Rules.Count} rules recreate {pct:0.#}% of {r.Colored:N0} colored parts ({r.Parts:N0} parts in the model).");

            // One line per property the rules test, with its rule count.
            foreach (var g in r.Rules.GroupBy(x => x.Prop.Label))
                msg.AppendLine($"  {g.Key}: {g.Count()} values");
            if (r.FalseColored > 0)
                msg.AppendLine($"{r.FalseColored:N0} parts would get a color they don't have now.");

            // Leftovers come most parts first, so the five worst-matched colors are listed; kv.Key
            // is a class id into Looks.
            var unexplained = r.Leftovers.Take(5).ToList();
            if (unexplained.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine("Colors the rules don't fully match:");
                foreach (var kv in unexplained) msg.AppendLine($"  {r.Looks[kv.Key]}: {kv.Value:N0} parts");
            }

            msg.AppendLine();
            msg.AppendLine("To share it, send " + Path.GetFileName(r.DatPath) + " from Documents\\FENTAREN Color Profiles. Anyone can load it with Appearance Profiler > Import..., then Apply Profile. The CSV beside it lists every rule.");
            msg.AppendLine("On this computer it's already in the Profiles list (reopen the Profiler if it was open).");
            msg.AppendLine();
            msg.Append("Open that folder now?");

            // Only a Yes opens Explorer on the copy folder; a failure to start it is ignored.
            if (MessageBox.Show(msg.ToString(), "Capture Color Profile", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try { Process.Start("explorer.exe", "\"" + r.CopyFolder + "\""); }
                catch { }
            }
        }

        /// <summary>
        /// What Show needs from one capture. When Parts is 0 or Rules is empty no profile was
        /// written, and ProfileName, the paths, Correct and FalseColored are then left unset.
        /// </summary>
        sealed class Report
        {
            public string ProfileName, ProfilerPath, CopyFolder, DatPath;
            public bool SourceMode;
            /// <summary>
            /// Parts counts geometry-bearing parts, Colored those with a class other than None,
            /// Correct colored parts predicted exactly, FalseColored parts predicted a color other
            /// than their own.
            /// </summary>
            public int Parts, Colored, Correct, FalseColored;
            public List<ProfileRule> Rules;
            public List<Look> Looks;
            /// <summary>
            /// Pairs of (class id, colored parts not matched), most first.
            /// </summary>
            public List<KeyValuePair<int, int>> Leftovers;
        }
    }

    /// <summary>
    /// A part's color as compared for classing: two looks are equal only when all three channels
    /// and the transparency percentage match; default fills looks[0], the None slot.
    /// </summary>
    public struct Look : IEquatable<Look>
    {
        public byte R, G, B;
        public int Transparency;           // a percentage, 0 is opaque
        public Look(byte r, byte g, byte b, int transparency) { R = r; G = g; B = b; Transparency = transparency; }
        public string Hex { get { return "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); } }
        public bool Equals(Look o) { return R == o.R && G == o.G && B == o.B && Transparency == o.Transparency; }
        public override bool Equals(object obj) { return obj is Look o && Equals(o); }
        /// <summary>
        /// Each channel lands in its own byte of the hash and transparency, at most 100 from
        /// ToLook, fits in the lowest byte.
        /// </summary>
        public override int GetHashCode() { return (R << 24) ^ (G << 16) ^ (B << 8) ^ Transparency; }
        /// <summary>
        /// Red at 50% prints #FF0000 50% transparent; opaque looks print only the hex.
        /// </summary>
        public override string ToString() { return Transparency == 0 ? Hex : Hex + " " + Transparency + "% transparent"; }
    }

    /// <summary>
    /// Names one property by the internal category and property names used to find it on parts,
    /// plus display names for labels.
    /// </summary>
    public sealed class PropRef
    {
        public string CategoryName, CategoryDisplay, PropertyName, PropertyDisplay;
        public string Key { get { return MakeKey(CategoryName, PropertyName); } }
        public string Label { get { return CategoryDisplay + " > " + PropertyDisplay; } }
        /// <summary>
        /// The separator lets IsIdentifier split the key at its first occurrence and test only the
        /// property name.
        /// </summary>
        public static string MakeKey(string category, string property) { return category + '\x1F' + property; }
    }

    /// <summary>
    /// One rule: parts whose property reads Value get the look of class Class; Parts is how many
    /// parts carry the value, Gain the net parts it turns right.
    /// </summary>
    public sealed class ProfileRule
    {
        public PropRef Prop;
        public string Value;
        public int Class, Parts, Gain;
    }

    // ============================================================
    // The inference, kept apart from Navisworks: it works on plain values and
    // color classes only.
    // ============================================================
    public static class ProfileInference
    {
        /// <summary>
        /// Class 0, the default slot of every looks list, for parts with no override; pred starts
        /// at it and no rule ever targets it.
        /// </summary>
        public const int None = 0;         // the uncolored class

        // One property's rules and their net worth.
        public sealed class PassResult
        {
            public string Key;
            /// <summary>
            /// Sum of rule gains less costPerRule per rule; ChooseKeys compares passes by it.
            /// </summary>
            public double Score;
            public List<ProfileRule> Rules = new List<ProfileRule>();
        }

        // Each rule is (value, class): which color a part carrying that value gets. Parts
        // the earlier passes already predict right count against a rule that would
        // change them.
        public static PassResult Evaluate(string key, IList<string> values, IList<int> cls, IList<int> pred, int minGain, double costPerRule)
        {
            // Per value and true class, tally counts parts the current predictions get wrong and
            // missed counts parts already right, so a rule's cost is what it would spoil.
            var tally = new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
            var missed = new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
            var parts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < values.Count; i++)
            {
                string v = values[i];
                // Null and empty values make no rule; those parts keep their prediction.
                if (string.IsNullOrEmpty(v)) continue;
                parts[v] = parts.TryGetValue(v, out int p) ? p + 1 : 1;
                Dictionary<int, int> howMany = pred[i] == cls[i] ? Get(missed, v) : Get(tally, v);
                howMany[cls[i]] = howMany.TryGetValue(cls[i], out int n) ? n + 1 : 1;
            }

            var result = new PassResult { Key = key };
            foreach (KeyValuePair<string, int> pv in parts)
            {
                string value = pv.Key;
                tally.TryGetValue(value, out var left);
                missed.TryGetValue(value, out var hit);
                int hitParts = hit == null ? 0 : hit.Values.Sum();
                // A value whose parts are all predicted right already has nothing to gain, so it
                // gets no rule.
                if (left == null) continue;

                // The best net gain; ties go to the lower class.
                int bestClass = -1, bestValue = int.MinValue;
                foreach (KeyValuePair<int, int> cv in left)
                {
                    if (cv.Key == None) continue;                // "coloring it none" explains nothing
                    int hitHere = hit != null && hit.TryGetValue(cv.Key, out int h) ? h : 0;
                    // Wrong parts of class c turn right, right parts of other classes turn wrong.
                    // Value Wall with 10 wrong parts of class 2, 3 wrong of None and 4 right of
                    // class 1: class 2 gains 10 - (4 - 0) = 6.
                    int gain = cv.Value - (hitParts - hitHere);
                    if (gain > bestValue || (gain == bestValue && cv.Key < bestClass)) { bestValue = gain; bestClass = cv.Key; }
                }
                // bestClass stays -1 when only None parts were wrong; a gain below minGain isn't
                // worth a rule.
                if (bestClass < 0 || bestValue < minGain) continue;
                result.Rules.Add(new ProfileRule { Value = value, Class = bestClass, Parts = pv.Value, Gain = bestValue });
            }

            result.Score = result.Rules.Sum(r => r.Gain) - costPerRule * result.Rules.Count;
            // Largest gain first, then value in ordinal order, so output order doesn't depend on
            // dictionary order.
            result.Rules.Sort((a, b) => b.Gain != a.Gain ? b.Gain.CompareTo(a.Gain) : string.CompareOrdinal(a.Value, b.Value));
            return result;
        }

        // The decision a pass made, as predictions the next pass starts from.
        public static void Apply(PassResult pass, IList<string> values, IList<int> pred)
        {
            // Values are unique here because Evaluate makes at most one rule per value.
            var rule = pass.Rules.ToDictionary(r => r.Value, r => r.Class, StringComparer.Ordinal);
            for (int i = 0; i < values.Count; i++)
                if (values[i] != null && rule.TryGetValue(values[i], out int c)) pred[i] = c;
        }

        // Greedy: each pass adds the property whose rules are worth the most after a cost
        // per rule, until none is worth enough or maxPasses is reached. Identifiers and
        // properties present on too few parts are not considered.
        public static List<string> ChooseKeys(IList<IDictionary<string, string>> sample, IList<int> cls, int maxPasses = 6)
        {
            int n = sample.Count;
            var keys = new List<string>();
            if (n == 0) return keys;

            // For n = 6,000 rows: minGain 6, costPerRule 3, minNet 30 and minPresence 30, so a
            // property must appear on 30 sampled parts and a pass must net 30 after costs.
            int minGain = Math.Max(3, (int)(n * 0.001));
            double costPerRule = Math.Max(1.0, n * 0.0005);
            double minNet = Math.Max(minGain, n * 0.005);
            int minPresence = Math.Max(minGain, (int)(n * 0.005));

            var presence = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (IDictionary<string, string> misses in sample)
                foreach (string key in misses.Keys) presence[key] = presence.TryGetValue(key, out int c) ? c + 1 : 1;
            // Candidates are sorted ordinally, and a pass must score strictly higher to replace
            // the best, so ties go to the key first in that order.
            var candidates = presence.Where(kv => kv.Value >= minPresence && !IsIdentifier(kv.Key))
                                     .Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
            var pred = new int[n];                       // None until a pass says otherwise
            var data = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string key in candidates)
            {
                var col = new string[n];
                // Per-part columns, null where absent, let each pass call Evaluate the same way
                // the whole-model step does.
                for (int i = 0; i < n; i++) col[i] = sample[i].TryGetValue(key, out string v) ? v : null;
                data[key] = col;
            }

            for (int p = 0; p < maxPasses; p++)
            {
                PassResult best = null;
                foreach (string key in candidates)
                {
                    if (keys.Contains(key)) continue;
                    PassResult pass = Evaluate(key, data[key], cls, pred, minGain, costPerRule);
                    if (pass.Rules.Count == 0) continue;
                    if (best == null || pass.Score > best.Score) best = pass;
                }
                // Stops early when no key yields a rule or the best net is below minNet.
                if (best == null || best.Score < minNet) break;
                keys.Add(best.Key);
                // Later passes are scored against the predictions this one leaves.
                Apply(best, data[best.Key], pred);
            }
            return keys;
        }

        // Identifiers: a rule over one matches only the model that wrote it.
        static readonly Regex Identifier = new Regex(
            "guid|uniqueid|unique id|^id$|element ?id" +
            "|^lcoanat64attributevalue$|^lcoascenebaseuserguid$", RegexOptions.IgnoreCase);

        public static bool IsIdentifier(string key)
        {
            // Only the property part of the key is tested, so a matching category name excludes
            // nothing; a key without the separator is tested whole. Matching is case-insensitive
            // and by substring, except the anchored names, which must match entirely.
            return Identifier.IsMatch(key.Substring(key.IndexOf('\x1F') + 1));
        }

        public static int CountCorrectColored(IList<int> cls, IList<int> pred)
        {
            int n = 0;
            for (int i = 0; i < cls.Count; i++) if (cls[i] != None && pred[i] == cls[i]) n++;
            return n;
        }

        // Colored the way the file isn't.
        public static int CountFalseColored(IList<int> cls, IList<int> pred)
        {
            int n = 0;
            // Counts uncolored parts a rule colors and colored parts given the wrong look.
            for (int i = 0; i < cls.Count; i++) if (pred[i] != None && pred[i] != cls[i]) n++;
            return n;
        }

        public static List<KeyValuePair<int, int>> Leftovers(IList<int> cls, IList<int> pred)
        {
            var n = new Dictionary<int, int>();
            for (int i = 0; i < cls.Count; i++)
                if (cls[i] != None && pred[i] != cls[i]) n[cls[i]] = n.TryGetValue(cls[i], out int c) ? c + 1 : 1;
            return n.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).ToList();
        }

        static Dictionary<int, int> Get(Dictionary<string, Dictionary<int, int>> d, string k)
        {
            // Get-or-create for the nested tallies.
            if (!d.TryGetValue(k, out var m)) d[k] = m = new Dictionary<int, int>();
            return m;
        }
    }
}
