/*
 * A minimal mutable two-dimensional vector used for arrowhead geometry. It supports scaling,
 * length, normalization, conversion to and from Point, and transformation by a Matrix. Because it
 * is a struct, Normalize changes the instance in place.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    internal struct Vector
    {
        internal double X;
        internal double Y;

        public Vector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Vector(Point point)
            : this(point.X, point.Y)
        {
        }

        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y);
        }

        public void Normalize()
        {
            // Dividing by the larger absolute component first keeps the squares inside Length
            // small. For example, (3,4) becomes (0.75,1), whose length is 1.25, and dividing by
            // that gives (0.6,0.8).
            this = Divide(this, Math.Max(Math.Abs(X), Math.Abs(Y)));
            this = Divide(this, this.Length());
        }

        public static Vector Divide(Vector vector, double scalar)
        {
            return Multiply(vector, 1d / scalar);
        }

        public static Vector Multiply(Vector vector, double scalar)
        {
            return new Vector(vector.X * scalar, vector.Y * scalar);
        }

        public static Point ToPoint(Vector vector)
        {
            return new Point(vector.X, vector.Y);
        }

        /// <summary>
        /// The matrix is applied as a point transform, so its offset is added as well. A
        /// rotation-only matrix from SetAngle therefore gives a pure rotation.
        /// </summary>
        public static Vector Multiply(Vector vector, Matrix matrix)
        {
            return new Vector(matrix.Transform(ToPoint(vector)));
        }

        public static Point Add(Vector vector, Point point)
        {
            return new Point(point.X + vector.X, point.Y + vector.Y);
        }

        public static Point Add(Point point, Vector vector)
        {
            return Add(vector, point);
        }
    }
}
