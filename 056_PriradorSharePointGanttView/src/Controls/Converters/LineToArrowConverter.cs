/*
 * Turns a bound PointCollection into a PathGeometry with two figures: a polyline through the
 * points, and a filled triangular arrowhead at the last point that follows the direction of the
 * final segment. CreateArrowHead uses the local Vector struct and the rotation matrices built by
 * SetAngle to place the two wing points. A null collection, or a geometry whose bounds are
 * Rect.Empty, yields Geometry.Empty.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    internal class LineToArrowConverter : IValueConverter
    {
        private const int ARROW_SIDE_LENGTH = 6;
        private const int ANGLE_IN_DEGREES = 45;

        /// <summary>
        /// Fills in only the rotation part of the matrix, so the offsets stay as the caller left
        /// them (zero for a new Matrix). The angle is reduced modulo 360 and then converted to
        /// radians.
        /// </summary>
        private static void SetAngle(ref Matrix m, double angle)
        {
            angle %= 360;
            angle = angle * (Math.PI / 180);
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);
            m.M11 = cos;
            m.M12 = sin;
            m.M21 = -sin;
            m.M22 = cos;
        }

        public static PathFigure CreateArrowHead(Point start, Point end)
        {
            PathFigure pathFigure = new PathFigure();

            var side1 = new PolyLineSegment();
            var matrix1 = new Matrix();
            // This vector points back from the tip toward the previous point. It is normalized and
            // then scaled to length 4, so each wing of the arrow is 4 units long.
            Vector arrow = new Vector(start.X - end.X, start.Y - end.Y);
            arrow.Normalize();
            arrow = Vector.Multiply(arrow, 4d);

            LineToArrowConverter.SetAngle(ref matrix1, ANGLE_IN_DEGREES);
            // Rotating the back-vector by +45 and -45 degrees gives the two wing ends. For a
            // segment from (0,0) to (10,0), the back-vector is (-4,0) and the wings land near
            // (7.17,-2.83) and (7.17,2.83). The closed figure runs wing, tip, wing.
            pathFigure.StartPoint = Vector.Add(end, Vector.Multiply(arrow, matrix1));
            side1.Points.Add(end);

            matrix1 = new Matrix();
            LineToArrowConverter.SetAngle(ref matrix1, (-ANGLE_IN_DEGREES));
            side1.Points.Add(Vector.Add(end, Vector.Multiply(arrow, matrix1)));

            pathFigure.Segments.Add(side1);
            pathFigure.IsClosed = true;
            pathFigure.IsFilled = true;

            return pathFigure;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            PointCollection points = value as PointCollection;

            PathFigure pathFigure = new PathFigure(); ;
            if (points == null)
            {
                return Geometry.Empty;
            }

            if (points.Count > 0)
            {
                // The first point starts the figure and the rest go into one PolyLineSegment, so a
                // single point gives a figure with no segments.
                pathFigure.StartPoint = points[0];
                if (points.Count > 1)
                {
                    PointCollection subCollection = new PointCollection();
                    for (int i = 1; i < points.Count; i++)
                    {
                        subCollection.Add(points[i]);
                    }

                    PolyLineSegment polyline = new PolyLineSegment();
                    polyline.Points = subCollection;

                    pathFigure.Segments.Add(polyline);
                }
            }

            PathGeometry returnValue = new PathGeometry();

            returnValue.Figures.Add(pathFigure);

            // The arrowhead needs at least two points and uses only the last two, so it follows
            // the final segment and ignores earlier bends.
            if (points.Count > 1)
            {
                var p1 = points[points.Count - 1 - 1];
                var p2 = points[points.Count - 1];
                var arrowHead = CreateArrowHead(p1, p2);
                returnValue.Figures.Add(arrowHead);
            }

            if (returnValue.Bounds == Rect.Empty)
            {
                return Geometry.Empty;
            }

            return returnValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
