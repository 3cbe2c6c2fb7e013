// Stands in for Navisworks: points, directions and boxes in model space.
using System;

namespace Autodesk.Navisworks.Api
{
    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>A direction of length one: the constructor normalises; a zero vector stays zero.</summary>
    public class UnitVector3D
    {
        public UnitVector3D(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length > 0) { x /= length; y /= length; z /= length; }
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
    }

    public class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>A box holding nothing.</summary>
        public BoundingBox3D()
            : this(new Point3D(double.MaxValue, double.MaxValue, double.MaxValue), new Point3D(double.MinValue, double.MinValue, double.MinValue))
        {
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;

        public BoundingBox3D Extend(BoundingBox3D other)
        {
            if (other == null || other.IsEmpty) return this;
            if (IsEmpty) return other;
            return new BoundingBox3D(
                new Point3D(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
                new Point3D(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
        }
    }
}
