using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;


namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// Schema-agnostic view of a NavisRedlines annotation package.
    ///
    /// The schema has drifted across versions: numbers can be scalars or
    /// two-element arrays, channels can be bytes or 0-1 floats, colour can be an
    /// object, array, hex string or packed integer, field names differ in case,
    /// and shapes are implied by which fields are present. So instead of binding
    /// to a fixed class we keep the tree and operate on what we recognise.
    /// </summary>
    public sealed class RedlineJson
    {
        object _root;

        // Serialiser for reading and writing. Redline packages get large, so the
        // default recursion and length limits are too tight.
        static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 512,
            };
        }

        public static RedlineJson Parse(string json)
        {
            var rj = new RedlineJson();
            // Blank input leaves the root null, and ToJson then returns an empty string.
            if (string.IsNullOrWhiteSpace(json)) return rj;
            rj._root = Serializer().DeserializeObject(json);
            rj.Collect(rj._root, null);
            for (int i = 0; i < rj.Items.Count; i++) rj.Items[i].Index = i + 1;
            return rj;
        }

        public string ToJson()
        {
            if (_root == null) return "";
            return Serializer().Serialize(_root);
        }

        void Collect(object node, string parentKey)
        {
            var d = node as Dictionary<string, object>;
            if (d != null)
            {
                // A recognised markup is any object carrying a colour, whatever
                // its key is.
                if (ColourKey(d) != null)
                {
                    // Returning here stops descent, so nothing inside a markup becomes a separate
                    // item.
                    Items.Add(new RedlineItem { Node = d, Kind = KindOf(d, parentKey) });
                    return;
                }
                foreach (var kv in d)
                    Collect(kv.Value, kv.Key);
            }
            else if (node is System.Collections.IEnumerable list && !(node is string))
            {
                // List elements inherit the key of the member holding the list, so that key can
                // classify each element.
                foreach (var item in list) Collect(item, parentKey);
            }
        }

        static string ColourKey(Dictionary<string, object> d)
        {
            return d.Keys.FirstOrDefault(k => k.Equals("colour", StringComparison.OrdinalIgnoreCase)
                                           || k.Equals("color", StringComparison.OrdinalIgnoreCase));
        }

        /// Case-insensitive lookup that copes with whichever spelling the
        /// serialiser emitted.
        static string Key(Dictionary<string, object> d, params string[] names)
        {
            return d.Keys.FirstOrDefault(k => names.Any(n => k.Equals(n, StringComparison.OrdinalIgnoreCase)));
        }

        static string KindOf(Dictionary<string, object> d, string parentKey)
        {
            string type = Key(d, "type", "$type", "kind", "redlineType", "shape");
            string hint = ((type != null ? Convert.ToString(d[type], CultureInfo.InvariantCulture) : "") + " " + parentKey);
            // The order matters. "Line" is tested last because "Redline" itself contains "line",
            // so a type such as "RedlineArrow" would otherwise classify as Line. A type containing
            // "Redline" but none of the earlier words still becomes Line, so the member-based
            // fallback below runs only when the hint has no "line" in it. For example, type
            // "RedlineEllipse" under parent "Values" gives the hint "RedlineEllipse Values", which
            // classifies as Ellipse.
            foreach (var k in new[] { "Cloud", "Arrow", "Ellipse", "Text", "Tag", "Line" })
                if (hint.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return k;
            // Fall back to shape by what is present rather than by name.
            if (Key(d, "points") != null) return "Cloud";
            if (Key(d, "pos1", "pos3d", "bounds") != null) return "Tag";
            if (Key(d, "text") != null) return "Text";
            if (Key(d, "start") != null && Key(d, "end") != null) return "Line";
            return "Markup";
        }

        // ---- colour --------------------------------------------------------

        public static bool TryGetColor(RedlineItem item, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            // Precondition: the node has a colour member, as every collected item and every node
            // added here does. Otherwise the indexer receives a null key and throws.
            var holder = item.Node[ColourKey(item.Node)];
            bool unit;
            var ch = Channels(holder, out unit);
            if (ch == null) return false;
            // Channels has already rounded and clamped to 0-255, so these casts cannot overflow.
            r = (byte)ch[0]; g = (byte)ch[1]; b = (byte)ch[2];
            return true;
        }

        public static void SetColor(RedlineItem item, byte r, byte g, byte b)
        {
            string key = ColourKey(item.Node);
            var holder = item.Node[key];
            bool unit;
            // Called only for its unit flag, so the write keeps the 0-1 or 0-255 scale of the
            // existing value.
            Channels(holder, out unit);

            if (holder is Dictionary<string, object> obj)
            {
                SetChannel(obj, new[] { "r", "red" }, r, unit);
                SetChannel(obj, new[] { "g", "green" }, g, unit);
                SetChannel(obj, new[] { "b", "blue" }, b, unit);
                return;
            }
            // Array holders are changed in place, and their 0-1 values are not rounded, unlike
            // SetChannel's six places.
            if (holder is object[] arr && arr.Length >= 3)
            {
                arr[0] = unit ? r / 255.0 : (object)r;
                arr[1] = unit ? g / 255.0 : (object)g;
                arr[2] = unit ? b / 255.0 : (object)b;
                return;
            }
            if (holder is string s && s.StartsWith("#", StringComparison.Ordinal))
            {
                item.Node[key] = "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
                return;
            }
            if (holder is int || holder is long || holder is decimal)
            {
                // Packed as 0xRRGGBB and stored as a long: r=255, g=128, b=0 gives 16744448.
                item.Node[key] = ((long)r << 16) | ((long)g << 8) | b;
                return;
            }
            // Unrecognised shape: replace with the object form the rest of the
            // tree uses and rely on TryGetColor next time.
            item.Node[key] = new Dictionary<string, object>
            { { "r", r / 255.0 }, { "g", g / 255.0 }, { "b", b / 255.0 } };
        }

        static void SetChannel(Dictionary<string, object> d, string[] names, byte v, bool unit)
        {
            string k = Key(d, names) ?? names[0];
            d[k] = unit ? Math.Round(v / 255.0, 6) : (object)v;
        }

        /// Returns r,g,b as byte-scale doubles and reports whether the source
        /// was 0-1 (so writes round-trip in the same unit).
        static double[] Channels(object c, out bool unit)
        {
            unit = false;
            double[] five = null;
            if (c is Dictionary<string, object> d)
            {
                string rk = Key(d, "r", "red"), gk = Key(d, "g", "green"), bk = Key(d, "b", "blue");
                if (rk == null || gk == null || bk == null) return null;
                five = new[] { Num(d[rk]), Num(d[gk]), Num(d[bk]) };
            }
            else if (c is object[] arr && arr.Length >= 3)
            {
                five = new[] { Num(arr[0]), Num(arr[1]), Num(arr[2]) };
            }
            else if (c is string s && s.StartsWith("#", StringComparison.Ordinal) && s.Length >= 7)
            {
                // Only the six digits after "#" are read, and non-hex digits throw
                // FormatException. Hex has no 0-1 form, so unit stays false.
                return new double[]
                {
                    Convert.ToInt32(s.Substring(1, 2), 16),
                    Convert.ToInt32(s.Substring(3, 2), 16),
                    Convert.ToInt32(s.Substring(5, 2), 16),
                };
            }
            else if (c is int || c is long || c is decimal)
            {
                long packed = Convert.ToInt64(c, CultureInfo.InvariantCulture);
                // Unpacks 0xRRGGBB and ignores higher bits, so 16744448 gives 255, 128, 0.
                return new double[] { (packed >> 16) & 0xFF, (packed >> 8) & 0xFF, packed & 0xFF };
            }
            if (five == null) return null;
            bool isUnit = five.All(x => x <= 1.0);
            unit = isUnit;
            // A value counts as 0-1 scale only when all three channels are at most 1, so a byte
            // colour [1, 0, 0] reads as 255, 0, 0. Math.Round takes halves to even: 0.5 becomes
            // 127.5, which rounds to 128.
            return five.Select(x => Math.Max(0, Math.Min(255, Math.Round(isUnit ? x * 255.0 : x)))).ToArray();
        }

        static double Num(object o)
        {
            // Values that cannot convert, such as non-numeric strings, read as 0 rather than
            // throwing.
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static int? GetThickness(RedlineItem item)
        {
            string k = Key(item.Node, "thickness", "lineThickness", "width");
            // Math.Round takes halves to even, so 2.5 gives 2.
            return k == null ? (int?)null : (int)Math.Round(Num(item.Node[k]));
        }

        public static void SetThickness(RedlineItem item, int thickness)
        {
            string k = Key(item.Node, "thickness", "lineThickness", "width") ?? "thickness";
            item.Node[k] = thickness;
        }

        public static string GetText(RedlineItem item)
        {
            string k = Key(item.Node, "text", "label", "string");
            return k == null ? null
                             : Convert.ToString(item.Node[k], CultureInfo.InvariantCulture);
        }

        public static bool SetText(RedlineItem item, string text)
        {
            string k = Key(item.Node, "text", "label", "string");
            // Unlike SetThickness, this does not create a missing member; false tells the caller
            // nothing changed.
            if (k == null) return false;
            item.Node[k] = text ?? "";
            return true;
        }

        // ---- geometry ------------------------------------------------------

        /// Translate every point in an annotation. Points serialise as two-number
        /// arrays, but a point can also appear as separate x/y members, so walk
        /// the tree and shift anything shaped like a coordinate pair.
        public static void Translate(IEnumerable<RedlineItem> items, double dx, double dy)
        {
            // Keys are copied first because assigning during enumeration invalidates the
            // dictionary's enumerator. Colour members are never shifted, even when shaped like a
            // point.
            foreach (var m in items)
                foreach (var key in m.Node.Keys.ToList())
                    if (!key.Equals("colour", StringComparison.OrdinalIgnoreCase)
                        && !key.Equals("color", StringComparison.OrdinalIgnoreCase))
                        m.Node[key] = Shift(m.Node[key], dx, dy);
        }

        static object Shift(object v, double dx, double dy)
        {
            if (v is object[] arr)
            {
                // Any array of exactly two numbers is taken as a point and returned as a new
                // array, whatever the member means.
                if (arr.Length == 2 && IsNumber(arr[0]) && IsNumber(arr[1]))
                    return new object[] { Num(arr[0]) + dx, Num(arr[1]) + dy };
                return arr.Select(x => Shift(x, dx, dy)).ToArray();
            }
            if (v is Dictionary<string, object> d)
            {
                string kx = Key(d, "x"), ky = Key(d, "y");
                // An x/y object counts as a 2D point only with at most one other member and no z.
                // Anything else is walked member by member, so 3D points keep their values.
                if (kx != null && ky != null && d.Count <= 3
                    && Key(d, "z") == null && IsNumber(d[kx]) && IsNumber(d[ky]))
                {
                    d[kx] = Num(d[kx]) + dx;
                    d[ky] = Num(d[ky]) + dy;
                    return d;
                }
                foreach (var key in d.Keys.ToList()) d[key] = Shift(d[key], dx, dy);
                return d;
            }
            return v;
        }

        static bool IsNumber(object o)
        {
            // JavaScriptSerializer yields int, long or decimal for parsed numbers, so 0.5 read
            // from JSON is a decimal. Doubles appear for values this class writes.
            return o is int || o is long || o is decimal || o is double || o is float;
        }

        // ---- interactive editing ------------------------------------------
        // The handles the editor exposes are enough for every shape the
        // tool creates: MinPoint/MaxPoint for ellipses, Start/End for lines,
        // and every point of a cloud's polyline.

        static bool Pair(object o, out double x, out double y)
        {
            x = y = 0;
            // Only two-number arrays are handles; x/y objects are not reported here.
            if (o is object[] a && a.Length == 2 && IsNumber(a[0]) && IsNumber(a[1]))
            { x = Num(a[0]); y = Num(a[1]); return true; }
            return false;
        }

        public static bool TryGetPoint(RedlineItem m, string name, out double x, out double y)
        {
            x = y = 0;
            string k = Key(m.Node, name);
            return k != null && Pair(m.Node[k], out x, out y);
        }

        public static void SetPoint(RedlineItem m, string name, double x, double y)
        {
            // A missing member is added under the given name, and the value is always replaced by
            // a fresh array.
            string k = Key(m.Node, name) ?? name;
            m.Node[k] = new object[] { x, y };
        }

        public static void MapPoints(RedlineItem m, Func<(double X, double Y), (double X, double Y)> f)
        {
            // A custom cloud keeps its defining path in Base and projects that
            // into Points, so translating or rotating Points alone would be
            // undone on the next regeneration. Transform Base and let
            // Regenerate rebuild Points.
            if (IsCustomCloud(m) && m.Node.TryGetValue("Base", out var basePts)
                && basePts is object[] bp)
            {
                m.Node["Base"] = bp.Select(o =>
                {
                    double bx, by;
                    return Pair(o, out bx, out by) ? ToPair(f((bx, by))) : o;
                }).ToArray();
                Regenerate(m.Node);
                return;
            }
            // This path handles every other markup, including a custom cloud with no Base array.
            foreach (var key in m.Node.Keys.ToList())
            {
                if (key.Equals("colour", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("color", StringComparison.OrdinalIgnoreCase)) continue;
                m.Node[key] = Map(m.Node[key], f);
            }

            // Boxes store a min and max kept consistent so the tool can read
            // them back as an axis-aligned rectangle either way round.
            if (TryGetPoint(m, "MinPoint", out var x0, out var y0)
                && TryGetPoint(m, "MaxPoint", out var x1, out var y1))
            {
                // For example, after a mirror, MinPoint (2, 1) and MaxPoint (-4, 3) become (-4, 1)
                // and (2, 3).
                SetPoint(m, "MinPoint", Math.Min(x0, x1), Math.Min(y0, y1));
                SetPoint(m, "MaxPoint", Math.Max(x0, x1), Math.Max(y0, y1));
            }
        }

        static object[] ToPair((double X, double Y) p) => new object[] { p.X, p.Y };

        static object Map(object v, Func<(double, double), (double, double)> f)
        {
            if (v is object[] a)
            {
                if (a.Length == 2 && IsNumber(a[0]) && IsNumber(a[1]))
                    return ToPair(f((Num(a[0]), Num(a[1]))));
                return a.Select(x => Map(x, f)).ToArray();
            }
            if (v is Dictionary<string, object> d)
            {
                string kx = Key(d, "x"), ky = Key(d, "y");
                if (kx != null && ky != null && d.Count <= 3
                    && Key(d, "z") == null && IsNumber(d[kx]) && IsNumber(d[ky]))
                {
                    var p = f((Num(d[kx]), Num(d[ky])));
                    d[kx] = p.Item1; d[ky] = p.Item2;
                    return d;
                }
                foreach (var key in d.Keys.ToList()) d[key] = Map(d[key], f);
                return d;
            }
            return v;
        }

        public static RedlineItem CloneItem(RedlineItem m)
        {
            // The copy shares no objects with the original. It is not added to the tree or to
            // Items, and it keeps the original's Index.
            return new RedlineItem
            {
                Node = (Dictionary<string, object>)Clone(m.Node),
                Kind = m.Kind,
                Index = m.Index,
            };
        }

        public RedlineItem AddCloud(IList<(double, double)> points, byte r, byte g, byte b, int thickness)
        {
            var node = new Dictionary<string, object>
            {
                { "Type", "RedlineCloud" },
                { "Version", 1 },
                { "Thickness", thickness },
                { "Color", new object[] { r / 255.0, g / 255.0, b / 255.0 } },
                { "Points", points.Select(p => (object)new object[] { p.Item1, p.Item2 }).ToArray() },
            };
            return AppendNode(node, "Cloud");
        }

        // ---- custom clouds -------------------------------------------------
        // A custom cloud carries its base path and scallop parameters under a
        // private Type, so it can be re-edited and regenerated.

        public const string CustomCloudType = "FentarenCloud";

        public static bool IsCustomCloud(RedlineItem m)
        {
            // Uses the exact key "Type" and an exact value match, unlike the case-insensitive Key
            // lookups elsewhere.
            return m.Node.TryGetValue("Type", out var t) && CustomCloudType.Equals(t as string);
        }

        public RedlineItem AddCustomCloud(IList<(double, double)> basePath,
            double arcDeg, double major, double minor, bool flip,
            byte r, byte g, byte b, int thickness)
        {
            var node = new Dictionary<string, object>
            {
                { "Type", CustomCloudType },
                { "Version", 1 },
                { "Thickness", thickness },
                { "Color", new object[] { r / 255.0, g / 255.0, b / 255.0 } },
                { "Points", new object[0] },
                { "Base", basePath.Select(p => (object)new object[] { p.Item1, p.Item2 }).ToArray() },
                { "Arc", arcDeg }, { "Major", major }, { "Minor", minor }, { "Flip", flip },
            };
            // Points starts empty and is filled here before the node is stored.
            Regenerate(node);
            return AppendNode(node, "Cloud");
        }

        /// Recompute a custom cloud's scallops from its base path and parameters.
        /// Called after every change to the base path or parameters.
        public static void Regenerate(Dictionary<string, object> node)
        {
            // Precondition: Base, Arc, Major and Minor exist and Base is an array; otherwise this
            // throws. A Base entry that is not a pair becomes (0, 0), since Pair zeroes its
            // outputs.
            var basePath = ((object[])node["Base"])
                .Select(o => { Pair(o, out var x, out var y); return (x, y); }).ToList();
            // Only a stored boolean true counts; a missing or non-boolean Flip means false.
            bool flip = node.TryGetValue("Flip", out var f) && f is bool fb && fb;
            var path = CloudShapes.Scallop(basePath,
                Num(node["Arc"]), Num(node["Major"]), Num(node["Minor"]), flip, 5);
            node["Points"] = path.Select(p => (object)new object[] { p.Item1, p.Item2 }).ToArray();
        }

        /// Toggle which side the scallops bulge to and rebuild the points.
        public static void FlipCustomCloud(RedlineItem m)
        {
            bool flip = m.Node.TryGetValue("Flip", out var f) && f is bool fb && fb;
            m.Node["Flip"] = !flip;
            Regenerate(m.Node);
        }

        /// The same package with every cloud spelled as plain pen segments, for
        /// the strict formats that cannot hold a private markup type.
        public RedlineJson WithCloudsAsLines()
        {
            // The JSON round trip gives an independent copy, so this package is unchanged. Only
            // custom clouds are converted.
            var copy = Parse(ToJson());
            foreach (var c in copy.Items.Where(IsCustomCloud).ToList())
            {
                var pts = ((object[])c.Node["Points"]).Where(o => Pair(o, out _, out _)).ToList();
                // Precondition: Color, when present, is an array, as AddCustomCloud writes it; the
                // cast throws otherwise. Missing values fall back to [1, 0, 0] and 3.
                object colour = c.Node.TryGetValue("Color", out var cc) ? cc : new object[] { 1.0, 0.0, 0.0 };
                object th = c.Node.TryGetValue("Thickness", out var t) ? t : 3;
                copy.Remove(new[] { c });
                // Segment i joins point i to point i+1, wrapping around, so n points give n lines.
                // Four points give 0-1, 1-2, 2-3 and 3-0. With no points the cloud is only
                // removed.
                for (int i = 0; i < pts.Count; i++)
                    copy.AppendNode(new Dictionary<string, object>
                    {
                        { "Type", "RedlineLine" }, { "Version", 1 },
                        { "Thickness", th }, { "Color", ((object[])colour).ToArray() },
                        { "Start", pts[i] }, { "End", pts[(i + 1) % pts.Count] },
                    }, "Line");
            }
            return copy;
        }

        /// Reclaim clouds from a package whose clouds have been written out as
        /// plain RedlineLine members, so the private type and its parameters
        /// are gone from the package itself.
        ///
        /// Without this, reopening such a package would produce disconnected
        /// lines where there was a cloud. Grouping them back keeps the cloud
        /// selectable and retires the segments.
        public void GatherCustomClouds(IEnumerable<Dictionary<string, object>> remembered)
        {
            const double tol = 1e-4;   // model units; far below any drawn length
            (long, long) Cell(double x, double y) => ((long)Math.Floor(x / tol), (long)Math.Floor(y / tol));

            // Line endpoints are bucketed in a grid of tol-sized cells, so x = 0.00025 falls in
            // cell 2. The index is built once and is not updated as lines are removed; taken keeps
            // removed lines from matching again.
            var index = new Dictionary<(long, long), List<RedlineItem>>();
            foreach (var m in Items.Where(m => m.Kind == "Line"))
                foreach (var k in new[] { Key(m.Node, "Start"), Key(m.Node, "End") })
                {
                    if (k == null || !Pair(m.Node[k], out var x, out var y)) continue;
                    var key = Cell(x, y);
                    if (!index.TryGetValue(key, out var list)) index[key] = list = new List<RedlineItem>();
                    if (!list.Contains(m)) list.Add(m);
                }

            // Searching the 3x3 block of cells around a point catches endpoints just across a cell
            // border. SameSegment then applies the tighter 1e-6 test in either direction, so a
            // line stored reversed still matches.
            IEnumerable<RedlineItem> near(double x, double y)
            {
                var (cx, cy) = Cell(x, y);
                for (long i = cx - 1; i <= cx + 1; i++)
                    for (long j = cy - 1; j <= cy + 1; j++)
                        if (index.TryGetValue((i, j), out var l)) foreach (var m in l) yield return m;
            }

            var taken = new HashSet<RedlineItem>();
            foreach (var raw in remembered)
            {
                // This is a shallow copy, so Regenerate writes Points on the copy and the
                // remembered dictionary keeps its own. Base and the other values are shared.
                var node = new Dictionary<string, object>(raw);
                Regenerate(node);
                var path = ((object[])node["Points"])
                    .Select(o => { Pair(o, out var x, out var y); return (x, y); }).ToList();
                // Fewer than three points cannot form a closed cloud, so such entries are skipped.
                if (path.Count < 3) continue;

                var used = new List<RedlineItem>();
                var usedSet = new HashSet<RedlineItem>();
                bool ok = true;
                // Every segment of the regenerated path must match a distinct line that no earlier
                // cloud has claimed. This includes the closing segment from the last point back to
                // the first. One miss abandons this cloud and leaves its lines in place. Matching
                // relies on Regenerate reproducing exactly the points that WithCloudsAsLines wrote
                // out.
                for (int i = 0; i < path.Count && ok; i++)
                {
                    var (a, b) = (path[i], path[(i + 1) % path.Count]);
                    var match = near(a.Item1, a.Item2).FirstOrDefault(m =>
                        !usedSet.Contains(m) && !taken.Contains(m) && SameSegment(m, a, b));
                    if (match == null) ok = false; else { used.Add(match); usedSet.Add(match); }
                }
                if (!ok) continue;

                // Lines are removed only after the whole path has matched, so a partial match
                // never loses segments.
                Remove(used);
                taken.UnionWith(used);

                // Carry the display values the user last saw on the cloud's
                // segments, so their edit survives the round trip rather than
                // the colour and width reverting to the saved ones.
                var src = used[0];
                if (src.Node.TryGetValue("Color", out var col)) node["Color"] = col;
                if (src.Node.TryGetValue("Thickness", out var th)) node["Thickness"] = th;
                AppendNode(node, "Cloud");
            }
        }

        static bool SameSegment(RedlineItem m, (double X, double Y) a, (double X, double Y) b)
        {
            const double tol = 1e-6;
            bool Near(double p, double q) => Math.Abs(p - q) <= tol;
            string ks = Key(m.Node, "Start"), ke = Key(m.Node, "End");
            if (ks == null || ke == null || !Pair(m.Node[ks], out var x0, out var y0)
                || !Pair(m.Node[ke], out var x1, out var y1)) return false;
            return (Near(x0, a.X) && Near(y0, a.Y) && Near(x1, b.X) && Near(y1, b.Y))
                || (Near(x0, b.X) && Near(y0, b.Y) && Near(x1, a.X) && Near(y1, a.Y));
        }

        // ---- cloud templates ----------------------------------------------

        /// Serialise custom clouds verbatim, so they can be stored apart from
        /// the package and gathered back later.
        public string CustomCloudsJson()
        {
            return Serializer().Serialize(
                Items.Where(IsCustomCloud).Select(m => m.Node).ToArray());
        }

        public static List<Dictionary<string, object>> ParseCustomClouds(string json)
        {
            var list = new List<Dictionary<string, object>>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            // A top-level value that is not an array gives an empty list, and non-object entries
            // are skipped.
            var arr = Serializer().DeserializeObject(json) as object[];
            if (arr != null)
                foreach (var o in arr)
                    if (o is Dictionary<string, object> d) list.Add(d);
            return list;
        }

        /// Append a node to the root's Values list and track it as an item.
        RedlineItem AppendNode(Dictionary<string, object> node, string kind)
        {
            // When the root is missing or is not an object, a new collection becomes the root,
            // holding the markups of a top-level array.
            if (!(_root is Dictionary<string, object> root))
                _root = root = new Dictionary<string, object>
                    { { "Type", "RedlineCollection" }, { "Version", 1 }, { "Values", _root as object[] ?? new object[0] } };
            string key = Key(root, "Values") ?? "Values";

            List<object> list;
            if (root.TryGetValue(key, out var vals) && vals is object[] arr)
                list = arr.ToList();
            else
                list = new List<object>();
            list.Add(node);
            root[key] = list.ToArray();

            var item = new RedlineItem { Node = node, Kind = kind, Index = Items.Count + 1 };
            Items.Add(item);
            return item;
        }

        // ---- editing ------------------------------------------------------

        /// Every point a markup is drawn through, as (x, y) pairs, discovered
        /// from the shape's members rather than from a type name.
        public static List<(double X, double Y)> PointsOf(RedlineItem m)
        {
            var list = new List<(double, double)>();
            foreach (var kv in m.Node)
            {
                if (kv.Key.Equals("color", StringComparison.OrdinalIgnoreCase)
                    || kv.Key.Equals("colour", StringComparison.OrdinalIgnoreCase)) continue;
                // Only direct pair members and pairs one array level down are reported; x/y
                // objects and deeper nesting are not.
                if (Pair(kv.Value, out var x, out var y)) { list.Add((x, y)); continue; }
                if (kv.Value is object[] arr)
                    foreach (var o in arr)
                        if (Pair(o, out x, out y)) list.Add((x, y));
            }
            return list;
        }

        /// Reverse the order of a cloud's points.
        public static bool FlipCloud(RedlineItem m)
        {
            // For a custom cloud, the next Regenerate rebuilds Points from Base and undoes this
            // reversal. Returns false when there is no Points array.
            string k = Key(m.Node, "Points");
            if (k == null || !(m.Node[k] is object[] pts)) return false;
            m.Node[k] = pts.Reverse().ToArray();
            return true;
        }

        // ---- hit testing ---------------------------------------------------
        // Shapes serialise as defining data rather than geometry, so the
        // distances here are computed from that data, not from any cached
        // outline: boxes from two corner points, lines from two endpoints, and
        // anything else from its recorded points.

        public static RedlineItem HitTest(IEnumerable<RedlineItem> items,
            Func<double,double,(double X,double Y)> toScreen, double x, double y, double tol)
        {
            // Prefer the markup whose edge is nearest, if within tolerance;
            // otherwise the smallest markup under the cursor.
            RedlineItem under = null, onEdge = null;
            // Distances are in screen units after toScreen, and so is tol. The nearest edge is
            // tracked regardless of tol, and on a tie the earlier item wins.
            double underArea = double.MaxValue, edge = double.MaxValue;
            foreach (var m in items)
            {
                double d = Distance(m, toScreen, x, y, out bool inside, out double area);
                if (d < edge) { edge = d; onEdge = m; }
                // Only box-shaped markups report inside, so the fallback considers only those.
                if (inside && area < underArea) { underArea = area; under = m; }
            }
            if (onEdge != null && edge <= tol) return onEdge;
            return under;
        }

        static double Distance(RedlineItem m, Func<double,double,(double X,double Y)> toScreen,
                               double x, double y, out bool inside, out double area)
        {
            inside = false; area = 0;
            // One spatial value is tried by several member names: Min/Max or min/max
            // for an ellipse's bounding box, start/end or Start/End for a line, and
            // points or Points for a cloud. Key matching is case-insensitive.
            string kmn = Key(m.Node, "MinPoint", "min"), kmx = Key(m.Node, "MaxPoint", "max");
            string ks = Key(m.Node, "Start", "start"), ke = Key(m.Node, "End", "end");
            string kp = Key(m.Node, "Points", "points");

            if (kmn != null && kmx != null && Pair(m.Node[kmn], out var x0, out var y0) && Pair(m.Node[kmx], out var x1, out var y1))
            {
                var p0 = toScreen(x0, y0); var p1 = toScreen(x1, y1);
                double cx = (p0.X + p1.X) / 2, cy = (p0.Y + p1.Y) / 2;
                double rx = Math.Abs(p1.X - p0.X) / 2, ry = Math.Abs(p1.Y - p0.Y) / 2;
                // A flat box has no interior, so its distance is measured to the centre.
                if (rx < 1e-9 || ry < 1e-9) return Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                double nx = (x - cx) / rx, ny = (y - cy) / ry;
                double n = Math.Sqrt(nx * nx + ny * ny);
                inside = n <= 1.0;
                area = rx * ry;
                // This estimates the distance to the outline from the normalised radius n. For a
                // circle of radius 10, a click 15 from the centre gives n = 1.5 and distance 5.
                return Math.Abs(n - 1.0) * Math.Min(rx, ry);
            }
            if (ks != null && ke != null && Pair(m.Node[ks], out var ax, out var ay) && Pair(m.Node[ke], out var bx, out var by))
            {
                var p = toScreen(ax, ay); var q = toScreen(bx, by);
                return Segment(x, y, p.X, p.Y, q.X, q.Y);
            }
            if (kp != null && m.Node[kp] is object[] pts)
            {
                var scr = new List<(double X, double Y)>();
                foreach (var o in pts) if (Pair(o, out var px, out var py)) scr.Add(toScreen(px, py));
                // With no usable points the markup never wins.
                if (scr.Count == 0) return double.MaxValue;
                if (scr.Count == 1) return Math.Sqrt((x - scr[0].X) * (x - scr[0].X) + (y - scr[0].Y) * (y - scr[0].Y));
                double best = double.MaxValue;
                for (int i = 1; i < scr.Count; i++) best = Math.Min(best, Segment(x, y, scr[i - 1].X, scr[i - 1].Y, scr[i].X, scr[i].Y));
                // Only clouds close back to their first point; other polylines stay open.
                if (m.Kind == "Cloud") best = Math.Min(best, Segment(x, y, scr[scr.Count - 1].X, scr[scr.Count - 1].Y, scr[0].X, scr[0].Y));
                return best;
            }
            // Fall back to the nearest single point among the members.
            double d = double.MaxValue;
            foreach (var kv in m.Node)
            {
                if (Pair(kv.Value, out var px, out var py))
                {
                    var s = toScreen(px, py);
                    d = Math.Min(d, Math.Sqrt((x - s.X) * (x - s.X) + (y - s.Y) * (y - s.Y)));
                }
            }
            return d;
        }

        static double Segment(double x, double y, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // The projection is clamped to the segment, and a zero-length segment measures to its
            // start. For segment (0,0)-(10,0) and point (15,3), t clamps from 1.5 to 1, giving
            // distance √34 ≈ 5.83.
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / len2));
            double cx = ax + t * dx - x, cy = ay + t * dy - y;
            return Math.Sqrt(cx * cx + cy * cy);
        }

        // ---- duplication --------------------------------------------------

        /// Deep-copy the given markups with fresh nodes, so editing the copy
        /// cannot alter the original's colour and vice versa.
        public void Duplicate(IEnumerable<RedlineItem> items)
        {
            // Nodes are matched by reference, so a node from CloneItem matches nothing.
            var originals = new HashSet<object>(items.Select(i => i.Node), new RefEq());
            if (originals.Count == 0) return;
            // Each copy is inserted directly after its original in the same array.
            _root = Copy(_root, originals);
            // Items is rebuilt and every Kind recomputed, so previously held RedlineItem objects
            // leave Items, though their nodes stay in the tree.
            Items.Clear();
            Collect(_root, null);
            for (int i = 0; i < Items.Count; i++) Items[i].Index = i + 1;
        }

        static object Copy(object node, HashSet<object> originals)
        {
            switch (node)
            {
                case Dictionary<string, object> d:
                    foreach (var key in d.Keys.ToList())
                        d[key] = Copy(d[key], originals);
                    return d;

                case object[] a:
                    var outA = new List<object>();
                    foreach (var x in a)
                    {
                        outA.Add(Copy(x, originals));
                        // x has already been passed through Copy in place, so the clone is taken
                        // of the same dictionary that stays in the tree.
                        if (originals.Contains(x)) outA.Add(Clone(x));
                    }
                    return outA.ToArray();

                case System.Collections.ArrayList al:
                    var outL = new System.Collections.ArrayList();
                    foreach (var x in al)
                    {
                        outL.Add(Copy(x, originals));
                        if (originals.Contains(x)) outL.Add(Clone(x));
                    }
                    return outL;

                default:
                    return node;
            }
        }

        static object Clone(object o)
        {
            // After the JSON round trip the result shares nothing with the source, and numbers
            // come back as the serializer's parsed types.
            return Serializer().DeserializeObject(Serializer().Serialize(o));
        }

        // ---- removal / reordering -----------------------------------------

        /// Drop the given markups from the tree and from the item list.
        public void Remove(IEnumerable<RedlineItem> items)
        {
            // Nodes are matched by reference. Given items absent from the tree still leave Items,
            // and indexes are renumbered from 1.
            var gone = new HashSet<object>(items.Select(i => i.Node), new RefEq());
            _root = Strip(_root, gone);
            Items.RemoveAll(i => gone.Contains(i.Node));
            for (int i = 0; i < Items.Count; i++) Items[i].Index = i + 1;
        }

        static object Strip(object node, HashSet<object> gone)
        {
            switch (node)
            {
                case Dictionary<string, object> d:
                    foreach (var key in d.Keys.ToList())
                        d[key] = Strip(d[key], gone);
                    return d;

                case object[] a:
                    // Arrays at any depth are rebuilt without the removed nodes.
                    return a.Where(x => !gone.Contains(x)).Select(x => Strip(x, gone)).ToArray();

                case System.Collections.ArrayList al:
                    var list = new System.Collections.ArrayList();
                    foreach (var x in al) if (!gone.Contains(x)) list.Add(Strip(x, gone));
                    return list;

                default:
                    return node;
            }
        }

        sealed class RefEq : IEqualityComparer<object>
        {
            /// <summary>
            /// The new modifier hides the static object.Equals(object, object), which has the same
            /// signature. RuntimeHelpers.GetHashCode gives the identity hash even where a type
            /// overrides GetHashCode.
            /// </summary>
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>
        /// Items are in document order, and after Parse, Remove or Duplicate each Index is its
        /// position plus 1.
        /// </summary>
        public List<RedlineItem> Items { get; } = new List<RedlineItem>();
    }
}
