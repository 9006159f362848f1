/*
 * Turns a polyline's points into a geometry that draws only its last segment, handing the final
 * two points to ɡ.ɑ. Input that is not a PointCollection, or that yields empty bounds, gives
 * Geometry.Empty.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    class LastSegmentGeometryConverter : IValueConverter
    {


        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            PointCollection points = value as PointCollection;
            if (points == null)
                return Geometry.Empty;

            PathGeometry geometry = new PathGeometry();

            // Only the last segment is displayed
            if (points.Count > 1) {
                // With four points this takes indexes 2 and 3; with fewer than two points no
                // figure is added and the empty-bounds check returns Geometry.Empty.
                Point from = points[points.Count - 1 - 1];
                Point to = points[points.Count - 1];
                geometry.Figures.Add(ɡ.ɑ(from, to));
            }

            if (geometry.Bounds == System.Windows.Rect.Empty)
                return Geometry.Empty;

            return geometry;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
