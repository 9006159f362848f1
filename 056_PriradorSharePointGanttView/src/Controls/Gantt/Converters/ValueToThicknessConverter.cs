/*
 * Turns a size into a Thickness applied only to the sides selected by a bit mask in the converter
 * parameter. The conversion is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Converters
{
    public class ValueToThicknessConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double size = (double)value;
            int sides = 0;
            Thickness thickness = new Thickness();
            // The parameter must be a boxed int: 8 is left, 4 top, 2 bottom and 1 right, so 10
            // sets left and bottom to the size. With no parameter, every side stays zero.
            if (parameter != null)
                sides = (int)parameter;
            if ((sides & 8) > 0)
                thickness.Left = size;
            if ((sides & 4) > 0)
                thickness.Top = size;
            if ((sides & 2) > 0)
                thickness.Bottom = size;
            if ((sides & 1) > 0)
                thickness.Right = size;
            return thickness;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("Not implemented.");
        }

    }
}
