/*
 * Turns a bound items source into a GanttModel for the GanttControl given to the constructor.
 * Every binding path, scheduling flag, resource source and work time schedule is read from that
 * control's properties when Convert runs.
 */
using System;
using System.Collections;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    internal class GanttModelConverter : IValueConverter
    {
        private GanttControl _ganttControl;

        public GanttModelConverter(GanttControl ganttControl)
        {
            _ganttControl = ganttControl;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The GanttModel test comes first, so a model is returned as is whatever else it
            // implements, and only other collections are wrapped.
            if (value is GanttModel)
            {
                return value as GanttModel;
            }
            else if (value is ICollection)
            {              
                GanttModel ganttModel = new GanttModel(value as ICollection, _ganttControl.ValidateDependencySetting, _ganttControl.EnforceDependencyConstraints, _ganttControl.AutoCalculateSummaryTaskTimes, _ganttControl.AutoCalculateSummaryTaskProgress,
                     _ganttControl.IDBinding, _ganttControl.SortOrderBinding, _ganttControl.NameBinding, _ganttControl.IndentLevelBinding, _ganttControl.StartTimeBinding, _ganttControl.PreferredStartTimeBinding,
                     _ganttControl.EffortBinding, _ganttControl.PredecessorIndicesBinding, _ganttControl.ProgressPercentBinding, _ganttControl.DescriptionBinding, _ganttControl.ResourceItemsSource, _ganttControl.ResourceNameBinding, _ganttControl.AssignedResourcesBinding, _ganttControl.WorkTimeSchedule);

                // CanShiftInProgressTasks is not a constructor argument, so it is assigned on the
                // model after the model is built.
                ganttModel.CanShiftInProgressTasks = _ganttControl.CanShiftInProgressTasks;
                return ganttModel;
            }
          
            // Null, and any value that is neither a model nor an ICollection, gives null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
