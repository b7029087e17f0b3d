// Stand-in for the CAD host's geometry types: points, vectors, scales and affine matrices.
using System;
using System.Globalization;

namespace ZwSoft.ZwCAD.Geometry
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

        public override string ToString() => Format.Numbers(X, Y);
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

        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1, (x, y, z) => new Point3d(x, y, z));

        public override string ToString() => Format.Numbers(X, Y, Z);
    }

    public struct Vector3d
    {
        public static readonly Vector3d ZAxis = new Vector3d(0, 0, 1);

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0, (x, y, z) => new Vector3d(x, y, z));

        public override string ToString() => Format.Numbers(X, Y, Z);
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor)
        {
        }

        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public override string ToString() => Format.Numbers(X, Y, Z);
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
        }

        public Point3d Origin { get; }

        public Vector3d Xaxis { get; }

        public Vector3d Yaxis { get; }
    }

    /// <summary>
    /// An affine transform: three rows of a 4x4 matrix whose last row is 0 0 0 1.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] m;

        private Matrix3d(double[] values)
        {
            m = values;
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 });

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });

        public static Matrix3d Scaling(double factor, Point3d center)
        {
            var shift = 1 - factor;
            return new Matrix3d(new double[] { factor, 0, 0, center.X * shift, 0, factor, 0, center.Y * shift, 0, 0, factor, center.Z * shift });
        }

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var len = axis.Length;
            double x = axis.X / len, y = axis.Y / len, z = axis.Z / len;
            double cos = Math.Cos(angle), sin = Math.Sin(angle), t = 1 - cos;
            var r = new double[]
            {
                t * x * x + cos, t * x * y - sin * z, t * x * z + sin * y, 0,
                t * x * y + sin * z, t * y * y + cos, t * y * z - sin * x, 0,
                t * x * z - sin * y, t * y * z + sin * x, t * z * z + cos, 0,
            };
            var moved = new Matrix3d(r).Apply(center.X, center.Y, center.Z, 1, (px, py, pz) => new Vector3d(px, py, pz));
            r[3] = center.X - moved.X;
            r[7] = center.Y - moved.Y;
            r[11] = center.Z - moved.Z;
            return new Matrix3d(r);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[12];
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < 4; col++)
                {
                    r[row * 4 + col] = a.m[row * 4] * b.m[col] + a.m[row * 4 + 1] * b.m[4 + col] + a.m[row * 4 + 2] * b.m[8 + col] + (col == 3 ? a.m[row * 4 + 3] : 0);
                }
            }
            return new Matrix3d(r);
        }

        internal T Apply<T>(double x, double y, double z, double w, Func<double, double, double, T> make)
        {
            var a = m ?? Identity.m;
            return make(a[0] * x + a[1] * y + a[2] * z + a[3] * w, a[4] * x + a[5] * y + a[6] * z + a[7] * w, a[8] * x + a[9] * y + a[10] * z + a[11] * w);
        }
    }

    internal static class Format
    {
        public static string Numbers(params double[] values) =>
            "(" + string.Join(",", Array.ConvertAll(values, v => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture))) + ")";
    }
}
