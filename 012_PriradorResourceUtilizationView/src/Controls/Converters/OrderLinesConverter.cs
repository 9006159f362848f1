namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Struct representing a 2d vector.
    /// </summary>
    internal struct DirectionVector
    {
        internal double X;
        internal double Y;

        /// <summary>
        /// Initializes a new instance of the DirectionVector struct.
        /// </summary>
        /// <param name="dx">X coordinate.</param>
        /// <param name="dy">Y coordinate.</param>
        public DirectionVector(double dx, double dy)
        {
            this.X = dx;
            this.Y = dy;
        }

        /// <summary>
        /// Initializes a new instance of the DirectionVector struct.
        /// </summary>
        /// <param name="point">Point instance.</param>
        public DirectionVector(Point point)
            : this(point.X, point.Y)
        {
        }

        /// <summary>
        /// Get the vector length.
        /// </summary>
        /// <returns>Vector length.</returns>
        public double Length()
        {
            return Math.Sqrt((this.X * this.X) + (this.Y * this.Y));
        }

        /// <summary>
        /// Normalize the vector.
        /// </summary>
        public void Normalize()
        {
            // Scaling by the largest component first keeps the squares in Length within range for
            // very large or very small inputs; (3,4) becomes (0.75,1), length 1.25, then
            // (0.6,0.8).
            this = Divide(this, Math.Max(Math.Abs(this.X), Math.Abs(this.Y)));
            // Both divisions need a non-zero vector, so the two points passed to CreateArrowHead
            // must differ.
            this = Divide(this, this.Length());
        }

        /// <summary>
        /// Divides a vector instance by a number.
        /// </summary>
        /// <param name="vector">Vector instance.</param>
        /// <param name="val">Divisor.</param>
        /// <returns>New vector after division.</returns>
        public static DirectionVector Divide(DirectionVector vector, double val)
        {
            return Multiply(vector, 1.0 / val);
        }

        /// <summary>
        /// Multiples a vector instance to a number.
        /// </summary>
        /// <param name="vector">Vector instance.</param>
        /// <param name="val">Multiplier.</param>
        /// <returns>New vector after multiplication.</returns>
        public static DirectionVector Multiply(DirectionVector vector, double val)
        {
            return new DirectionVector(vector.X * val, vector.Y * val);
        }

        /// <summary>
        /// Converts a vector instance to point.
        /// </summary>
        /// <param name="vector">Vector instance.</param>
        /// <returns>A point.</returns>
        public static Point ToPoint(DirectionVector vector)
        {
            return new Point(vector.X, vector.Y);
        }

        /// <summary>
        /// Transforms a vector according to a transform matrix.
        /// </summary>
        /// <param name="vector">Vector instance.</param>
        /// <param name="m">Matrix instance.</param>
        /// <returns>Vector after transformation.</returns>
        public static DirectionVector Transform(DirectionVector vector, Matrix m)
        {
            return new DirectionVector(m.Transform(ToPoint(vector)));
        }

        /// <summary>
        /// Adds a vector instance to a point instance.
        /// </summary>
        /// <param name="vector">Vector instance.</param>
        /// <param name="point">Point instance.</param>
        /// <returns>Point after add operation.</returns>
        public static Point Offset(DirectionVector vector, Point point)
        {
            return new Point(point.X + vector.X, point.Y + vector.Y);
        }

        /// <summary>
        /// Adds a vector instance to a point instance.
        /// </summary>
        /// <param name="point">Point instance.</param>
        /// <param name="vector">Vector instant.</param>
        /// <returns>Point after add operation.</returns>
        public static Point Offset(Point point, DirectionVector vector)
        {
            return Offset(vector, point);
        }
    }

    /// <summary>
    /// Converter of Point Collection to a Path instance.
    /// </summary>
    internal class PointsToArrowConverter : IValueConverter
    {
        /// <summary>
        /// With the factor 2/3 applied in CreateArrowHead, each arrow side is 6 * 2 / 3 = 4 units
        /// long.
        /// </summary>
        private const int ARROW_LEN = 6;
        private const int ARROW_ANGLE = 45;

        /// <summary>
        /// Fills only the rotation part of the matrix and leaves the offset untouched; callers pass
        /// a fresh identity Matrix. Degrees are reduced modulo 360 and then turned into radians.
        /// </summary>
        private static void GetVectorTransform(ref Matrix matrix, double angle)
        {
            angle %= 360.0;
            angle *= (Math.PI / 180.0);
            double sinA = Math.Sin(angle);
            double cosA = Math.Cos(angle);
            matrix.M11 = cosA;
            matrix.M12 = sinA;
            matrix.M21 = -sinA;
            matrix.M22 = cosA;
        }

        /// <summary>
        /// Get a path with the arrow of an order line.
        /// </summary>
        /// <param name="beforeLast">Second to last point in the line.</param>
        /// <param name="last">Last point in the line, where the arrow should be placed.</param>
        /// <returns>Path instance with the arrow geometry.</returns>
        public static PathFigure CreateArrowHead(Point beforeLast, Point last)
        {
            var path = new PathFigure();
            PolyLineSegment polySeg = new PolyLineSegment();
            Matrix arrow;
            arrow = new Matrix();
            // Points from the tip back along the line, so the rotated copies land behind the tip
            // on both sides.
            DirectionVector unitVector = new DirectionVector(beforeLast.X - last.X, beforeLast.Y - last.Y);
            unitVector.Normalize();
            unitVector = DirectionVector.Multiply(unitVector, PointsToArrowConverter.ARROW_LEN * 2 / 3.0);
            PointsToArrowConverter.GetVectorTransform(ref arrow, PointsToArrowConverter.ARROW_ANGLE);
            // The first wing is rotated +45 degrees. With the second at -45, the head opens 90
            // degrees.
            path.StartPoint = DirectionVector.Offset(last, DirectionVector.Transform(unitVector, arrow));

            // The tip is the middle vertex, so the closed figure is the triangle wing, tip, wing.
            polySeg.Points.Add(last);

            // A fresh matrix is needed here because GetVectorTransform overwrites only the
            // rotation entries.
            arrow = new Matrix();
            PointsToArrowConverter.GetVectorTransform(ref arrow, -PointsToArrowConverter.ARROW_ANGLE);
            polySeg.Points.Add(DirectionVector.Offset(last, DirectionVector.Transform(unitVector, arrow)));

            path.Segments.Add(polySeg);
            // Closed and filled so the arrowhead draws as a solid triangle, not two strokes.
            path.IsClosed = true;
            path.IsFilled = true;
            return path;
        }

        /// <summary>
        /// Converts a PointCollection instance to a PathGeometry instance.
        /// </summary>
        /// <param name="value">PointCollection instance.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>A new PathGeometry instance.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a PointCollection gives an empty geometry rather than null.
            PointCollection values = value as PointCollection;
            var path = new PathFigure();
            if (values == null)
            {
                return Geometry.Empty;
            }

            if (values.Count > 0)
            {
                path.StartPoint = values[0];
                if (values.Count > 1)
                {
                    // Points after the first go into one polyline; the first point is only the
                    // figure start.
                    PointCollection tempCollection = new PointCollection();
                    for (int i = 1; i < values.Count; i++)
                    {
                        tempCollection.Add(values[i]);
                    }
                    
                    PolyLineSegment segment = new PolyLineSegment();
                    segment.Points = tempCollection;
                    path.Segments.Add(segment);
                }
            }

            PathGeometry g = new PathGeometry();
            g.Figures.Add(path);

            // The arrow needs two points to take its direction from the last segment, so a single
            // point gets no arrowhead.
            if (values.Count > 1)
            {
                Point beforeLast = values[values.Count - 1 - 1];
                Point last = values[values.Count - 1];
                g.Figures.Add(CreateArrowHead(beforeLast, last));
            }

            // Geometry.Empty is returned in place of a geometry with empty bounds.
            if (g.Bounds == Rect.Empty)
            {
                return Geometry.Empty;
            }

            return g;
        }

        /// <summary>
        /// Unused.
        /// </summary>
        /// <param name="value">Unused.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>Unused.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
