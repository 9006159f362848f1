/*
 * Builds the row of time bands for one header of a Gantt time scale. UpdateTimeBands walks from
 * ViewStartTime to ViewEndTime in steps chosen by HeaderInfo.Type, labels each step, sizes it from
 * TimeBandWidth and stores the result in TimeBands for the ItemsControl to show. Changes to the
 * scale dependency properties or to HeaderInfo go through OnUpdatedScaleTimes to UpdateScope.Ⴅ.
 * The IRefreshable members run UpdateTimeBands only once a GanttControl ancestor has been found.
 * Widths are rounded to whole units with a running remainder, and the header collapses itself when
 * its first bands are narrower than the control's MinTimeBandWidthForHeaderVisibility.
 */
namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    
    
    public class BaseScaleRenderer : System.Windows.Controls.ItemsControl, Prirador.ResourceUtilization.View.Controls.Utils.IRefreshable {
        /// <summary>
        /// Cached ancestor, filled by the GanttControl getter the first time a lookup returns a
        /// non-null result.
        /// </summary>
        private GanttControl ganttControl;

        /// <summary>
        /// Shares its change callback with the band width and view times, so any change requests a
        /// refresh. UpdateTimeBands itself switches on HeaderInfo.Type, not on this value.
        /// </summary>
        public static readonly System.Windows.DependencyProperty TimeScaleTypeProperty = System.Windows.DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), typeof(BaseScaleRenderer),new System.Windows.PropertyMetadata(TimeScaleType.Days, new System.Windows.PropertyChangedCallback(OnScaleTimesPropertyChanged)));
        
        /// <summary>
        /// Base width that each band's converted duration is multiplied by; the default is 25.0.
        /// </summary>
        public static readonly System.Windows.DependencyProperty TimeBandWidthProperty = System.Windows.DependencyProperty.Register("TimeBandWidth", typeof(double), typeof(BaseScaleRenderer), new System.Windows.PropertyMetadata(25.0, new System.Windows.PropertyChangedCallback(OnScaleTimesPropertyChanged)));
        
        /// <summary>
        /// A change runs OnHeaderInfoChanged before OnUpdatedScaleTimes, so a subclass sees the new
        /// definition before the refresh is requested. While this is null, UpdateTimeBands leaves
        /// TimeBands empty.
        /// </summary>
        public static readonly System.Windows.DependencyProperty HeaderInfoProperty = System.Windows.DependencyProperty.Register("HeaderInfo", typeof(TimeScaleHeaderDefinition), typeof(BaseScaleRenderer), new System.Windows.PropertyMetadata(null, new System.Windows.PropertyChangedCallback(OnHeaderInfoPropertyChanged)));
        
        /// <summary>
        /// Has no change callback. UpdateTimeBands replaces the whole collection at the end of each
        /// run rather than refilling the existing one.
        /// </summary>
        public static readonly System.Windows.DependencyProperty TimeBandsProperty = System.Windows.DependencyProperty.Register("TimeBands", typeof(TimeBandCollection), typeof(BaseScaleRenderer), new System.Windows.PropertyMetadata((System.Windows.PropertyChangedCallback)null));
        
        /// <summary>
        /// The DateTime.Now default is evaluated once, when the static field is initialized, and is
        /// shared by every instance. UpdateTimeBands builds bands only when ViewEndTime is strictly
        /// after ViewStartTime.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ViewEndTimeProperty = System.Windows.DependencyProperty.Register("ViewEndTime", typeof(System.DateTime), typeof(BaseScaleRenderer), new System.Windows.PropertyMetadata(System.DateTime.Now, new System.Windows.PropertyChangedCallback(OnScaleTimesPropertyChanged)));
        
        public static readonly System.Windows.DependencyProperty ViewStartTimeProperty = System.Windows.DependencyProperty.Register("ViewStartTime", typeof(System.DateTime), typeof(BaseScaleRenderer), new System.Windows.PropertyMetadata(System.DateTime.Now, new System.Windows.PropertyChangedCallback(OnScaleTimesPropertyChanged)));
        
        /// <summary>
        /// Gives each instance its own collection; a collection default in the property metadata
        /// would be one object shared by all instances.
        /// </summary>
        public BaseScaleRenderer() {
            TimeBands = new TimeBandCollection();
        }
        
        public TimeScaleType TimeScaleType {
            get {
                return ((TimeScaleType)(GetValue(TimeScaleTypeProperty)));
            }
            set {
                SetValue(TimeScaleTypeProperty, value);
            }
        }
        
        public double TimeBandWidth {
            get {
                return ((double)(GetValue(TimeBandWidthProperty)));
            }
            set {
                SetValue(TimeBandWidthProperty, value);
            }
        }
        
        /// <summary>
        /// Looked up with AncestorLocator.Ⴃ and cached only when found; while it stays null, the
        /// lookup is repeated on every access.
        /// </summary>
        public GanttControl GanttControl {
            get {
                if ((ganttControl == null)) {
                    ganttControl = AncestorLocator.Ⴃ<GanttControl>(this);
                }
                return ganttControl;
            }
        }
        
        public TimeScaleHeaderDefinition HeaderInfo {
            get {
                return ((TimeScaleHeaderDefinition)(GetValue(HeaderInfoProperty)));
            }
            set {
                SetValue(HeaderInfoProperty, value);
            }
        }
        
        /// <summary>
        /// When overridden to return false, bands are created with empty Text and ToolTipText, and
        /// no label callback or formatting runs.
        /// </summary>
        protected virtual bool RequireTimeBandText {
            get {
                return true;
            }
        }
        
        public TimeBandCollection TimeBands {
            get {
                return ((TimeBandCollection)(GetValue(TimeBandsProperty)));
            }
            set {
                SetValue(TimeBandsProperty, value);
            }
        }
        
        public System.DateTime ViewEndTime {
            get {
                return ((System.DateTime)(GetValue(ViewEndTimeProperty)));
            }
            set {
                SetValue(ViewEndTimeProperty, value);
            }
        }
        
        public System.DateTime ViewStartTime {
            get {
                return ((System.DateTime)(GetValue(ViewStartTimeProperty)));
            }
            set {
                SetValue(ViewStartTimeProperty, value);
            }
        }
        
        /// <summary>
        /// Drops minutes, seconds and fractions, so 09:47:12.5 becomes 09:00:00. The constructor
        /// used yields DateTimeKind.Unspecified whatever the input's Kind was.
        /// </summary>
        private System.DateTime TruncateToHour(System.DateTime time) {
            return new System.DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0);
        }
        
        /// <summary>
        /// Rounds a band width down to a whole number and carries the lost fraction into the next
        /// call, so the rounded widths of a run add up to within one unit of the exact total.
        /// Example with 12.4 three times from remainder 0: 12.4 gives 12 (remainder 0.4), 12.8
        /// gives 12 (0.8), 13.2 gives 13 (0.2), for a total of 37 against 37.2. Each case in
        /// UpdateTimeBands resets the remainder to 0 before its loop.
        /// </summary>
        private double SnapWidth(double width, ref double remainder) {
            width = (width + remainder);
            double whole = System.Math.Floor(width);
            remainder = (width - whole);
            return whole;
        }
        
        /// <summary>
        /// Shared by TimeScaleType, TimeBandWidth, ViewStartTime and ViewEndTime.
        /// </summary>
        private static void OnScaleTimesPropertyChanged(System.Windows.DependencyObject sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            ((BaseScaleRenderer)(sender)).OnUpdatedScaleTimes();
        }
        
        private static void OnHeaderInfoPropertyChanged(System.Windows.DependencyObject sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            ((BaseScaleRenderer)(sender)).OnHeaderInfoChanged();
            ((BaseScaleRenderer)(sender)).OnUpdatedScaleTimes();
        }
        
        /// <summary>
        /// The default marks every band as working time. The Custom case passes
        /// CustomTimeScaleTypeHint.EquivalentType here instead of a fixed scale type.
        /// </summary>
        protected virtual bool IsWorkingTime(System.DateTime time, TimeScaleType tsType) {
            return true;
        }
        
        /// <summary>
        /// Hook for subclasses, called before the refresh request whenever HeaderInfo changes.
        /// </summary>
        protected virtual void OnHeaderInfoChanged() {
        }
        
        /// <summary>
        /// Does not call UpdateTimeBands itself; it only passes this instance to UpdateScope.Ⴅ.
        /// </summary>
        protected virtual void OnUpdatedScaleTimes() {
            Prirador.ResourceUtilization.View.Controls.Utils.UpdateScope.Ⴅ(this, null);
        }
        
        /// <summary>
        /// Ignores state and performs the same full rebuild as TotalUpdate.
        /// </summary>
        void Prirador.ResourceUtilization.View.Controls.Utils.IRefreshable.PartialUpdate(object state) {
            ((Prirador.ResourceUtilization.View.Controls.Utils.IRefreshable)(this)).TotalUpdate();
        }
        
        /// <summary>
        /// The band loops read GanttControl.MinTimeBandWidthForHeaderVisibility, so the rebuild
        /// waits until a GanttControl ancestor exists.
        /// </summary>
        void Prirador.ResourceUtilization.View.Controls.Utils.IRefreshable.TotalUpdate() {
            if ((this.GanttControl != null)) {
                UpdateTimeBands();
            }
        }
        
        /// <summary>
        /// Clears TimeBands first, so an empty or reversed view range or a null HeaderInfo leaves
        /// no bands. Otherwise bands go into a fresh collection that replaces TimeBands at the end,
        /// even when a case stopped early after collapsing the header. A HeaderInfo.Type outside
        /// the handled cases yields an empty collection and leaves Visibility unchanged.
        /// </summary>
        public virtual void UpdateTimeBands() {
            TimeBands.Clear();
            if (((ViewEndTime > ViewStartTime) && (HeaderInfo != null))) {
                double remainder;
                double remainingDays;
                System.DateTime current;
                System.TimeSpan span = System.TimeSpan.Zero;
                TimeBandCollection bands = new TimeBandCollection();
                switch (HeaderInfo.Type) {
                    case Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Hours:
                        // The band count is the whole number of hours in the range, truncated: a
                        // 5.5-hour range gives 5 bands, starting at ViewStartTime and one hour
                        // apart.
                        span = (ViewEndTime - ViewStartTime);
                        Visibility = System.Windows.Visibility.Visible;
                        remainder = 0;
                        int hour;
                        for (hour = 0; (hour < (int)span.TotalHours); hour = (hour + 1)) {
                            System.DateTime time = (ViewStartTime + System.TimeSpan.FromHours(hour));
                            string text = string.Empty;
                            string toolTip = string.Empty;
                            if (RequireTimeBandText) {
                                // When HeaderInfo.av_ is true, text and tooltip are read back from
                                // labelArgs after the call to HeaderInfo.Ⴀ. Otherwise the text
                                // comes from TextFormat or the two-digit hour, and the tooltip is
                                // the short date plus the current UI culture's short time.
                                if (HeaderInfo.av_) {
                                    TimeLabelEventArgs labelArgs = new TimeLabelEventArgs(time);
                                    HeaderInfo.Ⴀ(labelArgs);
                                    text = labelArgs.Text;
                                    toolTip = labelArgs.Label;
                                }
                                else {
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat)) {
                                        text = time.ToString("HH");
                                    }
                                    else {
                                        text = time.ToString(HeaderInfo.TextFormat);
                                    }
                                    string timePattern = System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortTimePattern;
                                    toolTip = (time.ToString("d") + (" " + time.ToString(timePattern)));
                                }
                            }
                            TimeBand band = new TimeBand();
                            band.Text = text;
                            band.ToolTipText = toolTip;
                            band.Type = TimeScaleType.Hours;
                            // Every hour band has the same nominal width: one hour passed through
                            // ConvertScaleValue against HeaderInfo.TimeScaleType, times
                            // TimeBandWidth. SnapWidth spreads the fractions, so some bands end up
                            // one unit wider than others.
                            band.Width = this.SnapWidth((Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.ConvertScaleValue(HeaderInfo.TimeScaleType, Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Hours, 1) * TimeBandWidth), ref remainder);
                            band.IsWorkingTime = IsWorkingTime(time, TimeScaleType.Hours);
                            band.Tag = time;
                            bands.Add(band);
                            // Only the first band is checked. If one hour is narrower than the
                            // control's minimum, the header collapses and the loop stops, leaving
                            // that single band.
                            if (((bands.Count == 1) && (bands[0].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility))) {
                                Visibility = System.Windows.Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    case Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Days:
                        Visibility = System.Windows.Visibility.Visible;
                        remainder = 0;
                        // Steps to each following midnight. The <= test also adds a band for the
                        // day of ViewEndTime, even when ViewEndTime is exactly midnight: 18:00 on
                        // day D to 00:00 on day D+2 gives bands for D, D+1 and D+2.
                        for (System.DateTime day = ViewStartTime; (day <= ViewEndTime); day = (day.Date + System.TimeSpan.FromDays(1))) {
                            double dayFraction = 1;
                            // A start in the middle of a day gets a partial band measured by the
                            // hour alone, ignoring minutes: a start at 18:30 gives 1 - 18/24 =
                            // 0.25 of a day. Later iterations fall on midnight and get 1.
                            if ((day.Date < day)) {
                                dayFraction = (1 - (day.Hour / 24.0));
                            }
                            string text = string.Empty;
                            string toolTip = string.Empty;
                            if (RequireTimeBandText) {
                                if (HeaderInfo.av_) {
                                    TimeLabelEventArgs labelArgs = new TimeLabelEventArgs(day);
                                    HeaderInfo.Ⴀ(labelArgs);
                                    text = labelArgs.Text;
                                    toolTip = labelArgs.Label;
                                }
                                else {
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat)) {
                                        // Without a label callback or format, the text is the day
                                        // of the month and the tooltip is the short date.
                                        int dayNumber = day.Day;
                                        text = dayNumber.ToString();
                                    }
                                    else {
                                        text = day.ToString(HeaderInfo.TextFormat);
                                    }
                                    toolTip = day.ToString("d");
                                }
                            }
                            TimeBand band = new TimeBand();
                            band.Text = text;
                            band.ToolTipText = toolTip;
                            band.Type = TimeScaleType.Days;
                            band.Width = this.SnapWidth((Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.ConvertScaleValue(HeaderInfo.TimeScaleType, Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Days, dayFraction) * TimeBandWidth), ref remainder);
                            band.IsWorkingTime = IsWorkingTime(day, TimeScaleType.Days);
                            band.Tag = day;
                            bands.Add(band);
                            // Collapses only when both of the first two days are too narrow, so a
                            // small partial first day alone does not hide the header.
                            if ((((bands.Count == 2) 
                                        && (bands[0].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility)) 
                                        && (bands[1].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility))) {
                                Visibility = System.Windows.Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    case Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Weeks:
                        span = (ViewEndTime - ViewStartTime);
                        // remainingDays counts down to zero. Each band takes the part of the week
                        // given by GetWeekFraction, capped at the days still remaining.
                        remainingDays = span.TotalDays;
                        current = ViewStartTime;
                        Visibility = System.Windows.Visibility.Visible;
                        remainder = 0;
                        while ((remainingDays > 0)) {
                            double weekDays = Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.GetWeekFraction(current);
                            // Moves current back by 7 - weekDays days, and the label and Tag use
                            // that shifted date. The AddDays(7) after the band then lands exactly
                            // weekDays past where the iteration began: with weekDays 3 and start
                            // S, current becomes S - 4 and the next iteration starts at S + 3.
                            current = current.AddDays((weekDays - 7));
                            // The last band is shortened to what is left; for example, 2.5 days
                            // remaining with weekDays 7 gives 2.5.
                            weekDays = ((weekDays > remainingDays) ? remainingDays : weekDays);
                            string text = string.Empty;
                            string toolTip = string.Empty;
                            if (RequireTimeBandText) {
                                if (HeaderInfo.av_) {
                                    TimeLabelEventArgs labelArgs = new TimeLabelEventArgs(current);
                                    HeaderInfo.Ⴀ(labelArgs);
                                    text = labelArgs.Text;
                                    toolTip = labelArgs.Label;
                                }
                                else {
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat)) {
                                        text = current.ToString(DateFormatProvider.Ⴁ());
                                    }
                                    else {
                                        text = current.ToString(HeaderInfo.TextFormat);
                                    }
                                    // The tooltip runs from current to seven days later.
                                    toolTip = (current.ToString("d") + (" - " + current.AddDays(7).ToString("d")));
                                }
                            }
                            TimeBand band = new TimeBand();
                            band.Text = text;
                            band.ToolTipText = toolTip;
                            band.Type = TimeScaleType.Weeks;
                            // Weeks are sized by their day count converted from Days, not as whole
                            // weeks, so partial weeks get proportionally narrower bands.
                            band.Width = this.SnapWidth((Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.ConvertScaleValue(HeaderInfo.TimeScaleType, Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Days, weekDays) * TimeBandWidth), ref remainder);
                            band.IsWorkingTime = IsWorkingTime(current, TimeScaleType.Weeks);
                            band.Tag = current;
                            bands.Add(band);
                            remainingDays = (remainingDays - weekDays);
                            current = current.AddDays(7);
                            if ((((bands.Count == 2) 
                                        && (bands[0].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility)) 
                                        && (bands[1].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility))) {
                                Visibility = System.Windows.Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    case Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Months:
                        span = (ViewEndTime - ViewStartTime);
                        remainingDays = span.TotalDays;
                        current = ViewStartTime;
                        Visibility = System.Windows.Visibility.Visible;
                        remainder = 0;
                        while ((remainingDays > 0)) {
                            // The band length comes from GetRemainingDaysInMonth, capped by
                            // remainingDays. current then advances by that many days, so the next
                            // band starts where this one ends.
                            double monthDays = Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.GetRemainingDaysInMonth(current);
                            monthDays = ((monthDays > remainingDays) ? remainingDays : monthDays);
                            string text = string.Empty;
                            string toolTip = string.Empty;
                            if (RequireTimeBandText) {
                                if (HeaderInfo.av_) {
                                    TimeLabelEventArgs labelArgs = new TimeLabelEventArgs(current);
                                    HeaderInfo.Ⴀ(labelArgs);
                                    text = labelArgs.Text;
                                    toolTip = labelArgs.Label;
                                }
                                else {
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat)) {
                                        // "Y" is the .NET year-month pattern. The tooltip runs
                                        // from current to the last calendar day of its month.
                                        text = current.ToString("Y");
                                    }
                                    else {
                                        text = current.ToString(HeaderInfo.TextFormat);
                                    }
                                    System.DateTime monthEnd = new System.DateTime(current.Year, current.Month, System.DateTime.DaysInMonth(current.Year, current.Month));
                                    toolTip = (current.ToString("d") + (" - " + monthEnd.ToString("d")));
                                }
                            }
                            TimeBand band = new TimeBand();
                            band.Text = text;
                            band.ToolTipText = toolTip;
                            band.Type = TimeScaleType.Months;
                            band.Width = this.SnapWidth((Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.ConvertScaleValue(HeaderInfo.TimeScaleType, Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Days, monthDays) * TimeBandWidth), ref remainder);
                            band.IsWorkingTime = IsWorkingTime(current, TimeScaleType.Months);
                            band.Tag = current;
                            bands.Add(band);
                            remainingDays = (remainingDays - monthDays);
                            current = current.AddDays(monthDays);
                            // Only the second band's width is compared, so a narrow partial first
                            // month alone never collapses the header.
                            if (((bands.Count == 2) 
                                        && (bands[1].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility))) {
                                Visibility = System.Windows.Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    case Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Years:
                        span = (ViewEndTime - ViewStartTime);
                        remainingDays = span.TotalDays;
                        current = ViewStartTime;
                        Visibility = System.Windows.Visibility.Visible;
                        remainder = 0;
                        while ((remainingDays > 0)) {
                            // Same stepping as months, using GetRemainingDaysInYear for the length
                            // of each band.
                            double yearDays = Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.GetRemainingDaysInYear(current);
                            yearDays = ((yearDays > remainingDays) ? remainingDays : yearDays);
                            string text = string.Empty;
                            string toolTip = string.Empty;
                            if (RequireTimeBandText) {
                                if (HeaderInfo.av_) {
                                    TimeLabelEventArgs labelArgs = new TimeLabelEventArgs(current);
                                    HeaderInfo.Ⴀ(labelArgs);
                                    text = labelArgs.Text;
                                    toolTip = labelArgs.Label;
                                }
                                else {
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat)) {
                                        text = current.ToString("yyyy");
                                    }
                                    else {
                                        text = current.ToString(HeaderInfo.TextFormat);
                                    }
                                    // The tooltip runs from current to the day before the same
                                    // date one year later.
                                    toolTip = (current.ToString("d") + (" - " + current.AddYears(1).AddDays(-1).ToString("d")));
                                }
                            }
                            TimeBand band = new TimeBand();
                            band.Text = text;
                            band.ToolTipText = toolTip;
                            band.Type = TimeScaleType.Years;
                            band.Width = this.SnapWidth((Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.ConvertScaleValue(HeaderInfo.TimeScaleType, Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Days, yearDays) * TimeBandWidth), ref remainder);
                            band.IsWorkingTime = IsWorkingTime(current, TimeScaleType.Years);
                            band.Tag = current;
                            bands.Add(band);
                            remainingDays = (remainingDays - yearDays);
                            current = current.AddDays(yearDays);
                            // Same rule as months, but this case skips the check when GanttControl
                            // is null.
                            if ((((bands.Count == 2) 
                                        && (null != this.GanttControl)) 
                                        && (bands[1].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility))) {
                                Visibility = System.Windows.Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    case Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Custom:
                        span = (ViewEndTime - ViewStartTime);
                        // The hint must be set before anything is built, because its
                        // EquivalentType is passed to IsWorkingTime for every band.
                        if ((HeaderInfo.CustomTimeScaleTypeHint == null)) {
                            throw new System.ArgumentNullException("TimeScaleHeaderDefinition.CustomTimeScaleTypeHint");
                        }
                        Visibility = System.Windows.Visibility.Visible;
                        remainder = 0;
                        // Intervals start from ViewStartTime truncated to the hour. rangeArgs is
                        // passed to HeaderInfo.Ⴁ, and its VisibleTimes list is then read back as
                        // the band boundaries.
                        System.DateTime customStart = this.TruncateToHour(ViewStartTime);
                        ViewRangeEventArgs rangeArgs = new ViewRangeEventArgs(customStart, ViewEndTime);
                        HeaderInfo.Ⴁ(rangeArgs);
                        // An empty list becomes a single boundary at ViewEndTime, and customStart
                        // is always inserted first, so N entries give N bands unless the header
                        // collapses.
                        if ((rangeArgs.VisibleTimes.Count == 0)) {
                            rangeArgs.VisibleTimes.Add(ViewEndTime);
                        }
                        rangeArgs.VisibleTimes.Insert(0, customStart);
                        for (int index = 0; (index < (rangeArgs.VisibleTimes.Count - 1)); index = (index + 1)) {
                            System.DateTime intervalStart = rangeArgs.VisibleTimes[index];
                            System.DateTime intervalHourStart = this.TruncateToHour(intervalStart);
                            string text = string.Empty;
                            string toolTip = string.Empty;
                            if (RequireTimeBandText) {
                                // Unlike the fixed scales, HeaderInfo.Ⴀ is called for every band
                                // regardless of av_. TextFormat or the day number, and a
                                // date-plus-time tooltip, fill only the parts it leaves empty.
                                TimeLabelEventArgs labelArgs = new TimeLabelEventArgs(intervalStart);
                                HeaderInfo.Ⴀ(labelArgs);
                                text = labelArgs.Text;
                                toolTip = labelArgs.Label;
                                if (string.IsNullOrEmpty(text)) {
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat)) {
                                        text = intervalHourStart.Day.ToString();
                                    }
                                    else {
                                        text = intervalHourStart.ToString(HeaderInfo.TextFormat);
                                    }
                                }
                                if (string.IsNullOrEmpty(toolTip)) {
                                    string timePattern = System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortTimePattern;
                                    toolTip = (intervalHourStart.ToString("d") + (" " + intervalHourStart.ToString(timePattern)));
                                }
                            }
                            // Both ends are truncated to the hour and the hour count is floored:
                            // boundaries 08:00, 14:30 and 20:00 give 6 and 6 hours. An entry from
                            // an earlier hour than the one before it throws, while a reversed pair
                            // within the same hour gives 0 hours.
                            System.TimeSpan interval = (this.TruncateToHour(rangeArgs.VisibleTimes[(index + 1)]) - intervalHourStart);
                            if ((interval < System.TimeSpan.Zero)) {
                                throw new System.Exception("CustomTimeInterval entries are out of order.");
                            }
                            double intervalHours = System.Math.Floor(interval.TotalHours);
                            TimeBand band = new TimeBand();
                            band.Text = text;
                            band.ToolTipText = toolTip;
                            // Custom bands are always typed Hours and sized from their hour count,
                            // whatever the hint's EquivalentType is.
                            band.Type = TimeScaleType.Hours;
                            band.Width = this.SnapWidth((Prirador.ResourceUtilization.View.Controls.Utils.TimeScaleCalculator.ConvertScaleValue(HeaderInfo.TimeScaleType, Prirador.ResourceUtilization.View.Controls.Gantt.TimeScaleType.Hours, intervalHours) * TimeBandWidth), ref remainder);
                            band.IsWorkingTime = IsWorkingTime(intervalHourStart, HeaderInfo.CustomTimeScaleTypeHint.EquivalentType);
                            band.Tag = intervalHourStart;
                            bands.Add(band);
                            // As with months, only the second band decides whether the header
                            // collapses.
                            if (((bands.Count == 2) 
                                        && (bands[1].Width < this.GanttControl.MinTimeBandWidthForHeaderVisibility))) {
                                Visibility = System.Windows.Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                }
                TimeBands = bands;
            }
        }
    }
}
