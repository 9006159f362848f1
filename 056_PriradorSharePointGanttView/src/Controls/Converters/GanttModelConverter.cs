/*
 * Turns a bound items source into a GanttModel for a GanttControl. A value that is already a
 * GanttModel is passed through unchanged; any other ICollection is wrapped in a new model built
 * from the control's dependency and summary-task settings, its field bindings, its resource source
 * and bindings, and its work-time schedule; every other value, including null, yields null. The
 * conversion is one-way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Data = Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    class GanttModelConverter : IValueConverter
    {
        /// <summary>
        /// The control is fixed at construction, and its properties are read each time Convert
        /// runs, so a model reflects the settings current at that moment.
        /// </summary>
        private GanttControl control;
        public GanttModelConverter(GanttControl control) {
            this.control = control;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is Data.GanttModel) {
                return value as Data.GanttModel;
            }
            if (value is System.Collections.ICollection) {                
                // Each call with a collection builds a fresh model, so a rebind produces a new
                // GanttModel rather than updating the previous one.
                Data.GanttModel gantt = new Data.GanttModel(value as System.Collections.ICollection,
                                                            this.control.ValidateDependencySetting,
                                                            this.control.EnforceDependencyConstraints,
                                                            this.control.AutoCalculateSummaryTaskTimes,
                                                            this.control.AutoCalculateSummaryTaskProgress,
                                                            this.control.IDBinding,
                                                            this.control.SortOrderBinding,
                                                            this.control.NameBinding,
                                                            this.control.IndentLevelBinding,
                                                            this.control.StartTimeBinding,
                                                            this.control.PreferredStartTimeBinding,
                                                            this.control.EffortBinding,
                                                            this.control.PredecessorIndicesBinding,
                                                            this.control.ProgressPercentBinding,
                                                            this.control.DescriptionBinding,
                                                            this.control.ResourceItemsSource,
                                                            this.control.ResourceNameBinding,
                                                            this.control.AssignedResourcesBinding,
                                                            this.control.WorkTimeSchedule);

                // CanShiftInProgressTasks is not a constructor argument, so it is copied onto the
                // model after construction and before it is returned.
                gantt.CanShiftInProgressTasks = this.control.CanShiftInProgressTasks;
                return gantt;
            }
			return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
