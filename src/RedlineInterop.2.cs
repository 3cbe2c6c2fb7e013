/*
 * Reads cloud and arrow annotations from a saved viewpoint, turns clouds into plain point lists
 * with 0–255 colour channels and back, and writes annotations by swapping the viewpoint for an
 * edited copy. Extras is the shared filter that CloudCount and ReadClouds build on. Clone rebuilds
 * a cloud through MakeCloud, using the same colour conversion as ReadClouds. Append adds items to
 * a copy, puts the copy at the original's position in its folder, and returns what the document
 * then holds under the original Guid.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>One annotation read out of a viewpoint.</summary>
    public sealed class RedlineItem
    {
        public string Kind;
        public int Index;

        internal Dictionary<string, object> Node;
    }

    /// <summary>
    /// Typed access to a viewpoint's annotations: reading and building clouds,
    /// and replacing a viewpoint with a copy that carries extra annotations.
    /// </summary>
    internal static class RedlineInterop
    {
        /// <summary>
        /// Keeps only cloud and arrow annotations, in list order. A null viewpoint or null list
        /// gives an empty list. An exception while reading ends the scan, and the items collected
        /// so far are still returned.
        /// </summary>
        public static List<LcOpRedline> Extras(SavedViewpoint sv)
        {
            var output = new List<LcOpRedline>();
            try
            {
                LcOpRedlineList rl = sv?.Redlines;
                if (rl == null) return output;

                for (int i = 0; i < rl.Size(); i++)
                {
                    LcOpRedline r = rl.ItemAt(i);
                    LcOpRedlineType t = r.GetRedlineType();
                    if (t == LcOpRedlineType.CloudType || t == LcOpRedlineType.ArrowType)
                        output.Add(r);
                }
            }
            catch { }
            return output;
        }

        /// <summary>Counts the clouds among the viewpoint's annotations.</summary>
        public static int CloudCount(SavedViewpoint sv)
        {
            int n = 0;
            foreach (LcOpRedline r in Extras(sv))
                if (r.GetRedlineType() == LcOpRedlineType.CloudType) n++;
            return n;
        }

        /// <summary>Typed outline + style of each cloud, in document order overall.</summary>
        public static List<(System.Collections.Generic.List<(double X, double Y)> Pts,
                            byte R, byte G, byte B, int Thickness)> ReadClouds(SavedViewpoint sv)
        {
            var output = new List<(System.Collections.Generic.List<(double, double)>, byte, byte, byte, int)>();
            foreach (LcOpRedline r in Extras(sv))
            {
                // Arrows pass Extras but are skipped here, so the result holds clouds only.
                if (!(r is LcOpRedlineCloud cloud)) continue;

                LcOpRedlinePointList pl = cloud.GetPoints();
                var pts = new System.Collections.Generic.List<(double, double)>();
                for (int i = 0; i < pl.Size(); i++)
                {
                    Point2D p = pl.ItemAt(i);
                    pts.Add((p.X, p.Y));
                }

                Color c = cloud.GetLineColor();
                // Channels are stored as fractions. Multiplying by 255 and rounding turns 0.5 into
                // 127.5, which Math.Round's default to-even rule makes 128.
                output.Add((pts,
                            (byte)Math.Round(c.R * 255),
                            (byte)Math.Round(c.G * 255),
                            (byte)Math.Round(c.B * 255),
                            cloud.GetLineThickness()));
            }
            return output;
        }

        /// <summary>Build a fresh cloud from typed values.</summary>
        public static LcOpRedlineCloud MakeCloud(
            System.Collections.Generic.IEnumerable<(double X, double Y)> points,
            byte r, byte g, byte b, int thickness)
        {
            var list = new LcOpRedlinePointList();
            foreach (var p in points)
                list.Add(new Point2D(p.X, p.Y));

            var cloud = new LcOpRedlineCloud(list);
            // This is the inverse of ReadClouds' conversion. For example, 128 becomes about 0.502,
            // which reads back as 128.
            cloud.SetLineColor(new Color(r / 255.0, g / 255.0, b / 255.0));
            cloud.SetLineThickness(thickness);
            return cloud;
        }

        /// <summary>Copies a cloud; any other annotation is returned as it is.</summary>
        public static LcOpRedline Clone(LcOpRedline r)
        {
            // Arrows and any other non-cloud annotation come back as the same object, not a copy.
            if (!(r is LcOpRedlineCloud cloud))
                return r;

            LcOpRedlinePointList pl = cloud.GetPoints();
            var pts = new List<(double, double)>();
            for (int i = 0; i < pl.Size(); i++)
            {
                Point2D p = pl.ItemAt(i);
                pts.Add((p.X, p.Y));
            }

            Color c = cloud.GetLineColor();
            // Only the points, line colour and line thickness are carried into the new cloud.
            return MakeCloud(pts,
                             (byte)Math.Round(c.R * 255),
                             (byte)Math.Round(c.G * 255),
                             (byte)Math.Round(c.B * 255),
                             cloud.GetLineThickness());
        }

        /// <summary>
        /// Replaces the viewpoint with a copy that carries the given annotations in addition
        /// to its own, and returns the replacement.
        /// </summary>
        public static SavedViewpoint Append(Document doc, SavedViewpoint sv, IEnumerable<LcOpRedline> items)
        {
            // The items go onto a copy rather than sv itself, because the change reaches the
            // document only when the copy replaces the original.
            var copy = (SavedViewpoint)sv.CreateCopy();
            LcOpRedlineList rl = copy.Redlines;
            foreach (LcOpRedline r in items)
                rl.Add(r);

            // A viewpoint with no parent is looked up among the root folder's children.
            GroupItem folder = sv.Parent ?? doc.SavedViewpoints.RootItem;
            int index = folder.Children.IndexOfGuid(sv.Guid);
            // If the Guid is no longer in that folder, nothing is replaced and the edited copy is
            // discarded.
            if (index < 0)
                throw new InvalidOperationException(
                    "The saved view moved while editing; try again.");

            doc.SavedViewpoints.ReplaceWithCopy(folder, index, copy);
            // Looks up the original Guid after the replacement. If the lookup yields nothing or
            // not a SavedViewpoint, the old sv is returned instead.
            return doc.SavedViewpoints.ResolveGuid(sv.Guid) as SavedViewpoint ?? sv;
        }
    }
}
