using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// The raw redline interop.
    ///
    /// On Navisworks 2027 no redlines are read from a viewpoint and appending
    /// markup is not supported. The signatures are kept so the callers still
    /// compile.
    /// </summary>
    internal static class RedlineInterop
    {
        /// <summary>The viewpoint's raw redlines; always empty.</summary>
        public static List<LcOpRedline> Extras(SavedViewpoint sv)
            => new List<LcOpRedline>();

        /// <summary>
        /// Always 0, since Extras is always empty.
        /// </summary>
        public static int CloudCount(SavedViewpoint sv)
            => Extras(sv).Count(r => r.GetRedlineType() == LcOpRedlineType.Cloud);

        public static List<(double X, double Y)> Vertices(LcOpRedlineCloud c)
        {
            var points = c.GetPoints();
            var all = new List<(double X, double Y)>();
            for (int i = 0; i < points.Size(); i++)
            {
                var p = points.ItemAt(i);
                all.Add((p.X, p.Y));
            }

            // The raw list is copied out first, then reduced to the drawn ring.
            return VerticesOf(all);
        }

        /// <summary>
        /// The ring actually drawn out of a cloud's full coordinate list, which
        /// holds its vertices interleaved with other points: for an even count of
        /// at least four, the vertices are the points at even indices. Any other
        /// list is returned as a copy.
        /// </summary>
        public static List<(double X, double Y)> VerticesOf(IList<(double X, double Y)> all)
        {
            // Odd counts and lists under four points come back unchanged, as a new list.
            if (all.Count < 4 || all.Count % 2 != 0)
                return all.ToList();

            var ring = new List<(double X, double Y)>(all.Count / 2);
            // Eight points give the four at indices 0, 2, 4 and 6.
            for (int i = 0; i < all.Count; i += 2) ring.Add(all[i]);
            return ring;
        }

        /// <summary>
        /// Every cloud with its colour and thickness, as plain tuples so the
        /// caller does not need an interop assembly of its own.
        /// </summary>
        public static List<(List<(double X, double Y)> Points, byte R, byte G, byte B, int Thickness)>
            ReadClouds(SavedViewpoint sv)
        {
            var clouds = new List<(List<(double X, double Y)>, byte R, byte G, byte B, int Thickness)>();
            foreach (var r in Extras(sv))
            {
                if (!(r is LcOpRedlineCloud c)) continue;

                // Channels from 0..1 become bytes. For example, 0.5 times 255 is 127.5, which
                // Math.Round takes to the even 128.
                var color = c.GetLineColor();
                clouds.Add((
                    Vertices(c),
                    (byte)Math.Round(color.R * 255),
                    (byte)Math.Round(color.G * 255),
                    (byte)Math.Round(color.B * 255),
                    c.GetLineThickness()));
            }
            return clouds;
        }


        /// <summary>
        /// A cloud from the same points and style.
        ///
        /// The ring comes back closed: the first point is repeated at the end
        /// unless the last point already equals it.
        /// </summary>
        public static LcOpRedlineCloud MakeCloud(IEnumerable<(double X, double Y)> points, byte r, byte g, byte b, int thickness)
        {
            var list = new LcOpRedlinePointList();
            bool any = false; double firstX = 0, firstY = 0, lastX = 0, lastY = 0;

            foreach (var (x, y) in points)
            {
                list.Add(new Point2D(x, y));
                if (!any) { firstX = x; firstY = y; any = true; }
                lastX = x; lastY = y;
            }

            // Exact comparison, so a last point that is only near the first still gets the first
            // appended. (0,0), (1,0), (1,1) become four points ending at (0,0).
            if (any && (lastX != firstX || lastY != firstY))
                list.Add(new Point2D(firstX, firstY));

            var cloud = new LcOpRedlineCloud(list);
            // Bytes go back to 0..1, so 128 becomes about 0.502.
            cloud.SetLineColor(new Color(r / 255.0, g / 255.0, b / 255.0));
            cloud.SetLineThickness(thickness);
            return cloud;
        }

        /// <summary>
        /// A copy of a cloud, rebuilt from its vertices, colour and thickness.
        /// Any other redline is returned as it is.
        /// </summary>
        public static LcOpRedline Clone(LcOpRedline r)
        {
            if (r is LcOpRedlineCloud c)
            {
                var color = c.GetLineColor();
                // The copy holds only the vertices plus a closing point, not the full interleaved
                // list.
                return MakeCloud(
                    Vertices(c),
                    (byte)Math.Round(color.R * 255),
                    (byte)Math.Round(color.G * 255),
                    (byte)Math.Round(color.B * 255),
                    c.GetLineThickness());
            }

            // The same instance, not a copy.
            return r;
        }

        /// <summary>
        /// Adding markup to a saved viewpoint; not supported on Navisworks 2027.
        /// </summary>
        /// <param name="doc">Kept so callers do not change.</param>
        public static SavedViewpoint Append(
            Document doc, SavedViewpoint sv, IEnumerable<LcOpRedline> items)
        {
            // Always throws, so callers must expect NotSupportedException.
            throw new NotSupportedException(
                "Navisworks 2027 has no API for adding clouds or tags to a saved view.");
        }
    }
}
