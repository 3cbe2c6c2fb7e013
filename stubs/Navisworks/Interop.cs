// Stands in for Navisworks: the raw redline types of its interop layer.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api.Interop
{
    public enum LcOpRedlineType { Freehand, Line, Ellipse, LineString, Cloud, Arrow, Text, Tag }

    public class LcOpRedlinePointList
    {
        private readonly List<Point2D> _points = new List<Point2D>();

        public void Add(Point2D point) => _points.Add(point);
        public int Size() => _points.Count;
        public Point2D ItemAt(int index) => _points[index];
    }

    public abstract class LcOpRedline
    {
        private Color _lineColor = new Color(1, 0, 0);
        private int _lineThickness = 1;

        public abstract LcOpRedlineType GetRedlineType();
        public Color GetLineColor() => _lineColor;
        public void SetLineColor(Color color) => _lineColor = color;
        public int GetLineThickness() => _lineThickness;
        public void SetLineThickness(int thickness) => _lineThickness = thickness;
    }

    public class LcOpRedlineCloud : LcOpRedline
    {
        private readonly LcOpRedlinePointList _points;

        public LcOpRedlineCloud(LcOpRedlinePointList points) { _points = points; }

        public override LcOpRedlineType GetRedlineType() => LcOpRedlineType.Cloud;
        public LcOpRedlinePointList GetPoints() => _points;
    }
}
