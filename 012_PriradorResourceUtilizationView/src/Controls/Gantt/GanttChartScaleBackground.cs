/*
 * Renders the Gantt chart's time-band backgrounds as an items control. Each item is wrapped in a
 * GanttTimeBandBackground container tied to this renderer. An optional WorkTimeSchedule decides
 * whether each band counts as working time. Assigning a new schedule calls UpdateTimeBands. A
 * header change stores the header's definition index in Level before the base handling runs, and
 * bands are drawn without text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.ResourceUtilization.View.Controls.Utils;
using Prirador.ResourceUtilization.View.Controls.Base;

namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    public class GanttChartScaleBackground : BaseScaleRenderer {
        public GanttChartScaleBackground() {
            this.DefaultStyleKey = typeof(GanttChartScaleBackground);
        }

        static void OnWorkTimeScheduleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((GanttChartScaleBackground)d).UpdateTimeBands();
        }
        /// <summary>
        /// The base cleanup runs first; only then are the container's bindings cleared, before it
        /// is reused for another item or discarded.
        /// </summary>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item) {
            base.ClearContainerForItemOverride(element, item);
            ((GanttTimeBandBackground)element).ClearBindings();
        }
        protected override DependencyObject GetContainerForItemOverride() {
            // Each new container receives this renderer as its owner.
            return new GanttTimeBandBackground(this);
        }
        /// <summary>
        /// Items that are already band backgrounds are used as their own containers instead of
        /// being wrapped.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) {
            return item is GanttTimeBandBackground;
        }
        /// <summary>
        /// A time counts as working when the schedule's nearest workday start falls in the same
        /// unit as the time at this scale. On the Days scale, a time whose nearest workday begins
        /// the next day has a different date, so the result is false. With no schedule, or an
        /// unlisted scale type, every time counts as working.
        /// </summary>
        protected override bool IsWorkingTime(DateTime time, TimeScaleType tsType) {
            if(WorkTimeSchedule != null) {
                DateTime workableTime = WorkTimeSchedule == null ? time : WorkTimeSchedule.BeginOfNearestWorkDay(time);
                switch(tsType) {
                    case TimeScaleType.Hours:
                        return workableTime.Date == time.Date && workableTime.Hour == time.Hour;
                    case TimeScaleType.Days:
                        return workableTime.Date == time.Date;
                    case TimeScaleType.Weeks:
                        // Weeks are compared by their start dates, so any day in the same week as
                        // the nearest workday start matches.
                        return TimeScaleCalculator.GetWeekStart(workableTime) == TimeScaleCalculator.GetWeekStart(time);
                    case TimeScaleType.Months:
                        return workableTime.Year == time.Year && workableTime.Month == time.Month;
                    case TimeScaleType.Years:
                        return workableTime.Year == time.Year;
                    default:
                        return true;
                }
            }
            return true;
        }
        protected override void OnHeaderInfoChanged() {
            // Level takes the header's index in the header definitions; it stays at its default of
            // -1 until the first header change.
            Level = IndexedTimeScaleHeaderDefinitions.GetIndex(HeaderInfo);
            base.OnHeaderInfoChanged();
        }
        #region Level
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register("Level", typeof(int), typeof(GanttChartScaleBackground), new PropertyMetadata(-1));
        public int Level {
            get { return (int)GetValue(LevelProperty); }
            set { SetValue(LevelProperty, value); }
        }
        #endregion

        /// <summary>
        /// Background bands draw only colour, so no band text is needed.
        /// </summary>
        protected override bool RequireTimeBandText { get { return false; } }
        #region WorkTimeSchedule
        /// <summary>
        /// Unlike Level, this property has a change callback, so replacing the schedule at runtime
        /// redraws the bands.
        /// </summary>
        public static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttChartScaleBackground), new PropertyMetadata(null, new PropertyChangedCallback(OnWorkTimeScheduleChanged)));
        public WorkTimeSchedule WorkTimeSchedule {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }
        #endregion
    }
}
