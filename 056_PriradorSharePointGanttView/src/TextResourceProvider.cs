/*
 * Binding converter that ignores the bound value and returns the text resource named by the
 * converter parameter; ConvertBack throws, so it suits one-way bindings only.
 */
namespace Prirador.SharePoint.GanttView
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class TextResourceProvider : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return TextResources.ResourceManager.GetString((String)parameter);
        }

        public Object ConvertBack(
            Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
