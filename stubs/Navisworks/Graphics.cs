// Stands in for Navisworks: drawing over the 3D view. The stand-in draws nothing on screen; it
// records each shape with the colour, opacity and line width it was drawn in.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public class Graphics
    {
        public sealed class Shape
        {
            public string Kind;
            public Point2D A, B;
            public double Radius;
            public bool Filled;
            public Color Color;
            public double Alpha, LineWidth;
            public ushort Stipple;
        }

        private Color _color = new Color(0, 0, 0);
        private double _alpha = 1, _lineWidth = 1;
        private ushort _stipple = 0xFFFF;

        public List<Shape> Drawn { get; } = new List<Shape>();
        public bool InWindowContext { get; private set; }
        public bool Blending { get; private set; }

        public void BeginWindowContext() => InWindowContext = true;
        public void EndWindowContext() => InWindowContext = false;
        public void Blend(bool on) => Blending = on;

        public void Color(Color color, double alpha)
        {
            _color = color;
            _alpha = alpha;
        }

        public void LineWidth(double width) => _lineWidth = width;
        /// <summary>
        /// The stub drops the factor and records only the pattern on later shapes; the Navisworks
        /// call also uses the factor to repeat each bit of the pattern.
        /// </summary>
        public void LineStipple(int factor, ushort pattern) => _stipple = pattern;

        public void Line(Point2D a, Point2D b) => Add("Line", a, b, 0, false);
        public void Rectangle(Point2D a, Point2D b, bool filled) => Add("Rectangle", a, b, 0, filled);
        public void Circle(Point2D centre, double radius, bool filled) => Add("Circle", centre, centre, radius, filled);

        private void Add(string kind, Point2D a, Point2D b, double radius, bool filled) => Drawn.Add(new Shape
        {
            Kind = kind, A = a, B = b, Radius = radius, Filled = filled,
            Color = _color, Alpha = _alpha, LineWidth = _lineWidth, Stipple = _stipple
        });
    }
}
