/*
 * Builds the header columns of a Gantt time scale: it turns the visible range
 * ViewStartTime..ViewEndTime and the HeaderInfo definition into a TimeBandCollection of labelled
 * bands with widths. Changes to the scale type, band width, header definition or view range only
 * call OnUpdatedScaleTimes, which passes this renderer to Listenable.Broadcast. The bands are
 * rebuilt when IUpdate.TotalUpdate or PartialUpdate runs UpdateTimeBands, and that happens only
 * after an ancestor GanttControl has been found. UpdateTimeBands chooses a branch by
 * HeaderInfo.Type, carries the pixel rounding remainder from band to band, and collapses the
 * control when the leading bands are narrower than
 * GanttControl.MinTimeBandWidthForHeaderVisibility. Subclasses can change the labelling,
 * working-time flags and change hooks through the virtual members.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Base class for header rendering.
    /// </summary>
    public class BaseScaleRenderer : ItemsControl, IUpdate
    {
        /// <summary>
        /// Default for TimeBandWidth. Each band's width is this value multiplied by the result of
        /// TimeScaleTypes.Convert for the band's span.
        /// </summary>
        private const double DEFAULT_TIMEBANDWIDTH = 25d;

        #region Initialization

        public BaseScaleRenderer()
        {
            // The TimeBands property is registered without metadata, so it has no default value.
            // Without this instance, the first TimeBands.Clear() in UpdateTimeBands would
            // dereference null.
            TimeBands = new TimeBandCollection();
        }

        #endregion

        #region Original DP

        #region DP TimeScaleType

        /// <summary>
        /// Indicates the time period that each time band instance represents.
        /// </summary>
        public TimeScaleType TimeScaleType
        {
            get
            {
                return (TimeScaleType)GetValue(TimeScaleTypeProperty);
            }
            set
            {
                SetValue(TimeScaleTypeProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="TimeScaleType"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeScaleTypeProperty =
            DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), 
                typeof(BaseScaleRenderer), new PropertyMetadata(TimeScaleType.Days, OnUpdatedScaleTime));

        /// <summary>
        /// Shared change callback for TimeScaleType, TimeBandWidth, ViewStartTime and ViewEndTime.
        /// It only forwards to the virtual notification and does not rebuild the bands itself.
        /// </summary>
        private static void OnUpdatedScaleTime(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            BaseScaleRenderer me = (BaseScaleRenderer)s;
            me.OnUpdatedScaleTimes();
        }

        #endregion DP TimeScaleType

        #region DP TimeBandWidth

        /// <summary>
        /// The width of each time band column.
        /// </summary>
        public double TimeBandWidth
        {
            get
            {
                return (double)GetValue(TimeBandWidthProperty);
            }
            set
            {
                SetValue(TimeBandWidthProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="TimeBandWidth"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeBandWidthProperty =
            DependencyProperty.Register("TimeBandWidth", typeof(double),
                typeof(BaseScaleRenderer), new PropertyMetadata(DEFAULT_TIMEBANDWIDTH, OnUpdatedScaleTime));

        #endregion DP TimeBandWidth

        #region DP HeaderInfo

        /// <summary>
        /// Gets or sets the HeaderInfo of this BaseScaleRenderer.
        /// </summary>
        public TimeScaleHeaderDefinition HeaderInfo
        {
            get { return (TimeScaleHeaderDefinition)GetValue(HeaderInfoProperty); }
            set { SetValue(HeaderInfoProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="HeaderInfo"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderInfoProperty =
            DependencyProperty.Register("HeaderInfo", typeof(TimeScaleHeaderDefinition), 
                typeof(BaseScaleRenderer), new PropertyMetadata(null, OnHeaderInfoChanged));

        /// <summary>
        /// The subclass hook runs before the general notification, so an override can react to the
        /// new definition before listeners are told the scale changed.
        /// </summary>
        private static void OnHeaderInfoChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            BaseScaleRenderer me = (BaseScaleRenderer)s;
            me.OnHeaderInfoChanged();
            me.OnUpdatedScaleTimes();
        }

        #endregion DP HeaderInfo

        #region DP ViewStartTime

        /// <summary>
        /// The start of the visible time range.
        /// </summary>
        public DateTime ViewStartTime
        {
            get
            {
                return (DateTime)GetValue(ViewStartTimeProperty);
            }
            set
            {
                SetValue(ViewStartTimeProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="ViewStartTime"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ViewStartTimeProperty =
            DependencyProperty.Register("ViewStartTime", typeof(DateTime), 
                typeof(BaseScaleRenderer), new PropertyMetadata(DateTime.Now, OnUpdatedScaleTime));

        #endregion DP ViewStartTime

        #region DP ViewEndTime

        /// <summary>
        /// The end of the visible time range.
        /// </summary>
        public DateTime ViewEndTime
        {
            get
            {
                return (DateTime)GetValue(ViewEndTimeProperty);
            }
            set
            {
                SetValue(ViewEndTimeProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="ViewEndTime"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty ViewEndTimeProperty =
            DependencyProperty.Register("ViewEndTime", typeof(DateTime), 
                typeof(BaseScaleRenderer), new PropertyMetadata(DateTime.Now, OnUpdatedScaleTime));

        #endregion DP ViewEndTime

        #region DP TimeBands

        /// <summary>
        /// The current time band columns.
        /// </summary>
        public TimeBandCollection TimeBands
        {
            get
            {
                return (TimeBandCollection)GetValue(TimeBandsProperty);
            }
            set
            {
                SetValue(TimeBandsProperty, value);
            }
        }

        /// <summary>
        /// Identifies the <see cref="TimeBands"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeBandsProperty =
            DependencyProperty.Register("TimeBands", typeof(TimeBandCollection), typeof(BaseScaleRenderer), null);

        #endregion DP TimeBands

        #endregion Original DP

        #region Non-DP Properties

        /// <summary>
        /// Cache for the ancestor GanttControl, filled on first successful lookup.
        /// </summary>
        GanttControl gc;
        /// <summary>
        /// Walks up the visual tree only while nothing has been found. Once found, the reference is
        /// kept, even if the control is later moved elsewhere. Most UpdateTimeBands branches read
        /// MinTimeBandWidthForHeaderVisibility from it without a null check.
        /// </summary>
        public GanttControl GanttControl
        {
            get
            {
                if (gc == null) gc = UIHelper.FindParent<GanttControl>(this);
                return gc;
            }
        }

        /// <summary>
        /// When a subclass returns false, every band keeps empty text and tooltip, and neither
        /// TextFormatCallback nor the default formats are used.
        /// </summary>
        protected virtual bool RequireTimeBandText
        {
            get { return true; }
        }

        #endregion Non-DP Properties

        #region Helpers

        /// <summary>
        /// Returns the date with minutes and seconds cut off at the hour.
        /// </summary>
        /// <param name="dt">base DateTime object</param>
        /// <returns></returns>
        DateTime TruncateToHour(DateTime dt)
        {
            // Keeps the date and hour and drops minutes, seconds and sub-second ticks; the result
            // has DateTimeKind.Unspecified. For example, 10:45:30 becomes 10:00:00.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
        }

        /// <summary>
        /// Returns adjusted value and suggested adjustment for next calculation as parameter.
        /// </summary>
        /// <remarks>suggestedAdjustment is passed as call-by-reference; modified.</remarks>
        /// <param name="rough">original value</param>
        /// <param name="suggestedAdjustment">suggested adjustment for next calculation</param>
        /// <returns>revised value</returns>
        double RoundDown(double rough, ref double suggestedAdjustment)
        {
            // The leftover fraction from the previous band is added before rounding, so the
            // rounding error never accumulates. With 12.5 per band: the first band gets 12 and
            // carries 0.5, the second gets floor(13) = 13 and carries 0, so two bands total 25 as
            // unrounded.
            rough += suggestedAdjustment;
            double suggested = Math.Floor(rough);
            suggestedAdjustment = rough - suggested;

            return suggested;
        }
        #endregion

        #region CalendarTimes

        /// <summary>
        /// Override this method when take non-working time into consideration.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="tsType"></param>
        /// <returns></returns>
        protected virtual bool IsWorkingTime(DateTime time, TimeScaleType tsType)
        {
            // Default: every moment counts as working time, whatever the scale type.
            return true;
        }

        #endregion CalendarTimes

        #region Event invoker

        /// <summary>
        /// Empty hook, called before OnUpdatedScaleTimes whenever HeaderInfo changes.
        /// </summary>
        protected virtual void OnHeaderInfoChanged()
        {
        }

        protected virtual void OnUpdatedScaleTimes()
        {
            // Broadcasts with no data; the band list is not touched here.
            Listenable.Broadcast(this, null);
        }

        #endregion Event invoker

        #region UpdateTimeBands

        /// <summary>
        /// Update source for time bands.
        /// </summary>
        public virtual void UpdateTimeBands()
        {
            // Clear existing TimeBands.
            TimeBands.Clear();
            
            // Do nothing when timeStart > timeEnd or no definition is set.
            if (ViewEndTime <= ViewStartTime || HeaderInfo == null) return;

            // Bands are collected in a new collection and assigned only at the end, so TimeBands
            // changes once per rebuild. An early return or an exception leaves the cleared
            // collection in place.
            TimeBandCollection bands = new TimeBandCollection();

            // build time bands information.
            switch (HeaderInfo.Type)
            {
                // One band per whole hour, starting exactly at ViewStartTime and not aligned to
                // clock hours. The count truncates TotalHours, so a 5.5-hour range gives 5 bands
                // and the trailing half hour gets none.
                case TimeScaleType.Hours:
                    {
                        TimeSpan days = ViewEndTime - ViewStartTime;
                        // Every branch resets visibility first, because an earlier rebuild may
                        // have collapsed the header.
                        this.Visibility = Visibility.Visible;

                        double fraction = 0;
                        for (int i = 0; i < (int)days.TotalHours; i++)
                        {
                            DateTime time = ViewStartTime + TimeSpan.FromHours(i);

                            string txt = string.Empty, ttt = string.Empty;
                            if (RequireTimeBandText)
                            {
                                // The callback fills the CustomFormattedLabelInfo built for this
                                // band's start time, and both strings are taken from it unchanged.
                                if (HeaderInfo.CustomTimeFormatted)
                                {
                                    CustomFormattedLabelInfo cfli = new CustomFormattedLabelInfo(time);
                                    HeaderInfo.TextFormatCallback(cfli);
                                    txt = cfli.Text;
                                    ttt = cfli.ToolTipText;
                                }
                                else
                                {
                                    // Without a format, the label is the two-digit 24-hour value,
                                    // for example "09".
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat))
                                        txt = time.ToString("HH");
                                    else
                                        txt = time.ToString(HeaderInfo.TextFormat);
                                    // Tooltip is the short date plus the hour in the UI culture's
                                    // short time pattern. The date part is formatted with the
                                    // current culture.
                                    string testTimePattern = System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortTimePattern;
                                    ttt = time.ToString("d") + " " +  time.ToString(testTimePattern);
                                }
                            }


                            // The width is the Convert result for one hour times TimeBandWidth,
                            // rounded by RoundDown with the running fraction. Tag keeps the band's
                            // start time.
                            TimeBand tb = new TimeBand
                            {
                                Text = txt,
                                ToolTipText = ttt,
                                Type = TimeScaleType.Hours,
                                Width = RoundDown(TimeScaleTypes.Convert(HeaderInfo.TimeScaleType, TimeScaleType.Hours, 1) * TimeBandWidth, ref fraction),
                                IsWorkingTime = this.IsWorkingTime(time, TimeScaleType.Hours),
                                Tag = time
                            };
                            bands.Add(tb);

                            // Only the first band is checked. If it is too narrow, the header
                            // collapses and the loop stops, leaving that single band in the
                            // collection.
                            if (bands.Count == 1 && bands[0].Width < GanttControl.MinTimeBandWidthForHeaderVisibility)
                            {
                                this.Visibility = Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    }
                // The first band starts at ViewStartTime, including any time of day. Each later
                // band starts at the following midnight, and the loop runs while that midnight is
                // not after ViewEndTime.
                case TimeScaleType.Days:
                    {
                        this.Visibility = Visibility.Visible;
                        // Running rounding remainder passed to RoundDown, local to this branch.
                        double fraction = 0;
                        for (DateTime date = ViewStartTime; date <= ViewEndTime; date = date.Date + TimeSpan.FromDays(1))
                        {
                            // When start datetime is other than 0:0:0, then time width will be sized by hour value.
                            double scale = 1;
                            // A first band starting after midnight is shortened by the elapsed
                            // hours. A start at 18:00 gives scale 1 - 18/24 = 0.25. Minutes are
                            // ignored, so 18:30 also gives 0.25, and 00:30 keeps the full scale of
                            // 1.
                            if (date.Date < date)
                                scale = 1 - (date.Hour / 24.0);

                            string txt = string.Empty, ttt = string.Empty;
                            if (RequireTimeBandText)
                            {
                                if (HeaderInfo.CustomTimeFormatted)
                                {
                                    CustomFormattedLabelInfo cfli = new CustomFormattedLabelInfo(date);
                                    HeaderInfo.TextFormatCallback(cfli);
                                    txt = cfli.Text;
                                    ttt = cfli.ToolTipText;
                                }
                                else
                                {
                                    // Without a format, the label is the day of the month, for
                                    // example "7".
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat))
                                        txt = date.Day.ToString();
                                    else
                                        txt = date.ToString(HeaderInfo.TextFormat);

                                    // Tooltip is the short date in the current culture.
                                    ttt = date.ToString("d");
                                }
                            }


                            // The width uses the possibly shortened day scale, converted from days
                            // to the header's unit.
                            TimeBand tb = new TimeBand
                            {
                                Text = txt,
                                ToolTipText = ttt,
                                Type = TimeScaleType.Days,
                                Width = RoundDown(TimeScaleTypes.Convert(HeaderInfo.TimeScaleType, TimeScaleType.Days, scale) * TimeBandWidth, ref fraction),
                                IsWorkingTime = this.IsWorkingTime(date, TimeScaleType.Days),
                                Tag = date
                            };
                            // Unlike the hour branch, two bands must exist and both must be too
                            // narrow. A range that yields one day band is never collapsed here.
                            bands.Add(tb);

                            // If the width of the first and second time bands is too small, then hide them.
                            if (bands.Count == 2 &&
                                bands[0].Width < GanttControl.MinTimeBandWidthForHeaderVisibility &&
                                bands[1].Width < GanttControl.MinTimeBandWidthForHeaderVisibility)
                            {
                                this.Visibility = Visibility.Collapsed;
                                break;
                            }
                        }
                        break;
                    }
                // Walks the range in steps taken from TimeScaleTypes.GetDaysForOneWeek. rem holds
                // the fractional days still to cover.
                case TimeScaleType.Weeks:
                    {
                        TimeSpan days = ViewEndTime - ViewStartTime;
                        double rem = days.TotalDays;

                        DateTime date = ViewStartTime;
                        this.Visibility = Visibility.Visible;

                        double fraction = 0;

                        while (rem > 0)
                        {
                            // Span in days for the band starting at date.
                            double actual = TimeScaleTypes.GetDaysForOneWeek(date);
                            // Moves the label date back by 7 - actual days, using the unclamped
                            // span. After the later AddDays(7), the net advance is actual days.
                            // Each band's Tag is therefore seven days before the start of the next
                            // band: with actual = 3, the tag moves back 4 days and the next band
                            // starts 3 days after the old date.
                            date = date.AddDays(actual - 7);
                            // The last band is clipped to the remaining days. This affects only
                            // the width and the rem bookkeeping, not the date shift above.
                            actual = actual > rem ? rem : actual;

                            string txt = string.Empty, ttt = string.Empty;
                            if (RequireTimeBandText)
                            {
                                if (HeaderInfo.CustomTimeFormatted)
                                {
                                    CustomFormattedLabelInfo cfli = new CustomFormattedLabelInfo(date);
                                    HeaderInfo.TextFormatCallback(cfli);
                                    txt = cfli.Text;
                                    ttt = cfli.ToolTipText;
                                }
                                else
                                {
                                    // Without a format, the label uses the pattern returned by
                                    // Culture.DayOfWeek().
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat))
                                        txt = date.ToString(Culture.DayOfWeek());
                                    else
                                        txt = date.ToString(HeaderInfo.TextFormat);
                                    // Tooltip spans seven days from the label date, whatever the
                                    // clipped width.
                                    ttt = date.ToString("d") + " - " + date.AddDays(7).ToString("d");
                                }
                            }


                            // Width is based on the clipped span in days, converted to the
                            // header's unit.
                            TimeBand tb = new TimeBand
                            {
                                Text = txt,
                                ToolTipText = ttt,
                                Type = TimeScaleType.Weeks,
                                Width = RoundDown(TimeScaleTypes.Convert(HeaderInfo.TimeScaleType, TimeScaleType.Days, actual) * TimeBandWidth, ref fraction),
                                IsWorkingTime = this.IsWorkingTime(date, TimeScaleType.Weeks),
                                Tag = date
                            };
                            bands.Add(tb);

                            // rem reaches zero exactly when the clipped span is used, which ends
                            // the loop.
                            rem -= actual;
                            date = date.AddDays(7);

                            // Collapses only when both of the first two week bands are too narrow.
                            if (bands.Count == 2 &&
                                bands[0].Width < GanttControl.MinTimeBandWidthForHeaderVisibility &&
                                bands[1].Width < GanttControl.MinTimeBandWidthForHeaderVisibility)
                            {
                                this.Visibility = Visibility.Collapsed;
                                break;
                            }
                        }

                        break;
                    }
                // Walks the range in spans from TimeScaleTypes.GetDaysForOneMonth, clipping the
                // last span to the remaining days.
                case TimeScaleType.Months:
                    {
                        TimeSpan days = ViewEndTime - ViewStartTime;
                        double rem = days.TotalDays;

                        DateTime date = ViewStartTime;
                        this.Visibility = Visibility.Visible;

                        double fraction = 0;

                        while (rem > 0)
                        {
                            // Unlike the week branch, the date is not shifted back; the next band
                            // starts actual days after this one.
                            double actual = TimeScaleTypes.GetDaysForOneMonth(date);
                            actual = actual > rem ? rem : actual;

                            string txt = string.Empty, ttt = string.Empty;
                            if (RequireTimeBandText)
                            {
                                if (HeaderInfo.CustomTimeFormatted)
                                {
                                    CustomFormattedLabelInfo cfli = new CustomFormattedLabelInfo(date);
                                    HeaderInfo.TextFormatCallback(cfli);
                                    txt = cfli.Text;
                                    ttt = cfli.ToolTipText;
                                }
                                else
                                {
                                    // Without a format, the "Y" pattern gives the culture's
                                    // year-and-month text.
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat))
                                        txt = date.ToString("Y");
                                    else
                                        txt = date.ToString(HeaderInfo.TextFormat);
                                    // Tooltip ends on the last calendar day of the label date's
                                    // month, independent of the band's clipped width.
                                    DateTime toDate = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
                                    ttt = date.ToString("d") + " - " + toDate.ToString("d");
                                }
                            }


                            TimeBand tb = new TimeBand
                            {
                                Text = txt,
                                ToolTipText = ttt,
                                Type = TimeScaleType.Months,
                                Width = RoundDown(TimeScaleTypes.Convert(HeaderInfo.TimeScaleType, TimeScaleType.Days, actual) * TimeBandWidth, ref fraction),
                                IsWorkingTime = this.IsWorkingTime(date, TimeScaleType.Months),
                                Tag = date
                            };
                            bands.Add(tb);

                            rem -= actual;
                            // Advances by the clipped span, so the final band's end lands exactly
                            // on ViewEndTime.
                            date = date.AddDays(actual);

                            // Only the second band is tested, so a narrow leading partial month
                            // alone does not hide the header.
                            if (bands.Count == 2 &&
                                bands[1].Width < GanttControl.MinTimeBandWidthForHeaderVisibility)
                            {
                                this.Visibility = Visibility.Collapsed;
                                break;
                            }
                        }

                        break;
                    }
                // Same walk as the month branch, with spans from TimeScaleTypes.GetDaysForOneYear.
                case TimeScaleType.Years:
                    {
                        TimeSpan days = ViewEndTime - ViewStartTime;
                        double rem = days.TotalDays;

                        DateTime date = ViewStartTime;
                        this.Visibility = Visibility.Visible;

                        double fraction = 0;

                        while (rem > 0)
                        {
                            double actual = TimeScaleTypes.GetDaysForOneYear(date);
                            actual = actual > rem ? rem : actual;

                            string txt = string.Empty, ttt = string.Empty;
                            if (RequireTimeBandText)
                            {
                                if (HeaderInfo.CustomTimeFormatted)
                                {
                                    CustomFormattedLabelInfo cfli = new CustomFormattedLabelInfo(date);
                                    HeaderInfo.TextFormatCallback(cfli);
                                    txt = cfli.Text;
                                    ttt = cfli.ToolTipText;
                                }
                                else
                                {
                                    // Without a format, the label is the four-digit year.
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat))
                                        txt = date.ToString("yyyy");
                                    else
                                        txt = date.ToString(HeaderInfo.TextFormat);

                                    // Tooltip covers one calendar year from the label date, ending
                                    // the day before the anniversary.
                                    ttt = date.ToString("d") + " - " + date.AddYears(1).AddDays(-1).ToString("d");
                                }
                            }


                            TimeBand tb = new TimeBand
                            {
                                Text = txt,
                                ToolTipText = ttt,
                                Type = TimeScaleType.Years,
                                Width = RoundDown(TimeScaleTypes.Convert(HeaderInfo.TimeScaleType, TimeScaleType.Days, actual) * TimeBandWidth, ref fraction),
                                IsWorkingTime = this.IsWorkingTime(date, TimeScaleType.Years),
                                Tag = date
                            };
                            bands.Add(tb);

                            rem -= actual;
                            date = date.AddDays(actual);

                            // This is the only collapse check that tolerates a missing
                            // GanttControl; without one, the header stays visible.
                            if (bands.Count == 2 && GanttControl != null &&
                                bands[1].Width < GanttControl.MinTimeBandWidthForHeaderVisibility)
                            {
                                this.Visibility = Visibility.Collapsed;
                                break;
                            }
                        }

                        break;
                    }

                // Band boundaries come from HeaderInfo.CustomTimeIntervalCallback rather than a
                // fixed period.
                case TimeScaleType.Custom:
                    {
                        TimeSpan days = ViewEndTime - ViewStartTime;

                        // The hint is required because its EquivalentType is what IsWorkingTime
                        // receives for every custom band.
                        if (HeaderInfo.CustomTimeScaleTypeHint == null)
                            throw new ArgumentNullException("TimeScaleHeaderDefinition.CustomTimeScaleTypeHint");
                        this.Visibility = Visibility.Visible;

                        double fraction = 0;


                        // The first boundary is the view start cut to the hour, so custom bands
                        // always begin on a whole hour.
                        DateTime topOfFirstTimeBand = TruncateToHour(ViewStartTime);
                        // The callback receives the hour-aligned start and ViewEndTime, and
                        // appends the boundaries that follow the start to ctii.TimeBands.
                        CustomTimeIntervalInfo ctii = new CustomTimeIntervalInfo(topOfFirstTimeBand, ViewEndTime);
                        HeaderInfo.CustomTimeIntervalCallback(ctii);
                        // With no boundaries supplied, the range becomes one band from the start
                        // to ViewEndTime.
                        if (ctii.TimeBands.Count == 0)
                            ctii.TimeBands.Add(ViewEndTime);
                        // The list now holds N+1 boundaries for N bands; band i spans boundary i
                        // to boundary i+1.
                        ctii.TimeBands.Insert(0, topOfFirstTimeBand);

                        for (int i = 0; i < ctii.TimeBands.Count - 1; i++)
                        {
                            DateTime dt = ctii.TimeBands[i];
                            DateTime normalized = TruncateToHour(dt);

                            string txt = string.Empty, ttt = string.Empty;

                            // Here TextFormatCallback is invoked whenever text is required, not
                            // only when CustomTimeFormatted is set. The defaults below fill
                            // whichever string it leaves empty.
                            if (RequireTimeBandText)
                            {
                                // The callback sees the boundary as given, while the fallback text
                                // and the tag use the hour-truncated value.
                                CustomFormattedLabelInfo cfli = new CustomFormattedLabelInfo(dt);
                                HeaderInfo.TextFormatCallback(cfli);
                                txt = cfli.Text;
                                ttt = cfli.ToolTipText;

                                if (string.IsNullOrEmpty(txt))
                                {
                                    // The fallback mirrors the day branch: day of the month, or
                                    // TextFormat applied to the truncated time.
                                    if (string.IsNullOrEmpty(HeaderInfo.TextFormat))
                                        txt = normalized.Day.ToString();
                                    else
                                        txt = normalized.ToString(HeaderInfo.TextFormat);
                                }
                                // The fallback tooltip is the short date plus the UI culture's
                                // short time pattern, as in the hour branch.
                                if (string.IsNullOrEmpty(ttt))
                                {
                                    string testTimePattern = System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortTimePattern;
                                    ttt = normalized.ToString("d") +  " " + normalized.ToString(testTimePattern);
                                }
                            }


                            // Both ends are truncated to the hour before subtracting. Boundaries
                            // that fall within the same hour give a zero span, and descending
                            // boundaries throw.
                            TimeSpan test = TruncateToHour(ctii.TimeBands[i + 1]) - normalized;
                            if (test < TimeSpan.Zero)
                                throw new Exception("CustomTimeInterval entries are out of order.");

                            // Because both ends are hour-aligned, the span is already whole hours:
                            // 09:40 to 13:10 becomes 09:00 to 13:00, which is 4 hours.
                            double hoursForCurrentTimeInterval = Math.Floor(test.TotalHours);

                            // Custom bands are typed as Hours, and their width is the hour count
                            // converted to the header's unit.
                            TimeBand tb = new TimeBand()
                            {
                                Text = txt,
                                ToolTipText = ttt,
                                Type = TimeScaleType.Hours,
                                Width = RoundDown(TimeScaleTypes.Convert(HeaderInfo.TimeScaleType, TimeScaleType.Hours, hoursForCurrentTimeInterval) * TimeBandWidth, ref fraction),
                                IsWorkingTime = this.IsWorkingTime(normalized, HeaderInfo.CustomTimeScaleTypeHint.EquivalentType),
                                Tag = normalized,
                            };

                            bands.Add(tb);

                            // As in the month branch, only the second band's width decides whether
                            // the header collapses.
                            if (bands.Count == 2 &&
                                bands[1].Width < GanttControl.MinTimeBandWidthForHeaderVisibility)
                            {
                                this.Visibility = Visibility.Collapsed;
                                break;
                            }
                        }

                        break;
                    }
            }

            // Replacing the property value publishes the finished list in one assignment.
            TimeBands = bands;
        }

        #endregion UpdateTimeBands

        #region IUpdate

        /// <summary>
        /// The data argument is ignored; any partial update becomes a full rebuild.
        /// </summary>
        void IUpdate.PartialUpdate(object data)
        {
            ((IUpdate)this).TotalUpdate();
        }

        void IUpdate.TotalUpdate()
        {
            // Rebuilding waits until an ancestor GanttControl exists, because most branches read
            // its minimum visible band width.
            if (GanttControl != null)
                UpdateTimeBands();
        }

        #endregion IUpdate

    }
}
