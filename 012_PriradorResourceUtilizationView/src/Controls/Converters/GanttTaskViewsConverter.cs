namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

    /// <summary>
    /// Converter of a GanttModel to a GanttTaskViewCollection.
    /// </summary>
    internal class GanttTaskViewsConverter : IValueConverter
    {
        /// <summary>
        /// Kept for the life of the converter and handed to every collection that Convert builds.
        /// </summary>
        private GanttControl control;

        /// <summary>
        /// Initializes a new instance of the GanttTaskViewsConverter class.
        /// </summary>
        /// <param name="_control">GanttControl used.</param>
        public GanttTaskViewsConverter(GanttControl _control)
        {
            this.control = _control;
        }

        /// <summary>
        /// Converts a GanttModel to GanttTaskViewCollection.
        /// </summary>
        /// <param name="value">GanttModel instance.</param>
        /// <param name="targetType">Unused.</param>
        /// <param name="parameter">Unused.</param>
        /// <param name="culture">Unused.</param>
        /// <returns>A GanttTaskViewCollection instance.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a GanttModel, including null, falls through to a null result.
            GanttModel model = value as GanttModel;
            if (model != null)
            {
                // A new collection is built on each call, so bound targets get a fresh instance
                // whenever the model changes.
                return new GanttTaskViewCollection(model, this.control);
            }

            return null;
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
            // One-way only: two-way bindings through this converter throw.
            throw new NotImplementedException();
        }
    }
}
