// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): only the members the add-in calls, with real math.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }

        public Point3d TransformBy(Matrix3d leftSide)
        {
            return new Point3d(leftSide[0, 0] * X + leftSide[0, 1] * Y + leftSide[0, 2] * Z + leftSide[0, 3],
                leftSide[1, 0] * X + leftSide[1, 1] * Y + leftSide[1, 2] * Z + leftSide[1, 3],
                leftSide[2, 0] * X + leftSide[2, 1] * Y + leftSide[2, 2] * Z + leftSide[2, 3]);
        }

        public double DistanceTo(Point3d point)
        {
            double dx = X - point.X, dy = Y - point.Y, dz = Z - point.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public Vector3d GetNormal()
        {
            double l = Length;
            return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l);
        }

        public Vector3d CrossProduct(Vector3d vector)
        {
            return new Vector3d(Y * vector.Z - Z * vector.Y, Z * vector.X - X * vector.Z, X * vector.Y - Y * vector.X);
        }

        // Parallel either way round; a zero vector is parallel to nothing.
        public bool IsParallelTo(Vector3d vector)
        {
            double l = Length * vector.Length;
            return l > 0 && CrossProduct(vector).Length <= 1e-10 * l;
        }
    }

    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Vector3d xAxis)
        {
            Xaxis = xAxis;
        }

        public Vector3d Xaxis { get; }
    }

    // A 4x4 affine matrix, row-major; only the identity is ever built.
    public struct Matrix3d
    {
        public static Matrix3d Identity { get { return new Matrix3d(); } }

        internal double this[int row, int column]
        {
            // Every element is read from its position alone, 1 on the diagonal and 0 elsewhere, so
            // any Matrix3d in this stub is the identity and TransformBy returns the point
            // unchanged. AutoCAD's Matrix3d returns the stored element.
            get { return row == column ? 1 : 0; }
        }

        public CoordinateSystem3d CoordinateSystem3d
        {
            // Only the X axis is filled in, taken from the first column. AutoCAD's
            // CoordinateSystem3d also carries the origin and the Y and Z axes.
            get { return new CoordinateSystem3d(new Vector3d(this[0, 0], this[1, 0], this[2, 0])); }
        }
    }

    public class Point2dCollection
    {
        readonly List<Point2d> items = new List<Point2d>();

        public int Add(Point2d value) { items.Add(value); return items.Count - 1; }
        public int Count { get { return items.Count; } }
        public Point2d this[int index] { get { return items[index]; } set { items[index] = value; } }
    }

    public class Point3dCollection
    {
        readonly List<Point3d> items = new List<Point3d>();

        public int Add(Point3d value) { items.Add(value); return items.Count - 1; }
        public int Count { get { return items.Count; } }
        public Point3d this[int index] { get { return items[index]; } set { items[index] = value; } }
    }

    public class DoubleCollection
    {
        readonly List<double> items = new List<double>();

        public int Add(double value) { items.Add(value); return items.Count - 1; }
    }
}
