using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Plugins;
using WinFormsView = System.Windows.Forms.View;
using DColor = System.Drawing.Color;
using DPoint = System.Drawing.Point;
using DRectangle = System.Drawing.Rectangle;
using DSize = System.Drawing.Size;
using DPen = System.Drawing.Pen;
using WColor = System.Windows.Media.Color;
using WBrush = System.Windows.Media.SolidColorBrush;
using WPath = System.Windows.Shapes.Path;
using WRectangle = System.Windows.Shapes.Rectangle;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // Native Navisworks saved views, as a tab of their own.
    // Move / copy / paste / duplicate go through Document.SavedViewpoints.
    internal sealed partial class ViewsPanel : System.Windows.Controls.UserControl, IDisposable
    {
        private static readonly System.Windows.Media.FontFamily Icons =
            new System.Windows.Media.FontFamily("Segoe MDL2 Assets");

        // The folder that new things land in. Selecting a saved view inside a folder still
        // puts the new view in that folder. A selected animation is the one exception,
        // because animations don't hold other things: then the new item goes beside it
        // rather than inside it.
        private GroupItem ContainerFolder(Document doc)
        {
            // Climbs out of nested animations. An animation with no parent falls back to the root.
            var item = TargetFolder(doc);
            while (item is SavedViewpointAnimation && item.Parent != null)
                item = item.Parent;
            return item is SavedViewpointAnimation ? doc.SavedViewpoints.RootItem : item;
        }

        private void AddAnimation()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) { Status("Open a model first."); return; }

            // Created empty, in the folder that's in play: the views it plays are added
            // afterwards.
            var folder = ContainerFolder(doc);
            var anim = new SavedViewpointAnimation { DisplayName = ViewNaming.Next("Animation {n}", AllNames(doc.SavedViewpoints.RootItem)) };
            doc.SavedViewpoints.AddCopy(folder, anim);
            // Selection and rename use the item read back from the document as the folder's last
            // child, not the anim object built above.
            var created = LastChild(doc, folder);
            // An empty folder gives null, and then nothing is selected or rebuilt.
            if (created == null) return;

            _selected = created.Guid;
            // The root is never put in the expanded set. Other folders are opened so the new row
            // shows.
            if (folder.Guid != doc.SavedViewpoints.RootItem.Guid) _expanded.Add(folder.Guid);
            Rebuild();
            Status("Added \"" + created.DisplayName + "\". " +
                "Drag views onto it, or select it and click New view, to add frames.");
            var row = Find(created.Guid);
            if (row != null) BeginRename(row);
        }

        // A cut stops an animation's transition at that point: the camera jumps there and
        // then carries on. A cut goes after the selected view; with the animation itself
        // selected, it goes on the end.
        private void AddCut()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            var sel = Resolve(_selected);
            var animation = AnimationFor(sel);
            if (doc == null || animation == null)
            {
                Status("Select an animation, or a view inside one, then Add Cut."); return;
            }

            var cut = new SavedViewpointAnimationCut { DisplayName = "Cut" };
            int at = sel is SavedViewpointAnimation ? animation.Children.Count : animation.Children.IndexOfGuid(sel.Guid) + 1;
            doc.SavedViewpoints.InsertCopy(animation, at, cut);
            // Looked up again after the insert. The new cut is read at index at, and when that
            // index is out of range nothing gets selected.
            var live = Resolve(animation.Guid) as GroupItem;
            var added = live != null && at < live.Children.Count ? live.Children[at] : null;

            _expanded.Add(animation.Guid);
            if (added != null) _selected = added.Guid;
            Rebuild();
            Status("Added a cut to \"" + animation.DisplayName + "\": the animation jumps instead of " +
                "moving smoothly at that point.");
        }

        private static SavedItem LastChild(Document doc, GroupItem folder)
        {
            var live = folder.Guid == doc.SavedViewpoints.RootItem.Guid
                ? (GroupItem)doc.SavedViewpoints.RootItem
                : Resolve(folder.Guid) as GroupItem ?? doc.SavedViewpoints.RootItem;
            return live.Children.Count == 0 ? null : live.Children[live.Children.Count - 1];
        }

        // Sorts the folder that's in play and the folders under it. Animations keep their
        // order, because their frames play in sequence.
        private void SortViews(SavedItem on)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear) return;

            // No selection sorts the root. A view sorts the folder it sits in, and a top-level
            // view sorts the root.
            var folder = on == null
                ? doc.SavedViewpoints.RootItem
                : (on as GroupItem ?? on.Parent) ?? doc.SavedViewpoints.RootItem;
            if (folder is SavedViewpointAnimation)
            {
                Status("Animations keep their order: their frames play in sequence."); return;
            }

            // Guid.Empty stands for the root inside SortFolder.
            int n = SortFolder(doc, folder.Guid == doc.SavedViewpoints.RootItem.Guid ? Guid.Empty : folder.Guid);
            Rebuild();
            Status(n == 0 ? "Already in order."
                : "Sorted (" + n + " move" + (n == 1 ? "" : "s") + "). Ctrl+Z in Navisworks undoes it a move at a time.");
        }

        // Every move goes through the document, one at a time, so the whole reorder is one undo
        // per item.
        private int SortFolder(Document doc, Guid folderGuid)
        {
            GroupItem Live()
            {
                // Resolved by guid on every call, so each read sees the folder after the latest
                // move.
                return folderGuid == Guid.Empty ? doc.SavedViewpoints.RootItem : Resolve(folderGuid) as GroupItem;
            }

            var folder = Live();
            // A folder that no longer resolves counts as zero moves.
            if (folder == null) return 0;
            var items = folder.Children.Cast<SavedItem>()
                .OrderBy(i => i.IsGroup && !(i is SavedViewpointAnimation) ? 0 : 1)
                // Natural order, not text order, so "View 10" comes after "View 2". Applied
                // separately to folders and views, so a folder still sorts ahead of them.
                .ThenBy(i => i.DisplayName ?? "", NaturalComparer.Instance)
                .ToList();

            int moves = 0;
            // Each pass puts items[tidy] at index tidy, so the front of the folder is already in
            // order when later items move. Example: children B, A, C sorted to A, B, C: A moves
            // from 1 to 0, then B and C are already in place, so one move.
            for (int tidy = 0; tidy < items.Count; tidy++)
            {
                // Fetched again before every move so that indexes are read from the folder as it
                // stands after the previous move.
                folder = Live();
                int from = folder.Children.IndexOfGuid(items[tidy].Guid);
                // A negative index means the item is no longer in the folder, and it is skipped
                // rather than moved.
                if (from < 0 || from == tidy) continue;
                doc.SavedViewpoints.Move(folder, from, folder, tidy);
                moves++;
            }

            // Subfolders are sorted after their parent, and their moves add to the total.
            // Animations are skipped so their frames keep their order.
            foreach (var child in items)
                if (child.IsGroup && !(child is SavedViewpointAnimation)) moves += SortFolder(doc, child.Guid);
            return moves;
        }

        // The order people expect from filenames and camera lists: embedded numbers compare as
        // numbers, so "View 2" before "View 10" instead of the reverse.
        internal sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();
            private static readonly Regex Parts = new Regex(@"\d+|\D+", RegexOptions.Compiled);

            public int Compare(string a, string b)
            {
                // Null names compare as empty. The regex splits a name into alternating runs of
                // digits and non-digits, so every match is non-empty and x[0] exists.
                var pa = Parts.Matches(a ?? ""); var pb = Parts.Matches(b ?? "");
                for (int i = 0; i < Math.Min(pa.Count, pb.Count); i++)
                {
                    string x = pa[i].Value, y = pb[i].Value;
                    int cmp;
                    if (char.IsDigit(x[0]) && char.IsDigit(y[0]))
                    {
                        // Strip leading zeros before comparing: "02" orders after "1"
                        // numerically but reads wrong as a string.
                        string xn = x.TrimStart('0'), yn = y.TrimStart('0');
                        // With leading zeros gone, the longer digit run is the larger number, and
                        // runs of equal length compare digit by digit. Example: "10" against "9"
                        // is length 2 against 1, so "10" sorts after.
                        cmp = xn.Length != yn.Length ? xn.Length.CompareTo(yn.Length) : string.CompareOrdinal(xn, yn);
                        // Equal values fall back to the raw length, so "7" sorts before "007" and
                        // the order stays total.
                        if (cmp == 0) cmp = x.Length.CompareTo(y.Length);
                    }
                    else cmp = string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
                    if (cmp != 0) return cmp;
                }
                // When every shared part is equal, the name with fewer parts comes first, so
                // "View" sorts before "View 2".
                return pa.Count.CompareTo(pb.Count);
            }
        }

        // Resolved each use. Null when Navisworks has no such add-in, or when the lookup
        // itself throws.
        private static AddInPluginRecord AddIn(string id)
        {
            try { return Autodesk.Navisworks.Api.Application.Plugins.FindPlugin(id) as AddInPluginRecord; }
            catch { return null; }
        }

        // Logged once per session, when a viewpoint command can't be found, so the plugin
        // ids this Navisworks does have can be looked up afterwards.
        private static void LogViewpointPlugins()
        {
            if (_pluginsLogged) return;
            // Set before the write, so a failed write is not tried again this session.
            _pluginsLogged = true;
            try
            {
                var rows = Autodesk.Navisworks.Api.Application.Plugins.PluginRecords.Cast<PluginRecord>()
                    .Where(r => Regex.IsMatch(r.Id ?? "", "Viewpoint|SavedView|Import", RegexOptions.IgnoreCase))
                    .Select(r => r.GetType().Name + "\t" + r.Id + "\t" + r.DisplayName).ToList();
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FENTAREN", "viewpoint-plugins.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Overwrites the previous listing.
                File.WriteAllLines(path, rows);
            }
            catch { }
        }

        // Runs a native add-in by its id, loading it first when it isn't loaded yet.
        private void RunNativeExport(string id, string label, params string[] args)
        {
            var record = AddIn(id);
            if (record == null) { LogViewpointPlugins(); Status(label + " isn't available in this Navisworks."); return; }
            // A missing command state says nothing either way, so only a disabled one
            // stops the command.
            if (!record.IsLoaded) record.LoadPlugin();
            var canDo = record.CanExecute();
            if (canDo != null && !canDo.IsEnabled)
            { Status(label + ": Navisworks has it turned off right now (is a model open with saved views?)."); return; }
            // A null args array is passed on as an empty one.
            record.Execute(args ?? new string[0]);
            Status(label + " done.");
        }

        private void ImportViewpoints()
        {
            var record = AddIn(ImportViewpointsId);
            // The ids are logged even if the fallback search below then finds an importer.
            if (record == null) LogViewpointPlugins();

            // When the known id isn't there, any add-in whose id mentions both a viewpoint
            // and an import is taken instead.
            try
            {
                // The first matching record wins. An exception during the search leaves record
                // null.
                record = record ?? Autodesk.Navisworks.Api.Application.Plugins.PluginRecords.OfType<AddInPluginRecord>()
                    .FirstOrDefault(r => r.Id.IndexOf("Viewpoint", StringComparison.OrdinalIgnoreCase) >= 0
                                      && r.Id.IndexOf("Import", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { }
            if (record == null) { Status("Navisworks' viewpoint importer wasn't found; use Saved Viewpoints > right-click > Import Viewpoints for now."); return; }

            if (!record.IsLoaded) record.LoadPlugin();
            // No argument: the native command opens the file dialog itself.
            record.Execute(new string[0]);
            // Rebuilt so that imported views show up in the tree.
            Rebuild();
            Status("Import Viewpoints done.");
        }

        // Exports via the native exporter into a temp file, then keeps only the picked
        // subtrees: every (sub)view in the file carries its guid, so filtering is a tree walk.
        private void ExportSelectedViewpoints()
        {
            // A multi-selection takes precedence over the single selected row.
            var items = _multi.Count > 0 ? PickedTopItems()
                : new[] { Resolve(_selected) }.Where(i => i != null).ToList();
            if (items.Count == 0) { Status("Select the views to export first."); return; }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Navisworks viewpoints (*.xml)|*.xml",
                FileName = SafeName(items.Count == 1 ? items[0].DisplayName : "Viewpoints") + ".xml",
                AddExtension = true
            };
            if (dlg.ShowDialog() != true) return;

            // A fresh guid per export, so an earlier temp file never stands in for this one.
            string temp = Path.Combine(Path.GetTempPath(), "fentaren-viewpoints-" + Guid.NewGuid().ToString("N") + ".xml");
            var record = AddIn(ExportViewpointsId);
            if (record == null) { Status("Navisworks' viewpoint exporter isn't available."); return; }
            if (!record.IsLoaded) record.LoadPlugin();
            // The exporter takes the path straight, without showing a dialog.
            record.Execute(new[] { temp });
            // Execute reports nothing back, so the presence of the file is the only sign that the
            // export ran.
            if (!File.Exists(temp)) { Status("Navisworks didn't write the export, so nothing was saved."); return; }

            try
            {
                // A picked folder keeps everything under it. The names are only the fallback
                // for nodes the exporter wrote without a guid.
                var keepGuids = new HashSet<string>(items.Select(i => i.Guid.ToString("D")), StringComparer.OrdinalIgnoreCase);
                var keepNames = new HashSet<string>(items.Select(i => i.DisplayName ?? ""));
                var xml = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
                xml.Load(temp);
                // Without a viewpoints element, filtering starts from the document root.
                var root = xml.SelectSingleNode("//viewpoints") as XmlElement ?? xml.DocumentElement;
                int kept = Filter(root, keepGuids, keepNames);
                xml.Save(dlg.FileName);
                Status("Exported " + kept + " of the views to " + Path.GetFileName(dlg.FileName) + ".");
            }
            finally { try { File.Delete(temp); } catch { } }
        }

        // Keeps the subtrees that were picked and the parents that lead to them; everything
        // else is removed. Returns how many picked nodes were kept.
        private static int Filter(XmlElement parent, HashSet<string> guids, HashSet<string> names)
        {
            int kept = 0;
            // Copied to a list first, because children are removed while the loop runs.
            foreach (var c in parent.ChildNodes.OfType<XmlElement>().ToList())
            {
                // Nodes with neither a guid nor a name are left as they are.
                string guid = c.GetAttribute("guid"), name = c.GetAttribute("name");
                // Elements such as camera or markup data have neither attribute, and they stay
                // with their parent.
                if (guid.Length == 0 && name.Length == 0) continue;

                // A guid, when present, decides on its own. The name is consulted only for nodes
                // without one. Braces are trimmed so "{…}" in the file matches the "D" form in the
                // set.
                bool picked = guid.Length > 0 ? guids.Contains(guid.Trim('{', '}'))
                    : guid.Length == 0 && names.Contains(name);
                // A picked node is kept whole and not searched further, so picked items nested
                // under it don't add to the count.
                if (picked) { kept++; continue; }

                int below = Filter(c, guids, names);
                // An unpicked node survives only if something below it was picked. Example: folder
                // F holding a picked view a and an unpicked view b loses b, keeps F, and returns
                // 1.
                if (below == 0) parent.RemoveChild(c); else kept += below;
            }
            return kept;
        }

        private static string SafeName(string s)
        {
            foreach (var bad in Path.GetInvalidFileNameChars()) s = (s ?? "").Replace(bad, '_');
            // A name that is blank after replacement falls back to "Viewpoints".
            return string.IsNullOrWhiteSpace(s) ? "Viewpoints" : s;
        }

        // A folder holds views and other folders. An animation holds views and cuts, and a
        // cut only belongs inside an animation.
        private static string PlacementProblem(SavedItem item, GroupItem into)
        {
            // Null means the move is allowed. IsGroup covers both folders and animations.
            bool frames = into is SavedViewpointAnimation;

            if (frames && item.IsGroup) return "Animations hold views and cuts, not folders or other animations.";
            if (!frames && item is SavedViewpointAnimationCut) return "A cut only works inside an animation.";
            return null;
        }

        // The glyph and colour of a row's icon: animations and folders in the accent colour,
        // cuts and views in the sub colour.
        private static (string, WColorPair) NodeLook(SavedItem item)
        {
            // Animation is tested before IsGroup, because an animation is a group too and would
            // otherwise get the folder glyph.
            if (item is SavedViewpointAnimation) return ("\uE714", WColorPair.Accent);
            if (item is SavedViewpointAnimationCut) return ("\uE769", WColorPair.Sub);
            if (item.IsGroup) return ("\uE8B7", WColorPair.Accent);
            return ("\uE890", WColorPair.Sub);
        }

        // The comment statuses, in Navisworks' own order.
        private static readonly CommentStatus[] Statuses =
        {
            CommentStatus.New, CommentStatus.Active, CommentStatus.Approved, CommentStatus.Resolved
        };

        private sealed class MarkupTool
        {
            public string Label;
            public Tool Tool;
            public string Glyph;
        }

        // The redline tools, each with its Segoe MDL2 glyph.
        private static readonly MarkupTool[] Markups =
        {
            new MarkupTool { Label = "Cloud", Tool = Tool.RedlineCreateRevCloud, Glyph = "\uE753" },
            new MarkupTool { Label = "Arrow", Tool = Tool.RedlineCreateArrow, Glyph = "\uE72A" },
            new MarkupTool { Label = "Line", Tool = Tool.RedlineCreateLine, Glyph = "\uE738" },
            new MarkupTool { Label = "Line string", Tool = Tool.RedlineCreateLineString, Glyph = "\uEAFC" },
            new MarkupTool { Label = "Text", Tool = Tool.RedlineCreateText, Glyph = "\uE8D2" },
            new MarkupTool { Label = "Tag", Tool = Tool.RedlineCreateMarker, Glyph = "\uE8EC" },
            new MarkupTool { Label = "Pen", Tool = Tool.RedlineCreatePen, Glyph = "\uEDC6" },
            new MarkupTool { Label = "Ellipse", Tool = Tool.RedlineCreateEllipse, Glyph = "\uEA3A" },
            new MarkupTool { Label = "Erase", Tool = Tool.RedlineErase, Glyph = "\uE75C" }
        };

        private static readonly (string Name, DColor Color)[] Swatches =
        {
            ("Red", DColor.Red), ("Yellow", DColor.Yellow),
            ("Green", DColor.Lime), ("Blue", DColor.Blue),
            ("Magenta", DColor.Magenta), ("Black", DColor.Black)
        };

        // A guide for a drag, without touching the rows: the rows are data and this is
        // decoration. The pen is 2px wide, so a line on a row's edge reads as one line.
        // It doesn't hit-test, so the drop reaches the tree underneath.
        private sealed class InsertMarkAdorner : System.Windows.Documents.Adorner
        {
            private readonly Rect _row;
            private readonly int _where;
            private readonly Pen _pen;
            private readonly Point _cursor;
            private readonly string _ghost;
            private readonly FontFamily _font;
            private readonly WColor _ink;
            private readonly WColor _bg;

            public InsertMarkAdorner(UIElement on, Rect row, int where, WColor c, Point cursor, string ghost,
                FontFamily font, WColor ink, WColor bg) : base(on)
            {
                _row = row; _where = where;
                _pen = new Pen(new WBrush(c), 2); _cursor = cursor;
                _ghost = ghost; _font = font; _ink = ink; _bg = bg;
                // Any hit test has to pass through to the tree for the drop to land there.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                // An empty row rect draws only the name label.
                if (!_row.IsEmpty)
                {
                    // A where of 0 boxes the row for a drop into it. Negative draws the line on
                    // its top edge and positive on its bottom edge.
                    if (_where == 0) dc.DrawRectangle(null, _pen, _row);
                    else
                    {
                        double y = _where < 0 ? _row.Top : _row.Bottom;
                        dc.DrawLine(_pen, new Point(_row.Left, y), new Point(_row.Right, y));
                        // A radius-3 dot marks the left end of the line.
                        dc.DrawEllipse(_pen.Brush, null, new Point(_row.Left, y), 3, 3);
                    }
                }

                // The name travels with the cursor, next to the snapped row: it says what
                // would be dropped rather than just where.
                if (string.IsNullOrEmpty(_ghost)) return;

                var label = new FormattedText(_ghost, System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(_font, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal),
                    // The tree's own size, so the label reads as one of its rows and not an
                    // overlay.
                    12, new WBrush(_ink), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // Translucent, so whatever it passes over still reads.
                var b = new Rect(_cursor.X + 16, _cursor.Y + 4, label.Width + 12, label.Height + 6);
                // Balanced by the Pop below. Everything between is drawn at 85% opacity.
                dc.PushOpacity(0.85);
                dc.DrawRectangle(new WBrush(_bg),
                    new Pen(new WBrush(WColor.FromRgb(138, 150, 168)), 1), b);
                dc.DrawText(label, new Point(b.X + 6, b.Y + 3));
                dc.Pop();
            }
        }
    }
}
