/*
 * Maps an upload status string to a bool for data binding: false only when it equals the Uploaded
 * status resource, otherwise true.
 */
using System;
using System.Windows.Data;

namespace Prirador.SharePoint.FileUploader
{
    public class UploadedToBoolConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-string values, including null, yield true.
            if (value is String)
            {
                return (String)value != Resources.FileStatus_Uploaded;
            }
            else return true;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
