using Prirador.ResourceUtilization.View.Controls.Utils;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    /// <summary>
    /// Infomation for a special line to be shown in the gantt chart
    /// </summary>
    public class SpecialLineInfo
    {
        /// <summary>
        /// Gets or sets the brush used to stroke the line
        /// </summary>
        public Brush LineBrush { get; set; }

        /// <summary>
        /// Gets or sets the date time the line resides on
        /// </summary>
        public DateTime LineDateTime { get; set; }

        /// <summary>
        /// Gets or sets the tool tip text for the special line object
        /// </summary>
        public string ToolTipText { get; set; }
    }

    /// <summary>
    /// Rendering for special lines in the gantt chart
    /// </summary>
    public class SpecialLines : BaseScaleRenderer
    {
        /// <summary>
        /// Swapping the collection moves the change handler to the new collection and redraws;
        /// after that, changes inside the collection trigger UpdateTimeBands.
        /// </summary>
        public static readonly DependencyProperty SpecialLineInfosProperty = DependencyProperty.Register("SpecialLineInfos", typeof(ObservableCollection<SpecialLineInfo>), typeof(SpecialLines), new PropertyMetadata(null, (obj, args) =>
        {
            ((SpecialLines)obj).OnSpecialLinesChanged(args);
        }));

        /// <summary>
        /// Identified the WorkTimeSchedule dependency property
        /// </summary>
        public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(SpecialLines), new PropertyMetadata(null, (obj, args) =>
        {
            ((SpecialLines)obj).UpdateTimeBands();
        }));

        /// <summary>
        /// Default constructor
        /// </summary>
        public SpecialLines()
        {
            this.DefaultStyleKey = typeof(SpecialLines);
            SpecialLineInfos = new ObservableCollection<SpecialLineInfo>();
        }

        /// <summary>
        /// Gets or sets the collection of spcecial line infos to show in the gantt chart
        /// </summary>
        public ObservableCollection<SpecialLineInfo> SpecialLineInfos
        {
            get { return (ObservableCollection<SpecialLineInfo>)GetValue(SpecialLineInfosProperty); }
            set { SetValue(SpecialLineInfosProperty, value); }
        }

        /// <summary>
        /// Gets or sets the work time schedule for the special lines
        /// </summary>
        public WorkTimeSchedule WorkTimeSchedule
        {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }

        private void ModelSpecialLines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateTimeBands();
        }

        private void OnSpecialLinesChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                ObservableCollection<SpecialLineInfo> info = e.OldValue as ObservableCollection<SpecialLineInfo>;
                info.CollectionChanged -= this.ModelSpecialLines_CollectionChanged;
            }

            if (e.NewValue != null)
            {
                ObservableCollection<SpecialLineInfo> info = e.NewValue as ObservableCollection<SpecialLineInfo>;
                info.CollectionChanged += this.ModelSpecialLines_CollectionChanged;
            }

            this.UpdateTimeBands();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Ctrl+Left is marked handled before the base runs, so that key is swallowed here.
            if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Generates x time bands for x specialLines
        /// </summary>
        public override void UpdateTimeBands()
        {
            //Clear current time bands
            this.TimeBands.Clear();

            // An empty or reversed view range leaves TimeBands cleared and creates no bands.
            if (ViewEndTime > ViewStartTime)
            {
                TimeBandCollection bands = new TimeBandCollection();

                if (this.SpecialLineInfos != null)
                {
                    foreach (SpecialLineInfo p in this.SpecialLineInfos)
                    {
                        TimeBand band = new TimeBand();
                        // A date before ViewStartTime gives a negative span and so a negative band
                        // width.
                        TimeSpan span = p.LineDateTime - ViewStartTime;

                        band.Tag = p;

                        switch (TimeScaleType)
                        {
                            case TimeScaleType.Hours:
                                band.Type = TimeScaleType.Hours;
                                band.Width = TimeScaleCalculator.ConvertScaleValue(this.TimeScaleType, TimeScaleType.Hours, span.TotalHours) * TimeBandWidth;
                                break;
                            case TimeScaleType.Days:
                                band.Type = TimeScaleType.Days;
                                band.Tag = p;
                                band.Width = TimeScaleCalculator.ConvertScaleValue(this.TimeScaleType, TimeScaleType.Days, span.TotalDays) * TimeBandWidth;
                                break;
                            case TimeScaleType.Weeks:
                                band.Type = TimeScaleType.Weeks;
                                band.Tag = p;
                                // Weeks are cut to whole weeks, so a date 13 days in lands at week
                                // 1.
                                band.Width = TimeScaleCalculator.ConvertScaleValue(this.TimeScaleType, TimeScaleType.Weeks, (int)(span.TotalDays / 7)) * TimeBandWidth;
                                break;
                            case TimeScaleType.Months:
                                band.Type = TimeScaleType.Months;
                                band.Tag = p;

                                int diffmonths;

                                DateTime start = ViewStartTime;
                                DateTime special = p.LineDateTime;
                                // Months count calendar boundaries, not elapsed time. For example,
                                // a start of Jan 31 and a line on Feb 1 are 1 month apart.
                                diffmonths = (special.Year - start.Year) * 12;

                                var month = p.LineDateTime.Month - start.Month;
                                diffmonths += month;

                                // The month count is passed with Months as its unit, as the
                                // other cases pass their own unit.
                                band.Width = TimeScaleCalculator.ConvertMonthYearScale(this.TimeScaleType, TimeScaleType.Months, diffmonths) * TimeBandWidth;
                                break;
                            case TimeScaleType.Years:
                                band.Type = TimeScaleType.Years;
                                band.Tag = p;
                                // Only the difference in years is used, so every date within one
                                // year maps to the same position. The count is already in years
                                // (ConvertScaleValue takes no year source).
                                band.Width = (p.LineDateTime.Year - ViewStartTime.Year) * TimeBandWidth;
                                break;
                            default:
                                break;
                        }

                        bands.Add(band);
                    }
                }

                //Set the time bands
                TimeBands = bands;
            }
        }
    }
}
