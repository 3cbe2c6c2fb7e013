// Stands in for Navisworks: the 3D view and what lies under a point of it. The stand-in draws
// nothing, so nothing lies under the cursor unless a subclass (a test's scene) says what does.
using System;

namespace Autodesk.Navisworks.Api
{
    [Flags]
    public enum KeyModifiers { None = 0, Shift = 1, Ctrl = 2, Alt = 4 }

    [Flags]
    public enum PickPrimitives { None = 0, Face = 1, Edge = 2, Vertex = 4, Point = 8 }

    public class PickItemResult
    {
        public PickItemResult(ModelItem modelItem, Point3D point, UnitVector3D normal)
        {
            ModelItem = modelItem;
            Point = point;
            Normal = normal;
        }

        public ModelItem ModelItem { get; }
        public Point3D Point { get; }
        public UnitVector3D Normal { get; }
    }

    public enum Cursor { Default, Pan }

    [Flags]
    public enum ViewRedrawRequests { Render = 1, OverlayRender = 2 }

    public class Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class View
    {
        private string _redlines = "";

        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;

        /// <summary>Redraws asked for since the view was made, by kind.</summary>
        public ViewRedrawRequests RedrawsRequested { get; private set; }
        public int RedrawCount { get; private set; }

        public void RequestDelayedRedraw(ViewRedrawRequests requests)
        {
            RedrawsRequested |= requests;
            RedrawCount++;
        }

        /// <summary>The markups drawn on the view, as the host's redline JSON.</summary>
        public string GetRedlines() => _redlines;

        public bool TrySetRedlines(string json)
        {
            _redlines = json ?? "";
            return true;
        }

        public virtual PickItemResult PickItemFromPoint(int x, int y) => null;

        public virtual PickItemResult PickItemFromPoint(int x, int y, int pixelWidth, bool closestOnly, PickPrimitives primitives) =>
            PickItemFromPoint(x, y);

        /// <summary>The stand-in has no camera to move, so zooming to the selection changes nothing.</summary>
        public void FocusOnCurrentSelection() { }
    }
}
