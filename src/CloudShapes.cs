using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // ----------------------------------------------------------------------
    // Revision-cloud geometry (pure 2D math).
    //
    // Resampled shapes come back as a *closed*, clockwise polygon with
    // roughly uniform arc-length spacing, so the cloud builder can chop it
    // into bumps at an equal arch spacing.
    // ----------------------------------------------------------------------
    public static class CloudShapes
    {
        /// <summary>Axis-aligned rectangle.</summary>
        public static List<(double X, double Y)> Box(
            double x0, double y0, double x1, double y1, double arch)
        {
            double minX = Math.Min(x0, x1), maxX = Math.Max(x0, x1);
            double minY = Math.Min(y0, y1), maxY = Math.Max(y0, y1);
            var pts = new List<(double, double)>
            {
                (minX, minY), (minX, maxY), (maxX, maxY), (maxX, minY)
            };
            return Resample(pts, arch);
        }

        /// <summary>Axis-aligned ellipse, the smooth counterpart of Box.</summary>
        public static List<(double X, double Y)> Ellipse(
            double x0, double y0, double x1, double y1, double arch)
        {
            double cx = (x0 + x1) / 2.0, cy = (y0 + y1) / 2.0;
            double rx = Math.Abs(x1 - x0) / 2.0, ry = Math.Abs(y1 - y0) / 2.0;
            const int N = 180;
            var raw = new List<(double, double)>();
            for (int i = 0; i < N; i++)
            {
                // Start at angle pi and walk clockwise.
                double a = Math.PI - 2.0 * Math.PI * i / N;
                raw.Add((cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
            }
            return Resample(raw, arch);
        }

        /// <summary>Free-hand path defined by 2D points.</summary>
        public static List<(double X, double Y)> Path(
            IList<(double X, double Y)> points, double arch)
        {
            return Resample(points.ToList(), arch);
        }

        /// <summary>
        /// Hug the contour of the points: convex hull of the points, each
        /// padded by a ring of radius <paramref name="pad"/>, then resampled
        /// at ~arch spacing so the cloud builder can chop it into bumps.
        /// </summary>
        public static List<(double X, double Y)> Hug(
            IEnumerable<(double X, double Y)> points, double pad, double arch)
        {
            // Each point becomes a 16-gon of radius pad, so the hull approximates a rounded pad
            // around the points.
            const int N = 16;
            var raw = new List<(double, double)>();
            foreach (var (px, py) in points)
            {
                for (int i = 0; i < N; i++)
                {
                    double a = 2.0 * Math.PI * i / N;
                    raw.Add((px + pad * Math.Cos(a), py + pad * Math.Sin(a)));
                }
            }
            var hull = Hull(raw);
            // Fewer than 3 hull points cannot be resampled into a loop and come back as they are;
            // no points gives an empty list.
            return hull.Count >= 3 ? Resample(hull, arch) : hull;
        }

        /// <summary>
        /// Arc bumps riding a 2D path segment by segment. The path is
        /// resampled at the <paramref name="major"/> spacing first; the bump
        /// points themselves are returned as they are, not resampled again.
        /// flip=false puts the bumps on the left normal of the motion;
        /// flip=true on the right.
        /// </summary>
        public static List<(double X, double Y)> Scallop(
            IList<(double X, double Y)> path, double arcDeg,
            double major, double minor, bool flip, int samplesPerBump = 5)
        {
            var pts = new List<(double X, double Y)>();
            // Arc angle is clamped to 1..180 degrees and halved into radians. Example: 120 degrees
            // gives halfRad = pi/3.
            double halfRad = Math.Max(1.0, Math.Min(180.0, arcDeg)) * Math.PI / 360.0;
            double L = major;
            if (L <= 1e-12 || path.Count < 2) return pts;

            // Radius along the path and radius across it.
            double major0 = L / (2.0 * Math.Sin(halfRad));
            // Chosen so the bump rises by the minor height above its chord. Diverges as halfRad
            // nears 0; the 1-degree clamp keeps it finite.
            double minor0 = minor / (1.0 - Math.Cos(halfRad));

            path = Resample(path.ToList(), L);
            // A resampled loop has at least 3 points unless it had zero length; fewer means
            // nothing to scallop.
            if (path.Count < 3) return pts;
            for (int i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double segLen = Math.Sqrt(dx * dx + dy * dy);
                if (segLen < 1e-12) continue;
                double ux = dx / segLen, uy = dy / segLen;
                double nx = -uy, ny = ux;          // left normal
                if (flip) { nx = -nx; ny = -ny; }  // right normal

                double cx = (a.X + b.X) / 2.0, cy = (a.Y + b.Y) / 2.0;
                double sag = minor0 * Math.Cos(halfRad);  // chord depth
                // Scales the along-path radius so each bump spans its actual segment, which
                // resampling keeps near L.
                double scale = segLen / L;

                for (int k = 0; k < samplesPerBump; k++)
                {
                    // Theta sweeps from pi/2 + halfRad down, stopping one step short of pi/2 -
                    // halfRad; that end is the next bump's first point.
                    double theta = Math.PI / 2.0 + halfRad
                                 - 2.0 * halfRad * k / samplesPerBump;
                    double mj = major0 * Math.Cos(theta) * scale;
                    // Subtracting the sag puts the bump's ends on the chord and its peak at minor
                    // above it.
                    double mn = minor0 * Math.Sin(theta) - sag;
                    pts.Add((cx + mj * ux + mn * nx, cy + mj * uy + mn * ny));
                }
            }
            return pts;
        }

        /// <summary>Convex hull (monotone chain), CCW in a y-up frame.</summary>
        public static List<(double X, double Y)> Hull(
            IList<(double X, double Y)> pts)
        {
            var q = pts.Distinct()
                       .OrderBy(p => p.X)
                       .ThenBy(p => p.Y)
                       .ToList();
            // Two or fewer distinct points are returned sorted, not as a hull.
            if (q.Count < 3) return q;
            var lower = new List<(double, double)>();
            foreach (var p in q)
            {
                // Removing on zero cross also drops collinear points, keeping only corners.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2],
                                                 lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            // Upper-hull pops may not reach back into the finished lower hull.
            int lowerCount = lower.Count + 1;
            for (int i = q.Count - 2; i >= 0; i--)
            {
                var p = q[i];
                while (lower.Count >= lowerCount &&
                       Cross(lower[lower.Count - 2],
                             lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            // The last point repeats the first, closing the chain.
            lower.RemoveAt(lower.Count - 1);
            return lower;
        }

        internal static double Cross(
            (double X, double Y) o, (double X, double Y) a,
            (double X, double Y) b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        /// <summary>
        /// Outline ellipse for rubber-band preview (not resampled, kept
        /// smooth and continuous).
        /// </summary>
        public static List<(double X, double Y)> EllipseOutline(
            double x0, double y0, double x1, double y1, int n = 32)
        {
            double cx = (x0 + x1) / 2.0, cy = (y0 + y1) / 2.0;
            double rx = Math.Abs(x1 - x0) / 2.0, ry = Math.Abs(y1 - y0) / 2.0;
            var r = new List<(double, double)>();
            for (int i = 0; i < n; i++)
            {
                double a = 2.0 * Math.PI * i / n;
                r.Add((cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
            }
            return r;
        }

        /// <summary>
        /// Box cloud around the bounding box of all <paramref name="points"/>,
        /// padded by one arch on every side.
        /// </summary>
        public static List<(double X, double Y)> Around(
            IEnumerable<(double X, double Y)> points, double arch)
        {
            var pts = points.ToList();
            if (pts.Count == 0)
                return new List<(double, double)>();
            // Min and max are taken here, so input order does not matter.
            return Box(pts.Min(q => q.X) - arch, pts.Min(q => q.Y) - arch,
                       pts.Max(q => q.X) + arch, pts.Max(q => q.Y) + arch, arch);
        }

        /// <summary>
        /// Walk a set of 2D segments (p→q pairs) and return one vertex list
        /// chaining them together, or an empty list if there are no segments.
        /// </summary>
        /// <remarks>
        /// At each step a remaining segment touching the chain's end (either
        /// orientation, within <paramref name="tol"/>) is appended; failing
        /// that, one touching the chain's start is prepended; failing that,
        /// the first remaining segment is appended as is. A closing vertex
        /// equal to the first one is dropped.
        /// </remarks>
        public static List<(double X, double Y)> Chain(
            IList<((double X, double Y) P, (double X, double Y) Q)> segments, double tol)
        {
            var remaining = segments.ToList();
            if (remaining.Count == 0) return new List<(double X, double Y)>();

            var chain = new List<(double X, double Y)>
            {
                remaining[0].P, remaining[0].Q,
            };
            remaining.RemoveAt(0);

            bool same(
                (double X, double Y) p, (double X, double Y) q) =>
                Math.Abs(p.X - q.X) <= tol && Math.Abs(p.Y - q.Y) <= tol;

            while (remaining.Count > 0)
            {
                var tail = chain[chain.Count - 1];
                // Either endpoint may touch, so segments can be stored in any direction.
                int m = remaining.FindIndex(s => same(s.P, tail)
                                              || same(s.Q, tail));
                if (m >= 0)
                {
                    var seg = remaining[m];
                    chain.Add(same(seg.P, tail) ? seg.Q : seg.P);
                    remaining.RemoveAt(m);
                    continue;
                }

                var head = chain[0];
                m = remaining.FindIndex(s => same(s.P, head) || same(s.Q, head));
                if (m >= 0)
                {
                    var seg = remaining[m];
                    // Prepend the partner (whichever endpoint is not already
                    // at the chain's start) and keep walking away from there.
                    chain.Insert(0, same(seg.P, head) ? seg.Q : seg.P);
                    remaining.RemoveAt(m);
                    continue;
                }

                // A disconnected segment is appended directly, producing a jump in the chain.
                var seg2 = remaining[0];
                chain.Add(seg2.P);
                chain.Add(seg2.Q);
                remaining.RemoveAt(0);
            }

            // Only chains longer than two drop the closing duplicate, so a single segment is kept
            // whole.
            if (chain.Count > 2 && same(chain[0], chain[chain.Count - 1]))
                chain.RemoveAt(chain.Count - 1);
            return chain;
        }

        /// <summary>
        /// Signed area of a closed polygon (positive = counter-clockwise).
        /// </summary>
        public static double SignedArea(IList<(double X, double Y)> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var (x1, y1) = p[i];
                var (x2, y2) = p[(i + 1) % p.Count];
                a += x1 * y2 - x2 * y1;
            }
            return a / 2.0;
        }

        /// <summary>
        /// Walk a (possibly closed-back-on-itself) polyline and return an
        /// evenly spaced, closed vertex list. The loop is re-oriented to
        /// clockwise so every arch bulges outward.
        /// </summary>
        static List<(double X, double Y)> Resample(
            List<(double X, double Y)> path, double arch)
        {
            var closed = new List<(double X, double Y)>();
            // Too few points or a non-positive arch returns the input list itself, unresampled and
            // unreoriented.
            if (path.Count < 2 || arch <= 0) return path;

            // Positive signed area means counter-clockwise; reversing makes every resampled loop
            // clockwise. This reverses the caller's list in place.
            if (SignedArea(path) > 0) path.Reverse();

            double total = 0;
            for (int i = 0; i < path.Count; i++)
                total += Dist(path[i], path[(i + 1) % path.Count]);
            // A loop with no length gives an empty list, not the input.
            if (total < 1e-9) return closed;

            // Point count rounds total length over arch, never below 3. Example: a 10 by 4 box has
            // perimeter 28; with arch 3 that gives n = 9 and step about 3.11.
            int n = Math.Max(3, (int)Math.Round(total / arch));
            double step = total / n;

            double target = 0, acc = 0;
            // The closing edge back to the first vertex is walked too, so the result spaces points
            // around the whole loop.
            for (int i = 0; i < path.Count && closed.Count < n; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                double segLen = Dist(a, b);
                // The 1e-9 slack lets a target landing exactly on a segment end still be placed on
                // that segment despite rounding.
                while (target <= acc + segLen + 1e-9 && closed.Count < n)
                {
                    // A zero-length segment yields its start point instead of dividing by zero.
                    double t = segLen < 1e-12 ? 0 : (target - acc) / segLen;
                    closed.Add((a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                    target += step;
                }
                acc += segLen;
            }
            return closed;
        }

        static double Dist((double X, double Y) a, (double X, double Y) b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X)
                       + (a.Y - b.Y) * (a.Y - b.Y));
    }
}
