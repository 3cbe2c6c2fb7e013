using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// One draggable grip on a redline selection: where it sits, and either the
    /// endpoint(s) it carries or the box grip it is.
    /// </summary>
    public sealed class ReshapeHandle
    {
        /// <summary>
        /// In markup coordinates. Hit maps them to screen pixels through toScreen.
        /// </summary>
        public double X;
        public double Y;

        /// <summary>
        /// Set for an endpoint grip: the specific point(s) of specific redline(s).
        /// Endpoints within the join tolerance share one grip.
        /// </summary>
        public List<(RedlineItem Item, string Node)> Ends = new List<(RedlineItem Item, string Node)>();

        /// <summary>
        /// True for a grip on one or more line or arrow endpoints.
        /// </summary>
        public bool IsEnd => Ends.Count > 0;

        /// <summary>
        /// Set for a box grip: every markup the grip scales at once.
        /// </summary>
        public List<RedlineItem> Items = new List<RedlineItem>();

        /// <summary>
        /// Which box grip this is (0..7, see MarkupReshape.BoxPoint), or -1 when
        /// this handle is an endpoint rather than a box grip.
        /// </summary>
        public int Box = -1;

        /// <summary>
        /// Bounds of the point set this grip was generated from, with Y growing
        /// upward, so MaxY is the top edge.
        /// </summary>
        public double MinX, MinY, MaxX, MaxY;
    }

    /// <summary>
    /// Grips on redlines: on the endpoints of lines and arrows, and on the
    /// corners and edge midpoints of the selection's bounds.
    /// </summary>
    public static class MarkupReshape
    {
        /// <summary>
        /// Only lines and arrows have endpoints.
        /// </summary>
        public static bool HasEnds(RedlineItem m) => m.Kind == "Line" || m.Kind == "Arrow";

        /// <summary>
        /// Grips for a set of redlines: one per line or arrow endpoint (endpoints
        /// within <paramref name="joinTol"/> share one), then, when the points
        /// span more than <paramref name="minBox"/>, one per corner and edge
        /// midpoint of their bounds, driving every given markup at once.
        /// </summary>
        public static List<ReshapeHandle> HandlesFor(IList<RedlineItem> items, double joinTol, double minBox = 0)
        {
            var handles = new List<ReshapeHandle>();

            foreach (var item in items.Where(HasEnds))
            {
                foreach (var node in new[] { "Start", "End" })
                {
                    // An endpoint that cannot be read gets no grip.
                    if (!RedlineJson.TryGetPoint(item, node, out double x, out double y)) continue;

                    // Compared with the grip's position, which stays at the first endpoint joined.
                    // With joinTol 2, (11.5,9) joins a grip at (10,10), and the grip does not
                    // move.
                    var handle = handles.FirstOrDefault(h =>
                        Math.Abs(h.X - x) <= joinTol && Math.Abs(h.Y - y) <= joinTol);

                    if (handle == null)
                    {
                        handle = new ReshapeHandle { X = x, Y = y };
                        handles.Add(handle);
                    }

                    handle.Ends.Add((item, node));
                }
            }

            // The bounds cover every given item's points, not only those of lines and arrows.
            var pts = items.SelectMany(RedlineJson.PointsOf).ToList();

            // Fewer than two points have no bounds to grab.
            if (pts.Count < 2) return handles;

            double left = pts.Min(p => p.X), right = pts.Max(p => p.X);
            double bottom = pts.Min(p => p.Y), top = pts.Max(p => p.Y);

            // Bounds too small in both directions have no area to grab.
            if (right - left <= minBox && top - bottom <= minBox) return handles;

            // Box grips go after endpoint grips, so at an equal distance Hit picks the endpoint.
            // Each box grip gets its own copy of the item list.
            for (int box = 0; box < 8; box++)
            {
                var (hx, hy) = BoxPoint(box, left, bottom, right, top);

                handles.Add(new ReshapeHandle
                {
                    X = hx,
                    Y = hy,
                    Items = items.ToList(),
                    Box = box,
                    MinX = left, MinY = bottom, MaxX = right, MaxY = top,
                });
            }

            return handles;
        }

        /// <summary>
        /// Where grip <paramref name="i"/> sits on the bounds, with Y growing
        /// upward: 0 bottom-left, 1 bottom middle, 2 bottom-right, 3 right middle,
        /// 4 top-right, 5 top middle, 6 top-left, 7 left middle.
        ///
        /// Even indices are corners and scale both ways; odd indices are edge
        /// midpoints and scale along one axis only.
        /// </summary>
        public static (double X, double Y) BoxPoint(int i, double l, double b, double r, double t)
        {
            double midX = (l + r) / 2, midY = (b + t) / 2;

            switch (i)
            {
                case 0: return (l, b);
                case 1: return (midX, b);
                case 2: return (r, b);
                case 3: return (r, midY);
                case 4: return (r, t);
                case 5: return (midX, t);
                case 6: return (l, t);
                // Any index outside 0..6, including a negative one, lands on the left middle.
                default: return (l, midY);
            }
        }

        /// <summary>
        /// The handle under screen point (<paramref name="x"/>,<paramref name="y"/>),
        /// or null. <paramref name="toScreen"/> maps a handle's coordinates to
        /// screen pixels.
        /// </summary>
        public static ReshapeHandle Hit(
            IEnumerable<ReshapeHandle> handles,
            Func<double, double, (double X, double Y)> toScreen,
            double x, double y, double tol)
        {
            ReshapeHandle hit = null;
            // Starting at tol means only grips within tol can win.
            double best = tol;
            // Materialised once, since the list is walked twice.
            var list = handles.ToList();

            // Chebyshev throughout: grips are squares, and a circular test cuts
            // their corners off.
            foreach (var h in list)
            {
                var (px, py) = toScreen(h.X, h.Y);
                double d = Math.Max(Math.Abs(px - x), Math.Abs(py - y));
                // The first grip within tol is taken, and only a strictly closer one replaces it,
                // so ties go to the earlier grip.
                if (d < best || (hit == null && d <= tol)) { best = d; hit = h; }
            }

            if (hit != null) return hit;

            // The grips above win over the edges. A click between grips that
            // lands on an edge of the bounds picks that edge's midpoint grip.
            foreach (var h in list.Where(o => o.Box % 2 == 1))
            {
                var (ax, ay) = toScreen(h.MinX, h.MinY);
                var (bx, by) = toScreen(h.MaxX, h.MaxY);
                // The span is taken as min and max after mapping, so the test holds whether or not
                // toScreen flips an axis; each edge is measured where its own side maps to.
                double l = Math.Min(ax, bx), r = Math.Max(ax, bx);
                double b = Math.Min(ay, by), t = Math.Max(ay, by);
                // An edge also counts for a further tol past each of its ends.
                bool inX = x >= l - tol && x <= r + tol;
                bool inY = y >= b - tol && y <= t + tol;

                double d;
                switch (h.Box)
                {
                    case 1: d = inX ? Math.Abs(y - ay) : double.MaxValue; break;
                    case 5: d = inX ? Math.Abs(y - by) : double.MaxValue; break;
                    case 3: d = inY ? Math.Abs(x - bx) : double.MaxValue; break;
                    default: d = inY ? Math.Abs(x - ax) : double.MaxValue; break;
                }

                // best still equals tol here, so an edge exactly tol away counts. On a tie, the
                // later edge wins.
                if (d <= best) { best = d; hit = h; }
            }

            return hit;
        }

        /// <summary>
        /// Drags <paramref name="h"/> to (<paramref name="x"/>,<paramref name="y"/>).
        /// An endpoint grip moves its endpoints there; a box grip scales every
        /// markup about the opposite corner or edge, keeping the scaled bounds at
        /// least <paramref name="minSize"/> wide and high.
        /// </summary>
        public static void Apply(ReshapeHandle h, double x, double y, double minSize)
        {
            // Every joined endpoint goes to the same point, so the endpoints stay joined.
            if (h.IsEnd)
            {
                foreach (var (item, node) in h.Ends)
                    RedlineJson.SetPoint(item, node, x, y);
                return;
            }

            if (h.Items.Count == 0 || h.Box < 0) return;

            // Scaling is measured from the bounds stored on the grip when it was made.
            double left = h.MinX, bottom = h.MinY, right = h.MaxX, top = h.MaxY;

            // Edge midpoints scale along one axis only.
            bool scaleX = h.Box != 1 && h.Box != 5;
            bool scaleY = h.Box != 3 && h.Box != 7;
            // Grips 2, 3 and 4 lie on the right side, and 4, 5 and 6 on the top.
            bool rightSide = h.Box == 2 || h.Box == 3 || h.Box == 4;
            bool topSide = h.Box == 4 || h.Box == 5 || h.Box == 6;

            // The anchor is the opposite side.
            double ax = rightSide ? left : right;
            double ay = topSide ? bottom : top;
            double sx = 1, sy = 1;

            // Zero width keeps a scale of 1 instead of dividing by zero.
            if (scaleX && right - left > 1e-12)
            {
                // The dragged side stays at least minSize from the anchor, so it cannot cross it.
                // With left 0, right 100 and minSize 10, dragging grip 3 to x 4 gives 10 and a
                // scale of 0.1.
                double nx = rightSide ? Math.Max(x, ax + minSize) : Math.Min(x, ax - minSize);
                sx = (nx - ax) / ((rightSide ? right : left) - ax);
            }

            if (scaleY && top - bottom > 1e-12)
            {
                double ny = topSide ? Math.Max(y, ay + minSize) : Math.Min(y, ay - minSize);
                sy = (ny - ay) / ((topSide ? top : bottom) - ay);
            }

            foreach (var item in h.Items)
            {
                // Each point keeps its place relative to the anchor. With anchor 0 and scale 0.1,
                // x 50 becomes 5.
                RedlineJson.MapPoints(item, p => (ax + (p.Item1 - ax) * sx, ay + (p.Item2 - ay) * sy));
            }
        }
    }
}
