using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using System;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    /// <summary>A Navisworks tool that picks the first surface under a click and reports its point and normal back to <see cref="SectionPalette"/>.</summary>
    [Plugin("FentarenSectionPick", "ZENDEZA", DisplayName = "FENTAREN Section Pick")]
    public class SectionPickTool : ToolPlugin
    {
        public const string PluginId = "FentarenSectionPick.ZENDEZA";

        /// <summary>
        /// Static so callers without the Navisworks-created tool instance can set the mode and
        /// hooks.
        /// </summary>
        internal static bool SnapToEdges;
        internal static Action<Point3D, UnitVector3D> Picked;
        internal static Action Canceled;

        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            // Only the left button (1) picks; a right-click goes on to ContextMenu, which cancels.
            if (button != 1) return false;
            PickItemResult hit = null;
            // A picking exception counts as a miss and goes through the same early return.
            try { hit = SnapToEdges
                    ? view.PickItemFromPoint(x, y, 8, false, PickPrimitives.Face | PickPrimitives.Edge | PickPrimitives.Vertex)
                    : view.PickItemFromPoint(x, y); }
            catch { }
            // A click that strays off the model is just ignored.
            if (hit == null) return true;
            var n = hit.Normal;
            // When snapping, the hit's own normal is kept. Otherwise it is rebuilt from
            // neighbouring picks.
            if (!SnapToEdges)
            {
                var derived = NormalFromNeighbors(view, x, y, hit);
                if (derived != null) n = derived;
            }
            Picked?.Invoke(hit.Point, n);
            // Returning true consumes the click so no other tool acts on it.
            return true;
        }

        // The surface normal from two neighbouring picks on the same item, or null when none gives a usable one.
        static UnitVector3D NormalFromNeighbors(View view, int x, int y, PickItemResult hit)
        {
            var p = hit.Point;
            // Small offsets are tried first, then the other side, then wider ones. For example,
            // step 2 picks at (x+2, y) and (x, y+2).
            foreach (var step in new[] { 2, 3, 5, -2, -3, -5, 8, -8 })
            {
                var a = Pick(view, x + step, y);
                var b = Pick(view, x, y + step);
                if (a == null || b == null) continue;
                if (hit.ModelItem != null && (!Equals(a.ModelItem, hit.ModelItem) || !Equals(b.ModelItem, hit.ModelItem))) continue;   // don't bridge onto another surface
                double ax = a.Point.X - p.X, ay = a.Point.Y - p.Y, az = a.Point.Z - p.Z;
                double bx = b.Point.X - p.X, by = b.Point.Y - p.Y, bz = b.Point.Z - p.Z;
                // The cross product a × b. For example, a = (1,0,0) and b = (0,1,0) give (0,0,1).
                double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // len = |a||b|·sin θ, so the second test rejects nearly parallel offsets where sin
                // θ < 0.001, about 0.06°.
                if (len < 1e-12 || len < Math.Sqrt(ax * ax + ay * ay + az * az) * Math.Sqrt(bx * bx + by * by + bz * bz) * 1e-3) continue;
                // Turn it to face the camera.
                try
                {
                    var vp = Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentViewpoint.Value.Position;
                    // A negative dot product with the eye direction means the normal points away
                    // from the camera, so it is flipped.
                    if (nx * (vp.X - p.X) + ny * (vp.Y - p.Y) + nz * (vp.Z - p.Z) < 0) { nx = -nx; ny = -ny; nz = -nz; }
                }
                catch { /* keep it as it is */ }
                // Flipping the sign leaves len unchanged, so the result is still unit length.
                return new UnitVector3D(nx / len, ny / len, nz / len);
            }
            // If all eight steps fail, the caller keeps hit.Normal.
            return null;
        }
        static PickItemResult Pick(View view, int x, int y) { try { return view.PickItemFromPoint(x, y); } catch { return null; } }

        public override bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset)
        {
            if (key == 0x1B /* Esc */) { Canceled?.Invoke(); return true; }
            return false;
        }

        /// <summary>
        /// A right-click cancels the pick and is consumed, so no context menu opens.
        /// </summary>
        public override bool ContextMenu(View view, int x, int y) { Canceled?.Invoke(); return true; }

        /// <summary>Switch to the pick tool and return the tool to go back to afterwards: the one in use before, or Select.</summary>
        internal static Tool Activate(Document doc)
        {
            var before = doc.Tool.Value;
            var record = Application.Plugins.FindPlugin(PluginId) as ToolPluginRecord
                         ?? throw new InvalidOperationException("The FENTAREN section pick tool isn't loaded.");
            // Reuse the instance Navisworks already holds, and load it only if none exists.
            var plugin = record.LoadedPlugin ?? record.LoadPlugin();
            doc.Tool.SetCustomToolPlugin(plugin);
            // Fall back to Select when the previous tool was a custom plugin or None, so going
            // back never restarts a custom tool or leaves no tool active.
            return before != Tool.CustomToolPlugin && before != Tool.None ? before : Tool.Select;
        }
    }
}
