namespace Prirador.ResourceUtilization.View.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Converter to convert a ResourceInfo to a resource name.
    /// </summary>
    public class ResourceNameToIdConverter : IValueConverter
    {
        /// <summary>
        /// Convert a ResourceInfo to resource name.
        /// </summary>
        /// <param name="value">ResourceInfo instance.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>Resource name.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a ResourceInfo, including null, shows as an empty name.
            ResourceInfo resourceInfo = value as ResourceInfo;
            if (resourceInfo == null)
            {
                return string.Empty;
            }

            return resourceInfo.Name;
        }

        /// <summary>
        /// Converts a resource name into a ResourceInfo instance.
        /// </summary>
        /// <param name="value">Resource name.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>A ResourceInfo instance.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack always gives ID -1 and only the name. A null value gives an empty name
            // instead of null.
            if (value == null)
            {
                var resourceInfo = new ResourceInfo();
                resourceInfo.ID = -1;
                resourceInfo.Name = string.Empty;
                return resourceInfo;
            }

            ResourceInfo info = new ResourceInfo();
            info.ID = -1;
            info.Name = value.ToString();
            return info;
        }
    }
}
