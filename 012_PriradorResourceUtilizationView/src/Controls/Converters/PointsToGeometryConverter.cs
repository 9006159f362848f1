/*
 * Turns a polyline's points into the geometry of an arrow head at its final point; the line itself
 * is not part of the result.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    internal class PointsToGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            PointCollection pointCollection = value as PointCollection;
            if (pointCollection == null)
            {
                return Geometry.Empty;
            }
            PathGeometry pathGeometry = new PathGeometry();
            if (pointCollection.Count > 1)
            {
                // The arrow follows the last segment: for points (0,0), (10,0), (10,20)
                // CreateArrowHead receives (10,0) and (10,20).
                Point point2 = pointCollection[pointCollection.Count - 1 - 1];
                Point point3 = pointCollection[pointCollection.Count - 1];              
                pathGeometry.Figures.Add(PointsToArrowConverter.CreateArrowHead(point2, point3));
            }
            // With fewer than two points no figure is added and the bounds stay empty, so
            // Geometry.Empty is returned, the same as for a null input.
            if (pathGeometry.Bounds == Rect.Empty)
            {
                return Geometry.Empty;
            }
            return pathGeometry;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
