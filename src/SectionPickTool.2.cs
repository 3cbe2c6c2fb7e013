using System;
using Autodesk.Navisworks.Api;
using NApi  = Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>
    /// The id and vendor must match PluginId, which Activate looks the tool up by.
    /// </summary>
    [Plugin("FentarenSectionPick", "ZENDEZA", DisplayName = "FENTAREN Section Pick")]
    public class SectionPickTool : ToolPlugin
    {
        public const string PluginId = "FentarenSectionPick.ZENDEZA";

        internal static bool SnapToEdges;

        /// <summary>
        /// Set by whoever starts the pick; both are static, so only one pick is served at a time.
        /// </summary>
        internal static Action<Point3D, UnitVector3D> Picked;
        internal static Action Canceled;

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button,
                                       int x, int y, double timeOffset)
        {
            PickItemResult hit = null;
            try
            {
                // Snapping uses an 8-pixel search radius over vertices, edges and faces; the plain
                // pick only hits faces.
                hit = SnapToEdges
                    ? view.PickItemFromPoint(x, y, 8, false,
                        PickPrimitives.Vertex | PickPrimitives.Edge | PickPrimitives.TriangleEdge | PickPrimitives.Face)
                    : view.PickItemFromPoint(x, y);
            }
            catch { }

            // A miss is still consumed, so a click on empty space doesn't fall through to the
            // view.
            if (hit == null) return true;

            UnitVector3D normal = hit.Normal;
            // A snapped hit may land on an edge or vertex, where a neighbour-derived normal means
            // nothing, so the pick's own normal is kept.
            if (!SnapToEdges)
            {
                // Derive the face normal from the surface itself: the normal of
                // the triangle through the hit point and two points measured on
                // the model a few pixels away.
                var derived = NormalFromNeighbors(view, x, y, hit);
                if (derived != null) normal = derived;
            }
            Picked?.Invoke(hit.Point, normal);
            return true;
        }

        /// <summary>
        /// The plane through the hit point and two surface points nearby.
        /// Returns null when no pair of neighbours gives one.
        /// </summary>
        private static UnitVector3D NormalFromNeighbors(View view, int x, int y, PickItemResult hit)
        {
            Point3D c = hit.Point;
            // Tries close offsets first, then further ones and the opposite side, so a hit near a
            // face edge can still find two points on the same face.
            int[] offsets = { 2, 3, 5, -2, -3, -5, 8, -8 };

            foreach (int d in offsets)
            {
                var a = Pick(view, x + d, y);
                var b = Pick(view, x, y + d);
                // With hit.ModelItem null the same-object test is skipped and any two surface
                // points are accepted.
                if (a == null || b == null) continue;

                // A neighbour on a different object is a different plane.
                if (hit.ModelItem != null && !(Equals(a.ModelItem, hit.ModelItem) && Equals(b.ModelItem, hit.ModelItem)))
                    continue;

                double ux = a.Point.X - c.X, uy = a.Point.Y - c.Y, uz = a.Point.Z - c.Z;
                double vx = b.Point.X - c.X, vy = b.Point.Y - c.Y, vz = b.Point.Z - c.Z;
                // Cross product u × v. For example u = (1,0,0), v = (0,1,0) gives n = (0,0,1), len
                // 1.
                double nx = uy * vz - uz * vy;
                double ny = uz * vx - ux * vz;
                double nz = ux * vy - uy * vx;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);

                // Nearly parallel neighbours give a sliver, not a plane.
                double scale = Math.Sqrt(ux * ux + uy * uy + uz * uz) * Math.Sqrt(vx * vx + vy * vy + vz * vz);
                // len is |u||v|·sin θ, so the ratio test rejects angles under about 0.06°; the
                // absolute floor catches coincident points.
                if (len < 1e-12 || len < scale * 1e-3) continue;

                // Face the normal towards the viewpoint.
                try
                {
                    var viewpoint = Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentViewpoint.Value.Position;
                    // A negative dot product with the vector to the eye means the normal points
                    // away from the camera.
                    if (nx * (viewpoint.X - c.X) + ny * (viewpoint.Y - c.Y) + nz * (viewpoint.Z - c.Z) < 0)
                    {
                        nx = -nx; ny = -ny; nz = -nz;
                    }
                }
                catch { }

                // If the viewpoint can't be read the normal keeps its cross-product direction,
                // which may face either way.
                return new UnitVector3D(nx / len, ny / len, nz / len);
            }
            return null;
        }

        private static PickItemResult Pick(View view, int x, int y)
        {
            try { return view.PickItemFromPoint(x, y); }
            catch { return null; }
        }

        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            // 27 is the Escape key code.
            if (key == 27) { Canceled?.Invoke(); return true; }   // VK_ESCAPE
            return false;
        }

        /// <summary>
        /// A right-click cancels the pick and suppresses the host's context menu.
        /// </summary>
        public override bool ContextMenu(View view, int x, int y)
        {
            Canceled?.Invoke();
            return true;
        }

        /// <summary>
        /// Activates the tool and reports the tool it replaced, so cancelling can
        /// restore it; a custom or empty tool falls back to Select.
        /// </summary>
        internal static NApi.Tool Activate(Document doc)
        {
            // Read before switching, since SetCustomToolPlugin replaces it.
            var previous = doc.Tool.Value;
            var record   = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin(PluginId)
                            as ToolPluginRecord;
            if (record == null)
                throw new InvalidOperationException("The FENTAREN section pick tool isn't loaded.");
            // Loads the plugin on first use; the custom tool needs a live instance.
            var inst = record.LoadedPlugin ?? record.LoadPlugin();
            doc.Tool.SetCustomToolPlugin(inst);
            // CustomToolPlugin can't be restored without knowing which plugin, and None leaves no
            // tool, so both map to Select.
            return (previous == NApi.Tool.CustomToolPlugin || previous == NApi.Tool.None)
                ? NApi.Tool.Select
                : previous;
        }
    }
}
