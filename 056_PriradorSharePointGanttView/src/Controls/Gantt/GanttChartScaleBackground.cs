/*
 * Renders the background time bands of the Gantt scale, with one GanttTimeBandBackground container
 * per band, and decides for each band whether it is working time by checking it against the
 * WorkTimeSchedule. Replacing the schedule calls UpdateTimeBands to refresh the bands. Level is
 * recalculated from the header info whenever that changes.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Prirador.SharePoint.GanttView.Controls;
    using Prirador.SharePoint.GanttView.Controls.Gantt;
    using Prirador.SharePoint.GanttView.Controls.Utils;

    public class GanttChartScaleBackground : BaseScaleRenderer
    {
        /// <summary>
        /// Level stays -1 until header info is first processed.
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(GanttChartScaleBackground), new PropertyMetadata(-1));
        public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttChartScaleBackground), new PropertyMetadata(null, new PropertyChangedCallback(GanttChartScaleBackground.OnWorkTimeScheduleChanged)));

        public GanttChartScaleBackground()
        {
            base.DefaultStyleKey = typeof(GanttChartScaleBackground);
        }

        private static void OnWorkTimeScheduleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttChartScaleBackground) d).UpdateTimeBands();
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            ((GanttTimeBandBackground) element).ClearBindings();
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Each generated container is given a reference to this renderer.
            return new GanttTimeBandBackground(this);
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already band backgrounds are used as they are, and any other item
            // gets a new container from GetContainerForItemOverride.
            return (item is GanttTimeBandBackground);
        }

        protected override bool IsWorkingTime(DateTime time, TimeScaleType tsType)
        {
            // Without a schedule, every band counts as working time, and scale types not handled
            // below also return true.
            if (this.WorkTimeSchedule != null)
            {
                // A band is working when CeilTime leaves the time inside the same band unit. For
                // example, if CeilTime moved Monday 12:30 to Monday 13:00, an Hours band at 12
                // would be non-working, while the Days band for Monday would still be working.
                DateTime time2 = (this.WorkTimeSchedule == null) ? time : this.WorkTimeSchedule.CeilTime(time);
                switch (tsType)
                {
                    case TimeScaleType.Hours:
                        if (time2.Date != time.Date)
                        {
                            return false;
                        }
                        return (time2.Hour == time.Hour);

                    case TimeScaleType.Days:
                        return (time2.Date == time.Date);

                    case TimeScaleType.Weeks:
                        return (time2.FirstDayOfWeek() == time.FirstDayOfWeek());

                    case TimeScaleType.Months:
                        // The year is compared as well, so the same month in a different year does
                        // not match.
                        if (time2.Year != time.Year)
                        {
                            return false;
                        }
                        return (time2.Month == time.Month);

                    case TimeScaleType.Years:
                        return (time2.Year == time.Year);
                }
            }
            return true;
        }

        protected override void OnHeaderInfoChanged()
        {
            // Level is set before the base handler runs, so any work that handler triggers reads
            // the updated value.
            this.Level = HeaderInfoUtils.GetLevels(base.HeaderInfo);
            base.OnHeaderInfoChanged();
        }

        public int Level
        {
            get
            {
                return (int) base.GetValue(LevelProperty);
            }
            set
            {
                base.SetValue(LevelProperty, value);
            }
        }

        protected override bool RequireTimeBandText
        {
            get
            {
                // Bands from this renderer are background only and carry no text.
                return false;
            }
        }

        public Prirador.SharePoint.GanttView.Controls.Gantt.WorkTimeSchedule WorkTimeSchedule
        {
            get
            {
                return (Prirador.SharePoint.GanttView.Controls.Gantt.WorkTimeSchedule) base.GetValue(WorkTimeScheduleProperty);
            }
            set
            {
                base.SetValue(WorkTimeScheduleProperty, value);
            }
        }
    }
}
