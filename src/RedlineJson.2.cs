using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// A redline batch handled generically.  Every object in the JSON that holds a colour is an
    /// annotation; its kind is told from its type marker, the key it sits under or the keys it holds,
    /// and its colour, thickness, text and points are edited in place.
    /// </summary>
    public sealed class RedlineJson
    {
        /// <summary>
        /// Null until a non-blank batch is parsed or a shape is appended; ToJson then writes an
        /// empty string.
        /// </summary>
        object _root;

        /// <summary>
        /// A new serializer per call, lifted to the largest length and a deep recursion limit so
        /// big or deeply nested batches still round-trip.
        /// </summary>
        static JavaScriptSerializer Serializer() => new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 512
        };

        /// <summary>
        /// Blank input gives an empty batch with no root; the first AddCloud or AppendNode then
        /// creates a fresh collection.
        /// </summary>
        public static RedlineJson Parse(string json)
        {
            var r = new RedlineJson();
            if (string.IsNullOrWhiteSpace(json)) return r;

            r._root = Serializer().DeserializeObject(json);
            r.Collect(r._root, null);

            // Indexes are 1-based and follow reading order, so the third annotation found gets
            // Index 3.
            for (var i = 0; i < r.Items.Count; i++) r.Items[i].Index = i + 1;
            return r;
        }

        public string ToJson() => _root == null ? "" : Serializer().Serialize(_root);

        /// <summary>
        /// Any dictionary with a colour key is an annotation and is not searched further, so a
        /// shape nested inside another shape is never listed on its own.
        /// </summary>
        void Collect(object node, string parentKey)
        {
            if (node is Dictionary<string, object> d)
            {
                var colour = ColourKey(d);
                if (colour != null)
                {
                    Items.Add(new RedlineItem { Node = d, Kind = KindOf(d, parentKey) });
                    return;
                }

                foreach (var kv in d) Collect(kv.Value, kv.Key);
                return;
            }

            // Strings are enumerable, so they are excluded to keep from walking their characters.
            if (node is IEnumerable list && !(node is string))
                foreach (var o in list) Collect(o, parentKey);
        }

        /// <summary>
        /// Case is ignored, so "Color", "colour" and "COLOR" all count; the first such key in
        /// dictionary order wins.
        /// </summary>
        static string ColourKey(Dictionary<string, object> d) =>
            d.Keys.FirstOrDefault(k =>
                k.Equals("colour", StringComparison.OrdinalIgnoreCase) ||
                k.Equals("color", StringComparison.OrdinalIgnoreCase));

        static string Key(Dictionary<string, object> d, params string[] names) =>
            d.Keys.FirstOrDefault(k => names.Any(n => k.Equals(n, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// The type marker and the parent key are joined into one hint, so a shape under a key
        /// named "Arrows" is an Arrow even with no marker.
        /// </summary>
        static string KindOf(Dictionary<string, object> d, string parentKey)
        {
            var marked = Key(d, "type", "$type", "kind", "redlineType", "shape");
            var hint = (marked != null ? Convert.ToString(d[marked], CultureInfo.InvariantCulture) : "") + " " + parentKey;

            // Order matters: a marker like "RedlineCloud" or "TextTag" matches the earliest kind
            // in this list, so "TextTag" is Text, not Tag.
            foreach (var kind in new[] { "Cloud", "Arrow", "Ellipse", "Text", "Tag", "Line" })
                if (hint.IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0) return kind;

            // With no usable hint, the kind is guessed from the keys held, checked in this order.
            if (Key(d, "points") != null) return "Cloud";
            if (Key(d, "pos1", "pos3d", "bounds") != null) return "Tag";
            if (Key(d, "text") != null) return "Text";
            if (Key(d, "start") != null && Key(d, "end") != null) return "Line";
            return "Markup";
        }

        // ------------------------------------------------------------------ colour

        /// <summary>The colour on the 0..255 scale, whichever scale it is stored on.</summary>
        public static bool TryGetColor(RedlineItem item, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            bool _;
            // A colour that cannot be read as channels returns false and leaves r, g and b at 0.
            var c = Channels(item.Node[ColourKey(item.Node)], out _);
            if (c == null) return false;

            // Channels has already rounded and clamped to 0..255, so the casts cannot overflow.
            r = (byte)c[0];
            g = (byte)c[1];
            b = (byte)c[2];
            return true;
        }

        public static void SetColor(RedlineItem item, byte r, byte g, byte b)
        {
            var key = ColourKey(item.Node);
            var current = item.Node[key];
            bool unit;
            // Only the scale flag is wanted here, so the stored format can be written back on the
            // same scale.
            Channels(current, out unit);

            if (current is Dictionary<string, object> d)
            {
                SetChannel(d, new[] { "r", "red" }, r, unit);
                SetChannel(d, new[] { "g", "green" }, g, unit);
                SetChannel(d, new[] { "b", "blue" }, b, unit);
            }
            else if (current is object[] arr && arr.Length >= 3)
            {
                // On the 0..1 scale, 255 becomes 1.0 and 128 becomes about 0.502.
                arr[0] = unit ? (object)(r / 255.0) : r;
                arr[1] = unit ? (object)(g / 255.0) : g;
                arr[2] = unit ? (object)(b / 255.0) : b;
            }
            else if (current is string s && s.StartsWith("#", StringComparison.Ordinal))
            {
                item.Node[key] = "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
            }
            else if (current is int || current is long || current is decimal)
            {
                // Packed as 0xRRGGBB; for example r=255, g=128, b=0 gives 16744448.
                item.Node[key] = ((long)r << 16) | ((long)g << 8) | b;
            }
            else
            {
                // Nothing to go on, so write a structured colour on the 0..1 scale.
                item.Node[key] = new Dictionary<string, object>
                {
                    { "r", r / 255.0 }, { "g", g / 255.0 }, { "b", b / 255.0 }
                };
            }
        }

        static void SetChannel(Dictionary<string, object> d, string[] names, byte v, bool unit)
        {
            // An existing "red" or "r" key is reused under its own spelling; only when none exists
            // is the short name added.
            var key = Key(d, names) ?? names[0];
            // Rounded to six places so values such as 128/255 serialize compactly.
            d[key] = unit ? (object)Math.Round(v / 255.0, 6) : v;
        }

        /// <summary>Returns r,g,b on the 0..255 scale, and whether they came off a 0..1 scale.</summary>
        static double[] Channels(object c, out bool unit)
        {
            unit = false;
            double[] v = null;

            if (c is Dictionary<string, object> d)
            {
                var rk = Key(d, "r", "red");
                var gk = Key(d, "g", "green");
                var bk = Key(d, "b", "blue");
                if (rk == null || gk == null || bk == null) return null;
                v = new[] { Num(d[rk]), Num(d[gk]), Num(d[bk]) };
            }
            else if (c is object[] arr && arr.Length >= 3)
            {
                v = new[] { Num(arr[0]), Num(arr[1]), Num(arr[2]) };
            }
            else if (c is string s && s.StartsWith("#", StringComparison.Ordinal) && s.Length >= 7)
            {
                // A hex string is always 0..255 and unit stays false; shorter strings such as
                // "#fff" are not read.
                return new double[] { Convert.ToInt32(s.Substring(1, 2), 16), Convert.ToInt32(s.Substring(3, 2), 16), Convert.ToInt32(s.Substring(5, 2), 16) };
            }
            else if (c is int || c is long || c is decimal)
            {
                var packed = Convert.ToInt64(c, CultureInfo.InvariantCulture);
                // A packed integer reads its low three bytes as red, green and blue, leaving unit
                // false.
                return new double[] { (packed >> 16) & 255, (packed >> 8) & 255, packed & 255 };
            }
            if (v == null) return null;

            // The scale is inferred: if every channel is at most 1, all are taken as 0..1. So pure
            // black or a 0..255 colour like (1,0,1) reads as the unit scale and (1,0,1) becomes
            // (255,0,255).
            var outUnit = v.All(x => x <= 1.0);
            unit = outUnit;
            // Each channel is rounded and clamped, so 300 reads as 255 and -5 as 0.
            return v.Select(x => Math.Max(0, Math.Min(255, Math.Round(outUnit ? x * 255 : x)))).ToArray();
        }

        /// <summary>
        /// Anything that does not convert, null included, counts as 0 rather than throwing.
        /// </summary>
        static double Num(object o)
        {
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        // ---------------------------------------------- thickness, text, points

        public static int? GetThickness(RedlineItem item)
        {
            var k = Key(item.Node, "thickness", "lineThickness", "width");
            // Thickness is rounded to the nearest whole number; a missing key gives null, not 0.
            return k == null ? (int?)null : (int)Math.Round(Num(item.Node[k]));
        }

        public static void SetThickness(RedlineItem item, int thickness)
        {
            // With no existing key, a new "thickness" key is added.
            var k = Key(item.Node, "thickness", "lineThickness", "width") ?? "thickness";
            item.Node[k] = thickness;
        }

        public static string GetText(RedlineItem item)
        {
            var k = Key(item.Node, "text", "label", "string");
            return k == null ? null : Convert.ToString(item.Node[k], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false and adds nothing when the shape has no text key, so text is never put on
        /// shapes that lack it.
        /// </summary>
        public static bool SetText(RedlineItem item, string text)
        {
            var k = Key(item.Node, "text", "label", "string");
            if (k == null) return false;
            // Null is stored as an empty string.
            item.Node[k] = text ?? "";
            return true;
        }

        /// <summary>
        /// Moves every coordinate by the given amount.  Points are found generically rather than
        /// by name - as {x,y} objects and as [x,y] pairs - and the colour is left alone.
        /// </summary>
        public static void Translate(IEnumerable<RedlineItem> items, double dx, double dy)
        {
            foreach (var item in items)
            {
                // Keys are copied first because each value is replaced while iterating.
                foreach (var key in item.Node.Keys.ToList())
                {
                    // The colour is skipped, so a two-number array colour or an {r,g,b} dictionary
                    // is never shifted.
                    if (key.Equals("colour", StringComparison.OrdinalIgnoreCase) ||
                        key.Equals("color", StringComparison.OrdinalIgnoreCase)) continue;
                    item.Node[key] = Shift(item.Node[key], dx, dy);
                }
            }
        }

        /// <summary>
        /// Only moves what is plainly a coordinate - a numeric pair, or a small object holding
        /// numeric x and y and no z.  Text and other values are untouched.
        /// </summary>
        static object Shift(object v, double dx, double dy)
        {
            // A two-number array is a point and is replaced by a new pair; longer arrays are
            // searched element by element, so [x,y,z] triples are walked and left unchanged.
            if (v is object[] arr)
            {
                // Shifted values come back as doubles whatever numeric type they were stored as.
                if (arr.Length == 2 && IsNumber(arr[0]) && IsNumber(arr[1]))
                    return new object[] { Num(arr[0]) + dx, Num(arr[1]) + dy };
                return arr.Select(x => Shift(x, dx, dy)).ToArray();
            }

            if (v is Dictionary<string, object> d)
            {
                var xk = Key(d, "x");
                var yk = Key(d, "y");
                // Three keys at most, no z, and numeric x and y are all required; a larger object
                // holding x and y is instead searched key by key.
                if (xk != null && yk != null && d.Count <= 3 && Key(d, "z") == null && IsNumber(d[xk]) && IsNumber(d[yk]))
                {
                    d[xk] = Num(d[xk]) + dx;
                    d[yk] = Num(d[yk]) + dy;
                    return d;
                }

                foreach (var k in d.Keys.ToList()) d[k] = Shift(d[k], dx, dy);
                return d;
            }

            return v;
        }

        static bool IsNumber(object o) => o is int || o is long || o is decimal || o is double || o is float;

        // ------------------------------------------------------------------ clouds

        /// <summary>
        /// Appends a cloud written as <c>[x, y]</c> points, with its colour on the 0..1 scale and
        /// its thickness.  A batch with no collection yet gets an empty one first.
        /// </summary>
        public RedlineItem AddCloud(IList<(double x, double y)> points, byte r, byte g, byte b, int thickness)
        {
            var node = new Dictionary<string, object>
            {
                { "Type", "RedlineCloud" },
                { "Version", 1 },
                { "Thickness", thickness },
                { "Color", new object[] { r / 255.0, g / 255.0, b / 255.0 } },
                { "Points", points.Select(p => (object)new object[] { p.x, p.y }).ToArray() }
            };

            // Clouds go in the root's "Values" array; a root that is not a dictionary, such as a
            // bare array, is replaced by a new collection.
            var root = _root as Dictionary<string, object>;
            if (root == null) _root = root = new Dictionary<string, object>
            {
                { "Type", "RedlineCollection" },
                { "Version", 1 },
                { "Values", new object[0] }
            };

            var key = Key(root, "Values") ?? "Values";
            object raw;
            // A missing "Values", or one that is not an array, is started afresh as an empty list.
            var list = root.TryGetValue(key, out raw) && raw is object[] arr
                ? arr.ToList()
                : new List<object>();

            list.Add(node);
            root[key] = list.ToArray();

            // The index continues from the end of Items, matching where Parse would put a shape
            // appended last.
            var made = new RedlineItem { Node = node, Kind = "Cloud", Index = Items.Count + 1 };
            Items.Add(made);
            return made;
        }

        // ----------------------------------------------------------- custom clouds

        public const string CustomCloudType = "FentarenCloud";

        /// <summary>
        /// Only a literal "Type" key with exactly this string marks a custom cloud; the match is
        /// case-sensitive.
        /// </summary>
        public static bool IsCustomCloud(RedlineItem m) =>
            m.Node.TryGetValue("Type", out var v) && CustomCloudType.Equals(v as string);

        /// <summary>
        /// Writes a custom cloud: the base path, the arc settings and the flip flag, with the
        /// scalloped ring drawn from them stored in Points.
        /// </summary>
        public RedlineItem AddCustomCloud(IList<(double x, double y)> basePath, double arcDeg,
            double major, double minor, bool flip, byte r, byte g, byte b, int thickness)
        {
            var node = new Dictionary<string, object>
            {
                { "Type", CustomCloudType },
                { "Version", 1 },
                { "Thickness", thickness },
                { "Color", new object[] { r / 255.0, g / 255.0, b / 255.0 } },
                { "Points", new object[0] },
                { "Base", basePath.Select(p => (object)new object[] { p.x, p.y }).ToArray() },
                { "Arc", arcDeg },
                { "Major", major },
                { "Minor", minor },
                { "Flip", flip }
            };

            // Points are filled before appending, so the stored node always holds a drawn ring.
            Regenerate(node);
            return AppendNode(node, "Cloud");
        }

        /// <summary>
        /// Redraws the scallops from the base path, the arc settings and the flip flag, and stores
        /// them in Points in the same form AddCloud writes.
        /// </summary>
        public static void Regenerate(Dictionary<string, object> node)
        {
            // Base points that are not numeric pairs become (0,0) rather than being dropped, so
            // the path keeps its length.
            var basePath = ((object[])node["Base"]).Select(o => Pair(o, out var x, out var y) ? (x, y) : (0, 0)).ToList();

            var flipVal = node.TryGetValue("Flip", out var fv) ? fv : null;
            // Only a true boolean flips; a missing flag or one stored as a string counts as false.
            var flip = flipVal is bool fb && fb;

            // Arc, Major and Minor are read with Num, so a missing-value conversion falls back to
            // 0; the last argument is passed as 5.
            var ring = CloudShapes.Scallop(basePath, Num(node["Arc"]), Num(node["Major"]), Num(node["Minor"]), flip, 5);

            node["Points"] = ring.Select(p => (object)new object[] { p.Item1, p.Item2 }).ToArray();
        }

        public static void FlipCustomCloud(RedlineItem m)
        {
            var flipVal = m.Node.TryGetValue("Flip", out var fv) ? fv : null;
            var current = flipVal is bool fb && fb;
            // The flag is always written back as a boolean, even if it was missing before.
            m.Node["Flip"] = !current;
            Regenerate(m.Node);
        }

        /// <summary>
        /// A copy in which every custom cloud is replaced by the segments of its ring, written as
        /// lines in the cloud's colour and thickness.
        /// </summary>
        public RedlineJson WithCloudsAsLines()
        {
            // Works on a copy made by a JSON round-trip, so this batch itself is never changed.
            var copy = Parse(ToJson());
            foreach (var m in copy.Items.Where(IsCustomCloud).ToList())
            {
                // Only numeric pairs are kept, so a ring point that is not one is left out and its
                // neighbours are joined directly.
                var ring = ((object[])m.Node["Points"]).Where(o => Pair(o, out _, out _)).ToList();
                // A cloud with no colour gets red on the 0..1 scale, and with no thickness gets 3.
                var color = m.Node.TryGetValue("Color", out var c) ? c : new object[] { 1.0, 0.0, 0.0 };
                var thickness = m.Node.TryGetValue("Thickness", out var t) ? t : 3;

                // The cloud is removed before its lines are added, which keeps the line indexes in
                // order after the remaining shapes.
                copy.Remove(new[] { m });

                // The last segment closes the ring back to its first point; a ring of n points
                // gives n lines.
                for (var k = 0; k < ring.Count; k++)
                    copy.AppendNode(new Dictionary<string, object>
                    {
                        { "Type", "RedlineLine" },
                        { "Version", 1 },
                        { "Thickness", thickness },
                        { "Color", ((object[])color).ToArray() },
                        { "Start", ring[k] },
                        { "End", ring[(k + 1) % ring.Count] }
                    }, "Line");
            }
            return copy;
        }

        static bool Pair(object o, out double x, out double y)
        {
            x = y = 0;
            // Only an array of exactly two numbers counts; strings, triples and {x,y} objects do
            // not.
            if (o is object[] p && p.Length == 2 && IsNumber(p[0]) && IsNumber(p[1]))
            {
                x = Num(p[0]);
                y = Num(p[1]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns remembered custom clouds back into clouds.  Each one is regenerated, and when every
        /// segment of its ring is found among the batch's lines, those lines are removed and the
        /// cloud is appended in their place, with the colour and thickness they were drawn in.
        /// A line is used by one cloud only.
        /// </summary>
        public void GatherCustomClouds(IEnumerable<Dictionary<string, object>> remembered)
        {
            (long, long) En(double x, double y) =>
                ((long)Math.Floor(x / 0.0001), (long)Math.Floor(y / 0.0001));

            // grid of line endpoints by 0.0001 cell, so each lookup is a few entries rather than
            // every line in the file
            var index = new Dictionary<(long, long), List<RedlineItem>>();
            foreach (var m in Items.Where(m => m.Kind == "Line"))
                foreach (var key in new[] { Key(m.Node, "Start"), Key(m.Node, "End") })
                {
                    if (key == null || !Pair(m.Node[key], out var x, out var y)) continue;
                    var e = En(x, y);
                    if (!index.TryGetValue(e, out var cell)) index[e] = cell = new List<RedlineItem>();
                    // A line with both ends in one cell is listed there once.
                    if (!cell.Contains(m)) cell.Add(m);
                }

            // The 3 by 3 neighbourhood catches endpoints within the 1e-6 match tolerance that fall
            // just across a cell edge.
            IEnumerable<RedlineItem> At(double x, double y)
            {
                var (cx, cy) = En(x, y);
                for (var i = cx - 1; i <= cx + 1; i++)
                    for (var j = cy - 1; j <= cy + 1; j++)
                        if (index.TryGetValue((i, j), out var cell)) foreach (var m in cell) yield return m;
            }

            var taken = new HashSet<RedlineItem>();

            foreach (var original in remembered)
            {
                // A shallow copy, so the remembered node is not changed by Regenerate or by the
                // colour taken from the lines.
                var node = new Dictionary<string, object>(original);
                Regenerate(node);

                var looped = ((object[])node["Points"])
                    .Select(o => Pair(o, out var x, out var y) ? (x, y) : (0, 0)).ToList();
                // Fewer than three ring points cannot make a closed ring, so nothing is gathered
                // for that cloud.
                if (looped.Count < 3) continue;

                var used = new List<RedlineItem>();
                var usedSet = new HashSet<RedlineItem>();
                var whole = true;
                // Every segment must be found; one missing segment leaves all of that cloud's
                // lines in place.
                for (var k = 0; k < looped.Count && whole; k++)
                {
                    var (a, b) = (looped[k], looped[(k + 1) % looped.Count]);
                    var match = At(a.Item1, a.Item2).FirstOrDefault(m =>
                        !usedSet.Contains(m) && !taken.Contains(m) && SameSegment(m, a, b));
                    if (match == null) { whole = false; break; }
                    used.Add(match);
                    usedSet.Add(match);
                }
                if (!whole) continue;

                // Lines are removed before the cloud is appended, so Index values stay
                // consecutive.
                Remove(used);
                taken.UnionWith(used);

                // keeps the colour and thickness it was drawn in
                if (used[0].Node.TryGetValue("Color", out var color)) node["Color"] = color;
                // Only the first line's colour and thickness are used, even if the others differ.
                if (used[0].Node.TryGetValue("Thickness", out var thickness)) node["Thickness"] = thickness;

                AppendNode(node, "Cloud");
            }
        }

        static bool SameSegment(RedlineItem m, (double, double) a, (double, double) b)
        {
            // Coordinates match within 1e-6 in model units, looser than float noise from the
            // round-trip, tighter than the grid cell.
            bool Near(double p, double q) => Math.Abs(p - q) <= 1e-6;

            var sk = Key(m.Node, "Start");
            var ek = Key(m.Node, "End");
            if (sk == null || ek == null) return false;

            if (!Pair(m.Node[sk], out var p0, out var p1) || !Pair(m.Node[ek], out var p2, out var p3)) return false;

            // A line matches in either direction, so a segment drawn end to start still counts.
            return (Near(p0, a.Item1) && Near(p1, a.Item2) && Near(p2, b.Item1) && Near(p3, b.Item2)) ||
                   (Near(p0, b.Item1) && Near(p1, b.Item2) && Near(p2, a.Item1) && Near(p3, a.Item2));
        }

        /// <summary>
        /// Custom clouds, as they are to be remembered: the whole node, base path and settings included.
        /// </summary>
        public string CustomCloudsJson() => Serializer().Serialize(
            Items.Where(IsCustomCloud).Select(m => m.Node).ToArray());

        public static List<Dictionary<string, object>> ParseCustomClouds(string json)
        {
            var result = new List<Dictionary<string, object>>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            // Anything other than a top-level array gives an empty list, and non-object entries
            // are skipped.
            if (Serializer().DeserializeObject(json) is object[] list)
                foreach (var o in list)
                    if (o is Dictionary<string, object> d) result.Add(d);

            return result;
        }

        RedlineItem AppendNode(Dictionary<string, object> node, string kind)
        {
            var root = _root as Dictionary<string, object>;
            if (root == null) _root = root = new Dictionary<string, object>
            {
                { "Type", "RedlineCollection" },
                { "Version", 1 },
                { "Values", new object[0] }
            };

            var key = Key(root, "Values") ?? "Values";
            object raw;
            var list = root.TryGetValue(key, out raw) && raw is object[] arr
                ? arr.ToList()
                : new List<object>();

            list.Add(node);
            root[key] = list.ToArray();

            var made = new RedlineItem { Node = node, Kind = kind, Index = Items.Count + 1 };
            Items.Add(made);
            return made;
        }

        // ---------------------------------------------------------------- geometry

        /// <summary>Every [x, y] pair in a shape, directly under a key or in a list, outside its colour.</summary>
        public static List<(double x, double y)> PointsOf(RedlineItem m)
        {
            var found = new List<(double, double)>();

            foreach (var kv in m.Node)
            {
                if (kv.Key.Equals("color", StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("colour", StringComparison.OrdinalIgnoreCase)) continue;

                // A key holding a single pair adds one point; a key holding a list adds each pair
                // inside it, one level deep.
                if (Pair(kv.Value, out var x, out var y)) { found.Add((x, y)); continue; }

                if (kv.Value is object[] arr)
                    foreach (var o in arr)
                        if (Pair(o, out x, out y)) found.Add((x, y));
            }

            return found;
        }

        /// <summary>
        /// Reverses the order of a shape's Points.  Returns false when it has none.
        /// </summary>
        public static bool FlipCloud(RedlineItem m)
        {
            var k = Key(m.Node, "Points");
            if (k == null || !(m.Node[k] is object[] arr)) return false;
            // Only the order is reversed; for a custom cloud the Flip flag and Base are untouched,
            // so Regenerate restores the earlier order.
            m.Node[k] = arr.Reverse().ToArray();
            return true;
        }

        /// <summary>
        /// The shape a click points at.  <paramref name="toScreen"/> maps a model-space point to
        /// the zoom control's coordinates, which is where the mouse is.
        /// </summary>
        public static RedlineItem HitTest(IEnumerable<RedlineItem> items,
            Func<double, double, (double, double)> toScreen, double x, double y, double tol)
        {
            RedlineItem best = null, bestFilled = null;
            var bestD = double.MaxValue;
            var bestFilledD = double.MaxValue;

            foreach (var m in items)
            {
                var d = Distance(m, toScreen, x, y, out var inside, out var area);
                // The smallest distance is tracked over all shapes, not only those within the
                // tolerance.
                if (d < bestD) { bestD = d; best = m; }

                // Only ellipse-like shapes set inside, so the enclosing fallback picks the
                // smallest such shape by rx*ry.
                if (inside && area < bestFilledD) { bestFilledD = area; bestFilled = m; }
            }

            // The nearest outline wins within the tolerance; otherwise the smallest shape
            // enclosing the click.
            if (best != null && bestD <= tol) return best;
            return bestFilled;
        }

        /// <summary>
        /// Distance in pixels from a point to the drawn shape: the ellipse spanned by a shape's
        /// min and max points, the segment between two ends for a line, the path through the
        /// points (closed for a cloud), and otherwise the nearest single point.
        /// </summary>
        static double Distance(RedlineItem m, Func<double, double, (double, double)> toScreen,
            double x, double y, out bool inside, out double area)
        {
            inside = false;
            area = 0;

            // The min/max test comes first, so a shape holding both those and Start/End is
            // measured as an ellipse.
            if (Key(m.Node, "MinPoint", "min") is string minKey &&
                Key(m.Node, "MaxPoint", "max") is string maxKey &&
                Pair(m.Node[minKey], out var mx, out var my) && Pair(m.Node[maxKey], out var bx, out var by))
            {
                var a = toScreen(mx, my);
                var b = toScreen(bx, by);
                var cx = (a.Item1 + b.Item1) / 2;
                var cy = (a.Item2 + b.Item2) / 2;
                var rx = Math.Abs(b.Item1 - a.Item1) / 2;
                var ry = Math.Abs(b.Item2 - a.Item2) / 2;

                // A degenerate ellipse is measured from its centre, which also keeps the division
                // below finite.
                if (rx < 1e-9 || ry < 1e-9) return Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));

                var nx = (x - cx) / rx;
                var ny = (y - cy) / ry;
                var radius = Math.Sqrt(nx * nx + ny * ny);
                inside = radius <= 1;
                area = rx * ry;
                // The distance is approximate: the radial error scaled by the shorter half-axis. A
                // click at the centre of a 10 by 40 ellipse gives 1*10 = 10.
                return Math.Abs(radius - 1) * Math.Min(rx, ry);
            }

            if (Key(m.Node, "Start", "start") is string startKey &&
                Key(m.Node, "End", "end") is string endKey &&
                Pair(m.Node[startKey], out var x0, out var y0) && Pair(m.Node[endKey], out var x1, out var y1))
            {
                var a = toScreen(x0, y0);
                var b = toScreen(x1, y1);
                return Segment(x, y, a.Item1, a.Item2, b.Item1, b.Item2);
            }

            if (Key(m.Node, "Points", "points") is string pointsKey && m.Node[pointsKey] is object[] raw)
            {
                var pts = raw
                    .Select(o => Pair(o, out var px, out var py) ? ((double, double)?)toScreen(px, py) : null)
                    .Where(v => v != null)
                    .Select(v => v.Value)
                    .ToList();

                // No usable points leaves the shape unpickable, since MaxValue never beats the
                // tolerance.
                if (pts.Count == 0) return double.MaxValue;
                if (pts.Count == 1) return Math.Sqrt((x - pts[0].Item1) * (x - pts[0].Item1) + (y - pts[0].Item2) * (y - pts[0].Item2));

                var best = double.MaxValue;
                for (var k = 1; k < pts.Count; k++)
                    best = Math.Min(best, Segment(x, y, pts[k - 1].Item1, pts[k - 1].Item2, pts[k].Item1, pts[k].Item2));
                // Only clouds close back to the first point; other point paths stay open.
                if (m.Kind == "Cloud")
                    best = Math.Min(best, Segment(x, y, pts[pts.Count - 1].Item1, pts[pts.Count - 1].Item2, pts[0].Item1, pts[0].Item2));
                return best;
            }

            var any = double.MaxValue;
            foreach (var kv in m.Node)
                if (Pair(kv.Value, out var px, out var py))
                {
                    var p = toScreen(px, py);
                    any = Math.Min(any, Math.Sqrt((x - p.Item1) * (x - p.Item1) + (y - p.Item2) * (y - p.Item2)));
                }
            return any;
        }

        static double Segment(double x, double y, double ax, double ay, double bx, double by)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            // t is clamped to the segment so the nearest point never lies past either end; a
            // zero-length segment measures from its start.
            var t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / len2));
            var px = ax + t * dx - x;
            var py = ay + t * dy - y;
            return Math.Sqrt(px * px + py * py);
        }

        // ------------------------------------------------ duplicate / remove

        /// <summary>
        /// Every selected annotation is copied, and the copy is written right after the original,
        /// wherever in the batch that sits.  The annotations are then read again and renumbered.
        /// </summary>
        public void Duplicate(IEnumerable<RedlineItem> items)
        {
            // Reference comparison keeps two annotations with equal contents separate, so only the
            // chosen ones are copied.
            var selected = new HashSet<object>(items.Select(i => i.Node), new RefEq());
            if (selected.Count == 0) return;

            // Collections are rebuilt in place of the old ones, so Items is gathered again
            // afterwards and earlier RedlineItem objects no longer match their indexes.
            _root = Copy(_root, selected);
            Items.Clear();
            Collect(_root, null);

            for (var i = 0; i < Items.Count; i++) Items[i].Index = i + 1;
        }

        static object Copy(object node, HashSet<object> originals)
        {
            if (node is Dictionary<string, object> d)
            {
                foreach (var k in d.Keys.ToList()) d[k] = Copy(d[k], originals);
                return d;
            }

            if (node is object[] arr)
            {
                var kept = new List<object>();
                foreach (var o in arr)
                {
                    kept.Add(Copy(o, originals));
                    // The clone is taken after the original's own subtree has been walked, and
                    // goes straight after it.
                    if (originals.Contains(o)) kept.Add(Clone(o));
                }
                return kept.ToArray();
            }

            if (node is ArrayList al)
            {
                var kept = new ArrayList(al.Count);
                foreach (var o in al)
                {
                    kept.Add(Copy(o, originals));
                    if (originals.Contains(o)) kept.Add(Clone(o));
                }
                return kept;
            }

            return node;
        }

        /// <summary>
        /// Deep copy by JSON round-trip, so the copy shares nothing with the original.
        /// </summary>
        static object Clone(object o) => Serializer().DeserializeObject(Serializer().Serialize(o));

        /// <summary>
        /// Every selected annotation is removed, and the rest are renumbered.
        /// </summary>
        public void Remove(IEnumerable<RedlineItem> items)
        {
            // Nodes are matched by reference; items not in this batch remove nothing.
            var gone = new HashSet<object>(items.Select(i => i.Node), new RefEq());

            _root = Strip(_root, gone);
            Items.RemoveAll(i => gone.Contains(i.Node));

            for (var i = 0; i < Items.Count; i++) Items[i].Index = i + 1;
        }

        static object Strip(object node, HashSet<object> gone)
        {
            if (node is Dictionary<string, object> d)
            {
                foreach (var k in d.Keys.ToList()) d[k] = Strip(d[k], gone);
                return d;
            }

            // A removed node is dropped with everything under it; the rest are walked, so nested
            // collections are also stripped.
            if (node is object[] arr)
                return arr.Where(x => !gone.Contains(x)).Select(x => Strip(x, gone)).ToArray();

            if (node is ArrayList al)
            {
                var kept = new ArrayList();
                foreach (var o in al)
                    if (!gone.Contains(o)) kept.Add(Strip(o, gone));
                return kept;
            }

            return node;
        }

        /// <summary>
        /// Every annotation the batch holds, wherever it is filed.  Index is the place in reading
        /// order, counted from 1.
        /// </summary>
        public List<RedlineItem> Items { get; } = new List<RedlineItem>();

        /// <summary>Compares dictionaries by reference, so two shapes holding the same values stay apart.</summary>
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
