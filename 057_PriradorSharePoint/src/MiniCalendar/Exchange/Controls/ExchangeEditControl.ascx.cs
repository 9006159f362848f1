/*
 * Edits one Exchange calendar item inside a SharePoint page. The item is bound through EWS by the
 * id in the query string, shown in SharePoint form controls, then written back or deleted on
 * command. On the first request OnLoad calls BindData, which reads the item through the cached
 * Appointment property and fills the attendees, text, dates and, for recurring items, the
 * recurrence controls via BindRecurrenceInfo. On postbacks InitRecurrence only restores the
 * client-side display of the chosen recurrence panel, and SaveButton_Command copies the controls
 * back, building a fresh pattern in SetRecurrenceMeeting. Times are shifted between the web
 * server's clock and the SharePoint user's or web's time zone when reading and when writing, and
 * every exit goes through GetSourceUrl.
 */
namespace Prirador.SharePoint.MiniCalendar.Exchange.Controls {
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.Exchange.WebServices.Data;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using Prirador.SharePoint.Exchange;
    using Prirador.SharePoint.MiniCalendar.Exchange;
    using DataSourceSetting = Prirador.SharePoint.MiniCalendar.DataSourceSetting;
    using ToolBarButton = Microsoft.SharePoint.WebControls.ToolBarButton;

    /// <summary>
    /// Code-behind for the edit form. The protected fields are matched by name to server controls
    /// with the same IDs in the markup, so renaming one here needs the same rename there.
    /// </summary>
    [CLSCompliant(false)]
    public class ExchangeEditControl : UserControl {
        /// <summary>
        /// Cleared on every load and filled with the exception message when an Exchange update or
        /// delete fails, so an error shows only on the postback that caused it.
        /// </summary>
        protected global::System.Web.UI.WebControls.Label SaveErrorMessage;
        protected global::System.Web.UI.WebControls.Panel MeetingPanel;
        protected global::System.Web.UI.WebControls.TextBox TitleTextBox;
        protected global::System.Web.UI.WebControls.TextBox LocationTextBox;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl StartTimeDateTime;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl EndTimeDateTime;
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox DescriptionTextBox;
        /// <summary>
        /// Its checked state drives DateOnly on both date controls. On save it also widens an
        /// all-day event whose start and end share a date so it ends the next day.
        /// </summary>
        protected global::System.Web.UI.WebControls.CheckBox IsAllDayCkeckBox;
        protected global::System.Web.UI.WebControls.CheckBox IsRecurringCheckBox;
        protected global::System.Web.UI.WebControls.Label CreatedLabel;
        protected global::System.Web.UI.WebControls.Label OrganizerLabel;
        protected global::System.Web.UI.WebControls.Label ModifiedLabel;
        protected global::System.Web.UI.WebControls.Label RecurrenceDescriptionLabel;
        protected global::Prirador.SharePoint.Exchange.ExchangeUserEntityEditor RequiredUsers;
        protected global::Prirador.SharePoint.Exchange.ExchangeUserEntityEditor OptionalUsers;
        protected global::Prirador.SharePoint.Exchange.ExchangeUserEntityEditor ResourceUsers;
        /// <summary>
        /// Shown only in appointment mode. It is hidden again once the item has required attendees
        /// or the data source is read-only, and clicking it reveals MeetingPanel.
        /// </summary>
        protected global::Microsoft.SharePoint.WebControls.ToolBarButton InviteButton;
        protected global::Microsoft.SharePoint.WebControls.ToolBarButton OpenSeriesButton;
        protected global::Microsoft.SharePoint.WebControls.ToolBarButton DeleteItemButton;
        protected global::System.Web.UI.WebControls.Button SaveButton;
        protected global::System.Web.UI.WebControls.Button CancelButton;
        /// <summary>
        /// SaveButton2 and Button2 repeat the save and cancel buttons. LoadTranslation gives each
        /// pair the same text, and read-only mode disables both save buttons.
        /// </summary>
        protected global::System.Web.UI.WebControls.Button SaveButton2;
        protected global::System.Web.UI.WebControls.Button Button2;
        /// <summary>
        /// RecurrenceTable and RecurrenceInfoTable are shown or hidden together, following
        /// IsRecurringCheckBox.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlTable RecurrenceTable;
        /// <summary>
        /// Pattern selectors as read by SetRecurrenceMeeting: type2 daily, type3 weekly, type4
        /// monthly, type5 yearly. Type6 has no branch of its own and ends in the plain daily
        /// pattern.
        /// </summary>
        protected global::System.Web.UI.WebControls.RadioButton recurrencePatternType2;
        protected global::System.Web.UI.WebControls.RadioButton recurrencePatternType3;
        protected global::System.Web.UI.WebControls.RadioButton recurrencePatternType4;
        protected global::System.Web.UI.WebControls.RadioButton recurrencePatternType5;
        protected global::System.Web.UI.WebControls.RadioButton recurrencePatternType6;
        /// <summary>
        /// Row holding the recurrence editor. It is hidden for an occurrence of a series, so the
        /// pattern can only be edited on the master.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlTableRow RecurrenceTr;
        protected global::System.Web.UI.HtmlControls.HtmlTable RecurrenceInfoTable;
        protected global::System.Web.UI.WebControls.RadioButton dailyRecurType0;
        protected global::System.Web.UI.WebControls.RadioButton dailyRecurType1;
        protected global::System.Web.UI.WebControls.TextBox daily_dayFrequency;
        /// <summary>
        /// SetRecurrenceMeeting reads the item values su to sa. BindRecurrenceInfo selects items by
        /// the DayOfTheWeek enum's numeric value, so the items must stay in that enum's order,
        /// Sunday first.
        /// </summary>
        protected global::System.Web.UI.WebControls.CheckBoxList weekly_multiDays;
        protected global::System.Web.UI.WebControls.TextBox weekly_weekFrequency;
        protected global::System.Web.UI.WebControls.RadioButton monthlyRecurType0;
        protected global::System.Web.UI.WebControls.RadioButton monthlyRecurType1;
        protected global::System.Web.UI.WebControls.TextBox monthly_day;
        protected global::System.Web.UI.WebControls.TextBox monthly_monthFrequency;
        /// <summary>
        /// Values here must be DayOfTheWeekIndex and DayOfTheWeek member names. Save parses them
        /// with Enum.Parse, and load assigns them from ToString().
        /// </summary>
        protected global::System.Web.UI.WebControls.ListBox monthlyByDay_weekOfMonth;
        protected global::System.Web.UI.WebControls.ListBox monthlyByDay_day;
        protected global::System.Web.UI.WebControls.TextBox monthlyByDay_monthFrequency;
        protected global::System.Web.UI.WebControls.RadioButton yearlyRecurType0;
        /// <summary>
        /// Values are month numbers matching the Month enum. Save casts int.Parse of the value, and
        /// load writes ((int)Month).ToString().
        /// </summary>
        protected global::System.Web.UI.WebControls.ListBox yearly_month;
        protected global::System.Web.UI.WebControls.TextBox yearly_day;
        protected global::System.Web.UI.WebControls.RadioButton yearlyRecurType1;
        protected global::System.Web.UI.WebControls.ListBox yearlyByDay_weekOfMonth;
        protected global::System.Web.UI.WebControls.ListBox yearlyByDay_day;
        protected global::System.Web.UI.WebControls.ListBox yearlyByDay_month;
        /// <summary>
        /// Recurrence range. windowStart is the series start date, and endDateRangeType0, 1 and 2
        /// choose never ending, ending after repeatInstances occurrences, or ending on windowEnd.
        /// </summary>
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl windowStart;
        protected global::Microsoft.SharePoint.WebControls.DateTimeControl windowEnd;
        protected global::System.Web.UI.WebControls.RadioButton endDateRangeType0;
        protected global::System.Web.UI.WebControls.RadioButton endDateRangeType1;
        protected global::System.Web.UI.WebControls.RadioButton endDateRangeType2;
        protected global::System.Web.UI.WebControls.TextBox repeatInstances;

        /// <summary>
        /// These literals get their text from LoadTranslation on every request.
        /// </summary>
        protected global::System.Web.UI.WebControls.Literal ltrRecurrenceTitle;

        protected global::System.Web.UI.WebControls.Literal ltrOrganizerTitle;

        protected global::System.Web.UI.WebControls.Literal ltrTOTitle;

        protected global::System.Web.UI.WebControls.Literal ltrToSelectText;

        protected global::System.Web.UI.WebControls.Literal ltrRequiredTitle;

        protected global::System.Web.UI.WebControls.Literal ltrOptionalTitle;

        protected global::System.Web.UI.WebControls.Literal ltrResourcesTitle;

        protected global::System.Web.UI.WebControls.Literal ltrSubjectTitle;

        protected global::System.Web.UI.WebControls.Literal ltrLocationTitle;

        protected global::System.Web.UI.WebControls.Literal ltrStartTimeTitle;

        protected global::System.Web.UI.WebControls.Literal ltrEndTimeTitle;

        protected global::System.Web.UI.WebControls.Literal ltrDescriptionTitle;

        protected global::System.Web.UI.WebControls.Literal ltrAllDayEventTitle;

        protected global::System.Web.UI.WebControls.Literal ltrRecurrenceTitle2;

        /// <summary>
        /// Per-request cache filled by the Appointment getter. It is not kept across postbacks, so
        /// every request binds the item from Exchange again.
        /// </summary>
        private Microsoft.Exchange.WebServices.Data.Appointment appointment;

        private DataSourceSetting dataSource;

        /// <summary>
        /// Exchange connection settings handed to ExchangeHelper. They must be set before OnLoad,
        /// because the Appointment getter binds with them and BindData reads IsReadOnly from them.
        /// </summary>
        public DataSourceSetting DataSource {
            get {
                return dataSource;
            }

            set {
                dataSource = value;
            }
        }

        // info Request Query String
        public string ItemId {
            // Query-string decoding turns a plus sign that was not URL-encoded into a space.
            // Replacing spaces with '+' restores those characters so the id passed to ItemId
            // matches the stored one.
            get {
                string tmpID = Request.QueryString["ID"];
                if (!string.IsNullOrEmpty(tmpID)) {
                    tmpID = tmpID.Replace(" ", "+");
                }

                return tmpID;
            }
        }

        /// <summary>
        /// Defaults to appointment when absent, and only that value makes BindData show the invite
        /// button.
        /// </summary>
        public string Mode {
            get {
                string tmpMode = Request.QueryString["mode"];
                if (string.IsNullOrEmpty(tmpMode)) {
                    tmpMode = "appointment";
                }

                return tmpMode;
            }
        }

        /// <summary>
        /// A missing value becomes the literal "type", which is neither master nor exception, so
        /// the Appointment getter binds the item itself.
        /// </summary>
        public string Type {
            get {
                string tmpType = Request.QueryString["type"];
                if (string.IsNullOrEmpty(tmpType)) {
                    tmpType = "type";
                }

                return tmpType;
            }
        }

        /// <summary>
        /// Kept in view state so it survives postbacks, and a missing entry reads as false. Once
        /// the first request has converted the times, later requests of the same page skip the
        /// conversion in the Appointment getter.
        /// </summary>
        private bool DatesAdjusted {
            get {
                return (ViewState["DatesAdjusted"] != null) && (bool)ViewState["DatesAdjusted"];
            }

            set {
                ViewState["DatesAdjusted"] = value;
            }
        }

        /// <summary>
        /// Binds the item lazily and moves its Start and End into SharePoint time once. The first
        /// block handles an item already cached in this request, and the second binds a fresh one.
        /// Type master binds the series master of the given occurrence id. Type exception binds
        /// nothing and returns null. Any other value binds the item directly.
        /// </summary>
        public Microsoft.Exchange.WebServices.Data.Appointment Appointment {
            get {
                // change meeting start/end time to sharepoint Time zone
                if (appointment != null) {
                    if (!DatesAdjusted) {
                        // The current user's regional time zone is used when all its parts are
                        // set; otherwise the web's zone is used.
                        SPTimeZone spTimeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
                        if ((SPContext.Current.Web.CurrentUser != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)) {
                            spTimeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
                        }

                        // A Start whose Kind is local or unspecified is read as web-server local
                        // time. Example: on a server at UTC+1, 10:00 becomes 09:00 UTC, which is
                        // 04:00 in the form for a user at UTC-5.
                        DateTime tempTime = TimeZoneInfo.ConvertTimeToUtc(appointment.Start);
                        appointment.Start = spTimeZone.UTCToLocalTime(tempTime);

                        tempTime = TimeZoneInfo.ConvertTimeToUtc(appointment.End);
                        appointment.End = spTimeZone.UTCToLocalTime(tempTime);

                        DatesAdjusted = true;
                    }

                    return appointment;
                }

                // Reached only when nothing is cached yet in this request.
                ExchangeHelper exHelper = new ExchangeHelper(DataSource);
                if (Type == "master") {
                    appointment = Microsoft.Exchange.WebServices.Data.Appointment.BindToRecurringMaster(
                        exHelper.Service, new ItemId(ItemId));
                } else if (Type != "exception") {
                    appointment = Microsoft.Exchange.WebServices.Data.Appointment.Bind(
                        exHelper.Service, new ItemId(ItemId));
                }

                // change meeting start/end time to sharepoint Time zone
                if (!DatesAdjusted && appointment != null) {
                    SPTimeZone spTimeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
                    if ((SPContext.Current.Web.CurrentUser != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)) {
                        spTimeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
                    }

                    DateTime tempTime = TimeZoneInfo.ConvertTimeToUtc(appointment.Start);
                    appointment.Start = spTimeZone.UTCToLocalTime(tempTime);

                    tempTime = TimeZoneInfo.ConvertTimeToUtc(appointment.End);
                    appointment.End = spTimeZone.UTCToLocalTime(tempTime);

                    DatesAdjusted = true;
                }

                return appointment;
            }
        }

        /// <summary>
        /// The error label is reset before anything else. A first request fills every control from
        /// Exchange, while a postback keeps the posted values and only re-registers the script for
        /// the selected recurrence panel. Control event handlers run after this method.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);

            SaveErrorMessage.Text = string.Empty;
            if (!IsPostBack) {
                BindData();
            } else {
                InitRecurrence();
            }
        }

        /// <summary>
        /// Localized texts are set just before rendering, so they override any text set on these
        /// controls during event handling.
        /// </summary>
        protected override void OnPreRender(EventArgs e) {
            LoadTranslation();

            base.OnPreRender(e);
        }

        private void LoadTranslation() {
            // Each text is looked up by resource key through CalendarUtils.GetLocalizedString. The
            // three toolbar texts get a leading space, and two recurrence titles share one key,
            // one of them with a colon added.
            SaveButton.Text = SaveButton2.Text = CalendarUtils.GetLocalizedString("EventEdit_Ok");
            CancelButton.Text = Button2.Text = CalendarUtils.GetLocalizedString("EventEdit_Cancel");

            InviteButton.Text = " " + CalendarUtils.GetLocalizedString("EventEdit_InviteAttendees");
            OpenSeriesButton.Text = " " + CalendarUtils.GetLocalizedString("EventEdit_EditSeries");
            DeleteItemButton.Text = " " + CalendarUtils.GetLocalizedString("EventEdit_DeleteItem");

            ltrRecurrenceTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Recurrence") + ":";
            ltrOrganizerTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Organizer");
            ltrTOTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_TO");
            ltrToSelectText.Text = CalendarUtils.GetLocalizedString("EventEdit_SelectPeopleHelp");
            ltrRequiredTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Required");
            ltrOptionalTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Optional");
            ltrResourcesTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Resources");
            ltrSubjectTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Subject");
            ltrLocationTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Location");
            ltrStartTimeTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_StartTime");
            ltrEndTimeTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_EndTime");
            ltrDescriptionTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_Description");
            ltrAllDayEventTitle.Text = CalendarUtils.GetLocalizedString("EventEdit_AllDayEvent");
            ltrRecurrenceTitle2.Text = CalendarUtils.GetLocalizedString("EventEdit_Recurrence");
        }

        /// <summary>
        /// Copies the form into the item and sends it to Exchange in one Update. On success it
        /// redirects to the source URL; on failure it shows the exception message and stays on the
        /// form. The item is bound again in this request, so every edited field comes from the
        /// posted controls.
        /// </summary>
        protected void SaveButton_Command(object sender, CommandEventArgs e) {
            var meeting = Appointment;

            // Update Appointment User
            if ((RequiredUsers.Entities != null) && (RequiredUsers.Entities.Count > 0)) {
                meeting.RequiredAttendees.Clear();
                foreach (PickerEntity entity in RequiredUsers.Entities) {
                    meeting.RequiredAttendees.Add(entity.Key);
                }
            } else {
                if (meeting.RequiredAttendees != null) {
                    meeting.RequiredAttendees.Clear();
                }
            }

            // Optional attendees follow the same replace-or-clear rule.
            if ((OptionalUsers.Entities != null) && (OptionalUsers.Entities.Count > 0)) {
                meeting.OptionalAttendees.Clear();
                foreach (PickerEntity entity in OptionalUsers.Entities) {
                    meeting.OptionalAttendees.Add(entity.Key);
                }
            } else {
                if (meeting.OptionalAttendees != null) {
                    meeting.OptionalAttendees.Clear();
                }
            }

            // Resources follow the same replace-or-clear rule.
            if ((ResourceUsers.Entities != null) && (ResourceUsers.Entities.Count > 0)) {
                meeting.Resources.Clear();
                foreach (PickerEntity entity in ResourceUsers.Entities) {
                    meeting.Resources.Add(entity.Key);
                }
            } else {
                if (meeting.Resources != null) {
                    meeting.Resources.Clear();
                }
            }

            meeting.Subject = TitleTextBox.Text;
            meeting.Location = LocationTextBox.Text;

            // changed from local time to UTC before bind, then exchange server will convert back to meeting creator time zone preferences
            SPTimeZone spTimeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
            if ((SPContext.Current.Web.CurrentUser != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)) {
                spTimeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
            }

            // Reverses the read conversion: the picked time is read in the SharePoint zone, turned
            // into UTC, then into the web server's local zone. Example: 04:00 picked by a user at
            // UTC-5 is 09:00 UTC, which becomes 10:00 on a server at UTC+1.
            DateTime UTCDateTime = spTimeZone.LocalTimeToUTC((DateTime)StartTimeDateTime.SelectedDate);
            meeting.Start = TimeZone.CurrentTimeZone.ToLocalTime(UTCDateTime);

            UTCDateTime = spTimeZone.LocalTimeToUTC((DateTime)EndTimeDateTime.SelectedDate);
            meeting.End = TimeZone.CurrentTimeZone.ToLocalTime(UTCDateTime);

            meeting.Body = DescriptionTextBox.Text;

            // An all-day event whose start and end fall on the same date gets its end moved one
            // day later, so start and end both on the 5th end on the 6th. Ranges that already span
            // several dates are left as picked.
            if (IsAllDayCkeckBox.Checked) {
                if (meeting.Start.Date == meeting.End.Date) {
                    meeting.End = meeting.End.AddDays(1);
                }
            }

            meeting.IsAllDayEvent = IsAllDayCkeckBox.Checked;

            // Delete Recurrence
            if (!IsRecurringCheckBox.Checked) {
                // Clearing the box sets Recurrence to null before the update.
                meeting.Recurrence = null;
            }

            // A checked box always builds a new pattern from the recurrence controls, replacing
            // whatever pattern the item had.
            if (IsRecurringCheckBox.Checked) {
                this.SetRecurrenceMeeting(meeting);
            }

            try {
                // AutoResolve asks Exchange to resolve update conflicts instead of rejecting the
                // update. Only this call and the redirect sit inside the try.
                meeting.Update(ConflictResolutionMode.AutoResolve);

                // Go back to source url
                string sourceUrl = this.GetSourceUrl();
                this.Response.Redirect(sourceUrl);
            } catch (Exception ex) {
                SaveErrorMessage.Text = ex.Message;
            }
        }

        /// <summary>
        /// Builds one EWS pattern from whichever pattern and sub-type radios are checked, then sets
        /// its range and assigns it to the item. Numbers come from int.Parse of text boxes and enum
        /// values from Enum.Parse of list values, so non-numeric text or an unknown name throws
        /// from here.
        /// </summary>
        private void SetRecurrenceMeeting(Microsoft.Exchange.WebServices.Data.Appointment meeting) {
            Microsoft.Exchange.WebServices.Data.Recurrence recurrence;
            // The first matching branch wins, and each branch pairs a pattern radio with its
            // sub-type radio. Daily "every weekday" is stored as a weekly pattern with interval 1
            // and Monday to Friday, a shape BindRecurrenceInfo recognizes and shows as daily
            // again.
            if (recurrencePatternType2.Checked && dailyRecurType0.Checked) {
                // Daily / Every x day
                recurrence = new Recurrence.DailyPattern();
                ((Recurrence.DailyPattern)recurrence).Interval = int.Parse(daily_dayFrequency.Text);
            } else if (recurrencePatternType2.Checked && dailyRecurType1.Checked) {
                // Daily / All Weekday
                recurrence = new Recurrence.WeeklyPattern();
                ((Recurrence.WeeklyPattern)recurrence).Interval = 1;
                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Monday);
                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Tuesday);
                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Wednesday);
                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Thursday);
                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Friday);
            } else if (recurrencePatternType3.Checked) {
                // Weekly
                recurrence = new Recurrence.WeeklyPattern();

                ((Recurrence.WeeklyPattern)recurrence).Interval = int.Parse(weekly_weekFrequency.Text);
                // Each selected day box adds its day, and an unmatched value adds nothing. With no
                // box selected, the weekly pattern has no days.
                foreach (ListItem item in weekly_multiDays.Items) {
                    if (item.Selected) {
                        switch (item.Value) {
                            case "su":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Sunday);
                                break;
                            case "mo":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Monday);
                                break;
                            case "tu":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Tuesday);
                                break;
                            case "we":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Wednesday);
                                break;
                            case "th":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Thursday);
                                break;
                            case "fr":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Friday);
                                break;
                            case "sa":
                                ((Recurrence.WeeklyPattern)recurrence).DaysOfTheWeek.Add(DayOfTheWeek.Saturday);
                                break;
                        }
                    }
                }
            } else if (recurrencePatternType4.Checked && monthlyRecurType0.Checked) {
                // Monthly / Day x of each y month(s)
                recurrence = new Recurrence.MonthlyPattern();
                ((Recurrence.MonthlyPattern)recurrence).DayOfMonth = int.Parse(monthly_day.Text);
                ((Recurrence.MonthlyPattern)recurrence).Interval = int.Parse(monthly_monthFrequency.Text);
            } else if (recurrencePatternType4.Checked && monthlyRecurType1.Checked) {
                // Monthly / The x weekday of each y month(s)
                recurrence = new Recurrence.RelativeMonthlyPattern();
                ((Recurrence.RelativeMonthlyPattern)recurrence).Interval = int.Parse(monthlyByDay_monthFrequency.Text);
                ((Recurrence.RelativeMonthlyPattern)recurrence).DayOfTheWeekIndex =
                    (DayOfTheWeekIndex)System.Enum.Parse(typeof(DayOfTheWeekIndex), monthlyByDay_weekOfMonth.SelectedValue);
                ((Recurrence.RelativeMonthlyPattern)recurrence).DayOfTheWeek =
                    (DayOfTheWeek)System.Enum.Parse(typeof(DayOfTheWeek), monthlyByDay_day.SelectedValue);
            } else if (recurrencePatternType5.Checked && yearlyRecurType0.Checked) {
                // Yearly / Day x of month
                recurrence = new Recurrence.YearlyPattern();
                ((Recurrence.YearlyPattern)recurrence).DayOfMonth = int.Parse(yearly_day.Text);
                ((Recurrence.YearlyPattern)recurrence).Month = (Month)int.Parse(yearly_month.SelectedValue);
            } else if (recurrencePatternType5.Checked && yearlyRecurType1.Checked) {
                // Yearly / Every x day of y
                recurrence = new Recurrence.RelativeYearlyPattern();
                ((Recurrence.RelativeYearlyPattern)recurrence).DayOfTheWeek =
                    (DayOfTheWeek)System.Enum.Parse(typeof(DayOfTheWeek), yearlyByDay_day.SelectedValue);
                ((Recurrence.RelativeYearlyPattern)recurrence).Month = (Month)int.Parse(yearlyByDay_month.SelectedValue);
                ((Recurrence.RelativeYearlyPattern)recurrence).DayOfTheWeekIndex =
                    (DayOfTheWeekIndex)System.Enum.Parse(typeof(DayOfTheWeekIndex), yearlyByDay_weekOfMonth.SelectedValue);
            } else {
                // Daily
                recurrence = new Recurrence.DailyPattern();
            }

            // Same zone choice as in SaveButton_Command.
            SPTimeZone spTimeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
            if ((SPContext.Current.Web.CurrentUser != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings != null) && (SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)) {
                spTimeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
            }

            // The series start date is converted exactly like the meeting start.
            DateTime UTCDateTime = spTimeZone.LocalTimeToUTC((DateTime)windowStart.SelectedDate);
            recurrence.StartDate = TimeZone.CurrentTimeZone.ToLocalTime(UTCDateTime);
            // endDateRangeType0 makes the series never end, 1 ends it after repeatInstances
            // occurrences, and 2 ends it on windowEnd. With none checked, no end is set here.
            if (endDateRangeType0.Checked) {
                recurrence.NeverEnds();
            } else if (endDateRangeType1.Checked) {
                recurrence.NumberOfOccurrences = int.Parse(repeatInstances.Text);
            } else if (endDateRangeType2.Checked) {
                UTCDateTime = spTimeZone.LocalTimeToUTC((DateTime)windowEnd.SelectedDate);
                recurrence.EndDate = TimeZone.CurrentTimeZone.ToLocalTime(UTCDateTime);
            }

            meeting.Recurrence = recurrence;
        }

        /// <summary>
        /// Leaves without touching Exchange, so posted changes are dropped.
        /// </summary>
        protected void CancelButton_Command(object sender, CommandEventArgs e) {
            // Go back to source url
            string sourceUrl = this.GetSourceUrl();
            this.Response.Redirect(sourceUrl);
        }

        /// <summary>
        /// Picks where to send the user after save, cancel or delete. The source parameter is
        /// resolved against the current request URL and used only if the result is http or https on
        /// the same host, compared case-insensitively. When it is missing, unparsable or points
        /// elsewhere, the current web's URL is used. Example: a relative path resolves onto the
        /// current host and is kept, while an absolute URL on another host falls back to the web
        /// URL.
        /// </summary>
        private string GetSourceUrl() {
            string sourceUrl = Request.QueryString["source"];
            if (string.IsNullOrEmpty(sourceUrl)) {
                return SPContext.Current.Web.Url;
            }

            Uri target;
            if (Uri.TryCreate(Request.Url, sourceUrl, out target) &&
                (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) &&
                string.Equals(target.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase)) {
                return target.AbsoluteUri;
            }

            return SPContext.Current.Web.Url;
        }

        /// <summary>
        /// Reveals the attendee pickers and hides its own button. It then writes each date
        /// control's value back onto itself, the same step IsRecurringCheckBox_CheckedChanged uses
        /// to reset the date display.
        /// </summary>
        protected void OnInviteButton_Click(object sender, EventArgs e) {
            MeetingPanel.Visible = true;
            InviteButton.Visible = false;

            StartTimeDateTime.SelectedDate = (DateTime)this.StartTimeDateTime.SelectedDate;
            EndTimeDateTime.SelectedDate = (DateTime)this.EndTimeDateTime.SelectedDate;
        }

        /// <summary>
        /// Passes the current raw URL and a type=master pair to CalendarUtils.MergeQueryString and
        /// redirects to the result. When the page reloads with type master, the Appointment getter
        /// binds the recurring master.
        /// </summary>
        protected void OnSeriesButton_Click(object sender, EventArgs e) {
            // Change request url
            NameValueCollection paramsUpdate = new NameValueCollection();
            paramsUpdate.Add("type", "master");
            this.Response.Redirect(CalendarUtils.MergeQueryString(Request.RawUrl, paramsUpdate));
        }

        /// <summary>
        /// HardDelete removes the item permanently rather than moving it to Deleted Items. Binding
        /// and deleting both sit inside the try, so any failure shows in the error label instead of
        /// redirecting.
        /// </summary>
        protected void OnDeleteItemButton_Click(object sender, EventArgs e) {
            try {
                var meeting = Appointment;
                meeting.Delete(DeleteMode.HardDelete);

                // Go back to source url
                string sourceUrl = this.GetSourceUrl();
                this.Response.Redirect(sourceUrl);
            } catch (Exception ex) {
                SaveErrorMessage.Text = ex.Message;
            }
        }

        // Events
        protected void IsAllDayCkeckBox_CheckedChanged(object sender, EventArgs e) {
            // Switches both date controls between date-only and date-and-time input; the stored
            // all-day flag changes only on save.
            StartTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            EndTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
        }

        /// <summary>
        /// Shows or hides both recurrence tables. Turning recurrence on also clears the all-day box
        /// and restores time input. When no pattern radio is checked yet, it seeds a default: every
        /// day, starting on the meeting start, ending after one occurrence.
        /// </summary>
        protected void IsRecurringCheckBox_CheckedChanged(object sender, EventArgs e) {
            RecurrenceInfoTable.Visible = IsRecurringCheckBox.Checked;
            RecurrenceTable.Visible = IsRecurringCheckBox.Checked;

            // Set date display format
            StartTimeDateTime.SelectedDate = (DateTime)this.StartTimeDateTime.SelectedDate;
            EndTimeDateTime.SelectedDate = (DateTime)this.EndTimeDateTime.SelectedDate;

            if (IsRecurringCheckBox.Checked) {
                IsAllDayCkeckBox.Checked = false;

                StartTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
                EndTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            }

            // Windows End Date Range by default check daily
            if (IsRecurringCheckBox.Checked && !(recurrencePatternType2.Checked || recurrencePatternType3.Checked || recurrencePatternType4.Checked || recurrencePatternType5.Checked || recurrencePatternType6.Checked)) {
                // InitRecurrence runs in OnLoad before this handler and registers InitRecur only
                // when a pattern is checked. In this branch the key is therefore still free, and
                // the daily panel script gets added.
                string isVisibleScriptDaily = this.GetVisibleScript("recurDailyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptDaily);
                }

                recurrencePatternType2.Checked = true;
                daily_dayFrequency.Text = "1";
                dailyRecurType0.Checked = true;

                windowStart.SelectedDate = (DateTime)this.StartTimeDateTime.SelectedDate;
                endDateRangeType1.Checked = true;
                repeatInstances.Text = "1";
            }
        }

        /// <summary>
        /// Fills the form on the first request, setting visibility in layers: defaults first, then
        /// by recurrence, then by attendees. Finally, a read-only data source hides or disables
        /// every editing action, overriding the earlier steps.
        /// </summary>
        private void BindData() {
            OpenSeriesButton.Visible = false;
            this.RecurrenceTr.Visible = true;

            // Load Meeting Info from Exchange
            if (Mode == "appointment") {
                InviteButton.Visible = true;
            }

            // A null item, as with type exception, leaves the form with only the defaults set
            // above.
            var meeting = this.Appointment;
            if (meeting == null) {
                return;
            }

            // Pickers receive attendee addresses as keys, which SaveButton_Command reads back.
            this.BindUserEntityEditor(RequiredUsers, meeting.RequiredAttendees);
            this.BindUserEntityEditor(OptionalUsers, meeting.OptionalAttendees);
            this.BindUserEntityEditor(ResourceUsers, meeting.Resources);

            // Start and End arrive already shifted into SharePoint time by the Appointment getter.
            TitleTextBox.Text = meeting.Subject;
            OrganizerLabel.Text = meeting.Organizer.Name;
            LocationTextBox.Text = meeting.Location;
            StartTimeDateTime.SelectedDate = meeting.Start;
            EndTimeDateTime.SelectedDate = meeting.End;
            DescriptionTextBox.Text = meeting.Body;
            IsAllDayCkeckBox.Checked = meeting.IsAllDayEvent;

            // Set date display format and &nbsp
            StartTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            EndTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            // Label text renders as HTML, so &nbsp; appears as a space that does not break. The
            // timestamps use the request culture's default format.
            CreatedLabel.Text = string.Format("Created at {0}&nbsp; by {1}",
                                   meeting.DateTimeCreated, meeting.Organizer);
            ModifiedLabel.Text = string.Format("Modified at {0}&nbsp; by {1}",
                                    meeting.LastModifiedTime, meeting.LastModifiedName);

            // Recurrence
            bool isRecurring = false;
            // Any exception while reading IsRecurring is swallowed, leaving the item treated as
            // non-recurring.
            try {
                isRecurring = meeting.IsRecurring;
            } catch {
            }

            // An occurrence or exception of a series is marked recurring, but the pattern row is
            // hidden and the series button offered instead. A master shows the row so its pattern
            // can be edited.
            if ((meeting.AppointmentType != AppointmentType.RecurringMaster) && (isRecurring != false)) {
                IsRecurringCheckBox.Checked = true;
                OpenSeriesButton.Visible = true;

                this.RecurrenceTr.Visible = false;
            } else if (meeting.AppointmentType == AppointmentType.RecurringMaster) {
                IsRecurringCheckBox.Checked = true;
                this.RecurrenceTr.Visible = true;
            }

            Microsoft.Exchange.WebServices.Data.Appointment meetingMaster = null;
            // For an occurrence, the master is bound again from the same id so its pattern can be
            // described. This second item does not pass through the Appointment getter's time-zone
            // shift.
            if ((meeting.AppointmentType == AppointmentType.RecurringMaster) || (isRecurring != false)) {
                // Recurring Master
                if (meeting.AppointmentType != AppointmentType.RecurringMaster) {
                    ExchangeHelper exHelper = new ExchangeHelper(this.DataSource);
                    meetingMaster = Microsoft.Exchange.WebServices.Data.Appointment.BindToRecurringMaster(
                        exHelper.Service, new ItemId(this.ItemId));
                } else {
                    meetingMaster = meeting;
                }

                this.BindRecurrenceInfo(meetingMaster);
            } else {
                // Normal item
                this.RecurrenceTr.Visible = true;
                // A non-recurring item hides both recurrence tables while the row with the
                // checkbox stays visible.
                this.RecurrenceInfoTable.Visible = false;
                this.RecurrenceTable.Visible = false;
            }

            // Items with required attendees open as meetings: the attendee panel is shown and the
            // invite button hidden.
            if (meeting.RequiredAttendees.Count > 0) {
                MeetingPanel.Visible = true;
                InviteButton.Visible = false;
            } else {
                MeetingPanel.Visible = false;
            }

            // Checked last, so it overrides the visibility set above.
            if (this.DataSource.IsReadOnly) {
                InviteButton.Visible = false;
                OpenSeriesButton.Visible = false;
                DeleteItemButton.Visible = false;
                this.SaveButton.Enabled = false;
                this.SaveButton2.Enabled = false;
            }
        }

        /// <summary>
        /// Expects a master whose Recurrence is set. Sets the pattern radios and fields, registers
        /// the script for the matching panel, fills the range controls and writes a one-line
        /// English summary. Pattern types are compared exactly, so an unlisted type keeps the unit
        /// "day" and shows no panel.
        /// </summary>
        private void BindRecurrenceInfo(Microsoft.Exchange.WebServices.Data.Appointment meeting) {
            Microsoft.Exchange.WebServices.Data.Recurrence recurrence = meeting.Recurrence;

            string occursString = string.Empty;
            string timeSpanString = string.Empty;
            string occurrenceUnit = "day";

            if (recurrence.GetType() == typeof(Recurrence.DailyPattern)) {
                // Daily
                Recurrence.DailyPattern dRecurrence = recurrence as Recurrence.DailyPattern;
                // Interval 3 gives "3 day". Interval 1 gives " day" with a leading space, which
                // reads as "every  day" in the summary.
                occurrenceUnit = string.Format("{0} {1}",
                             (dRecurrence.Interval > 1) ? dRecurrence.Interval.ToString() : string.Empty, "day");

                string isVisibleScriptDaily = this.GetVisibleScript("recurDailyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptDaily);
                }

                daily_dayFrequency.Text = dRecurrence.Interval.ToString();
                recurrencePatternType2.Checked = true;
                dailyRecurType0.Checked = true;
            } else if (recurrence.GetType() == typeof(Recurrence.WeeklyPattern)) {
                // Weekly
                Recurrence.WeeklyPattern wRecurrence = recurrence as Recurrence.WeeklyPattern;
                // This is the weekly shape that SetRecurrenceMeeting writes for "every weekday":
                // interval 1 and five days running Monday to Friday. It is shown under the daily
                // radio instead, and only the first and last days are checked.
                if ((wRecurrence.Interval == 1) && (wRecurrence.DaysOfTheWeek.Count == 5) &&
                     (wRecurrence.DaysOfTheWeek[0] == DayOfTheWeek.Monday) && (wRecurrence.DaysOfTheWeek[4] == DayOfTheWeek.Friday)) {
                    string isVisibleScriptDaily = this.GetVisibleScript("recurDailyDiv", "block", string.Empty);
                    if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                        this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptDaily);
                    }

                    recurrencePatternType2.Checked = true;
                    dailyRecurType1.Checked = true;

                    occurrenceUnit = "weekday";
                } else {
                    string isVisibleScriptWeekly = this.GetVisibleScript("recurWeeklyDiv", "block", string.Empty);
                    if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                        this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptWeekly);
                    }

                    recurrencePatternType3.Checked = true;

                    weekly_weekFrequency.Text = wRecurrence.Interval.ToString();
                    string strWeekdays = string.Empty;
                    int daysOfTheWeekCount = wRecurrence.DaysOfTheWeek.Count;
                    int dayOfTheWeekIndex = 0;
                    // Builds an English list. Monday, Wednesday, Friday becomes "Monday,
                    // Wednesday, and Friday", and two days give "Monday, and Friday".
                    foreach (DayOfTheWeek day in wRecurrence.DaysOfTheWeek) {
                        if (string.IsNullOrEmpty(strWeekdays)) {
                            strWeekdays = day.ToString();
                        } else if (dayOfTheWeekIndex == (daysOfTheWeekCount - 1)) {
                            strWeekdays = strWeekdays + ", and " + day.ToString();
                        } else {
                            strWeekdays = strWeekdays + ", " + day.ToString();
                        }

                        // An enum's GetHashCode returns its numeric value, so this indexes the
                        // checkbox list by DayOfTheWeek value.
                        weekly_multiDays.Items[day.GetHashCode()].Selected = true;
                        dayOfTheWeekIndex++;
                    }

                    occurrenceUnit = string.Format("{0} {1}",
                                 (wRecurrence.Interval > 1) ? wRecurrence.Interval.ToString() : string.Empty, strWeekdays);
                }

                // Set here and again after the branches, with the same value.
                windowStart.SelectedDate = wRecurrence.StartDate;
            } else if (recurrence.GetType() == typeof(Recurrence.MonthlyPattern)) {
                // Monthly
                occurrenceUnit = "month";

                Recurrence.MonthlyPattern mRecurrence = recurrence as Recurrence.MonthlyPattern;
                // The summary unit is "month" whatever the interval.
                monthlyRecurType0.Checked = true;
                string isVisibleScriptMonthly = this.GetVisibleScript("recurMonthlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptMonthly);
                }

                recurrencePatternType4.Checked = true;
                monthly_day.Text = mRecurrence.DayOfMonth.ToString();
                monthly_monthFrequency.Text = mRecurrence.Interval.ToString();
            } else if (recurrence.GetType() == typeof(Recurrence.RelativeMonthlyPattern)) {
                // RelativeMonthly
                occurrenceUnit = "month";

                Recurrence.RelativeMonthlyPattern rmRecurrence = recurrence as Recurrence.RelativeMonthlyPattern;
                monthlyRecurType1.Checked = true;
                string isVisibleScriptMonthly = this.GetVisibleScript("recurMonthlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptMonthly);
                }

                recurrencePatternType4.Checked = true;
                monthlyByDay_monthFrequency.Text = rmRecurrence.Interval.ToString();
                // The ToString() names must match list values exactly, or the SelectedValue
                // assignment throws.
                monthlyByDay_weekOfMonth.SelectedValue = rmRecurrence.DayOfTheWeekIndex.ToString();
                monthlyByDay_day.SelectedValue = rmRecurrence.DayOfTheWeek.ToString();
            } else if (recurrence.GetType() == typeof(Recurrence.YearlyPattern)) {
                // Yearly
                occurrenceUnit = "year";

                Recurrence.YearlyPattern yRecurrence = recurrence as Recurrence.YearlyPattern;
                yearlyRecurType0.Checked = true;
                yearly_month.SelectedValue = ((int)yRecurrence.Month).ToString();
                yearly_day.Text = yRecurrence.DayOfMonth.ToString();

                string isVisibleScriptYearly = this.GetVisibleScript("recurYearlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptYearly);
                }

                recurrencePatternType5.Checked = true;
            } else if (recurrence.GetType() == typeof(Recurrence.RelativeYearlyPattern)) {
                // RelativeYearly
                occurrenceUnit = "year";

                Recurrence.RelativeYearlyPattern ryRecurrence = recurrence as Recurrence.RelativeYearlyPattern;
                yearlyRecurType1.Checked = true;
                yearlyByDay_weekOfMonth.SelectedValue = ryRecurrence.DayOfTheWeekIndex.ToString();
                yearlyByDay_day.SelectedValue = ryRecurrence.DayOfTheWeek.ToString();
                yearlyByDay_month.SelectedValue = ((int)ryRecurrence.Month).ToString();

                string isVisibleScriptYearly = this.GetVisibleScript("recurYearlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptYearly);
                }

                recurrencePatternType5.Checked = true;
            }

            // Recurrence Range
            windowStart.SelectedDate = recurrence.StartDate;
            // HasEnd false means no end. Otherwise an end date selects end-by-date, and an end
            // without a date is read as an occurrence count.
            if (!recurrence.HasEnd) {
                endDateRangeType0.Checked = true;
            } else if (recurrence.EndDate != null) {
                endDateRangeType2.Checked = true;
                windowEnd.SelectedDate = (DateTime)recurrence.EndDate;
            } else {
                endDateRangeType1.Checked = true;
                repeatInstances.Text = recurrence.NumberOfOccurrences.Value.ToString();
            }

            // Recurrence Description
            if (recurrence.HasEnd) {
                // An ending series is described up to the end of its last occurrence, read from
                // the master's LastOccurrence.
                timeSpanString = string.Format("{0:d} until {1:d}", recurrence.StartDate, meeting.LastOccurrence.End);
            } else {
                timeSpanString = string.Format("{0:d}", recurrence.StartDate);
            }

            string allDayEventTitle = string.Empty;
            // Timed events append " from {start} to {end}" in short time format; all-day events
            // leave it out.
            if (!meeting.IsAllDayEvent) {
                allDayEventTitle = string.Format(" from {0:t} to {1:t}", meeting.Start, meeting.End);
            }

            // Example: a series every 2 weeks on Monday and Friday with an end reads "Occurs every
            // 2 Monday, and Friday effective {start} until {end} from {time} to {time}".
            string description = string.Format("Occurs every {0} effective {1}{2}",
                                     occurrenceUnit, timeSpanString, allDayEventTitle);

            this.RecurrenceDescriptionLabel.Text = description;
        }

        // 还原重发生
        private void InitRecurrence() {
            // Runs on every postback. The recurrence panels are shown only by this client script,
            // so the checked pattern's panel must be registered again to appear. Only the first
            // registration of InitRecur per request takes effect.
            if (recurrencePatternType2.Checked) {
                string isVisibleScriptDaily = this.GetVisibleScript("recurDailyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptDaily);
                }
            } else if (recurrencePatternType3.Checked) {
                string isVisibleScriptWeekly = this.GetVisibleScript("recurWeeklyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptWeekly);
                }
            } else if (recurrencePatternType4.Checked) {
                string isVisibleScriptMonthly = this.GetVisibleScript("recurMonthlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptMonthly);
                }
            } else if (recurrencePatternType5.Checked) {
                string isVisibleScriptYearly = this.GetVisibleScript("recurYearlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur")) {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "InitRecur", isVisibleScriptYearly);
                }
            }
        }

        /// <summary>
        /// Returns a script block that sets the display style of the element with the given id,
        /// followed by any extra script; an empty id yields null. Example: ("recurDailyDiv",
        /// "block", "") sets that div's display to block. Invariant culture keeps the text
        /// independent of the request culture.
        /// </summary>
        private string GetVisibleScript(string divHtmlElementTitle, string display, string additionalScript) {
            if (string.IsNullOrEmpty(divHtmlElementTitle)) {
                return null;
            } else {
                string cstext = string.Format(CultureInfo.InvariantCulture,
                        "<SCRIPT language='javascript'>\n<!--\ndocument.getElementById('{0}').style.display='{1}';\n{2}\n//-->\n</SCRIPT>",
                        divHtmlElementTitle, display, additionalScript);

                return cstext;
            }
        }

        /// <summary>
        /// Turns each attendee into a picker entity keyed by address with the name as display text.
        /// It then replaces the editor's entities with that list and validates the editor.
        /// </summary>
        private void BindUserEntityEditor(ExchangeUserEntityEditor userEditor, Microsoft.Exchange.WebServices.Data.AttendeeCollection attendees) {
            ArrayList entityArrayList = new ArrayList();
            foreach (Attendee attendee in attendees) {
                PickerEntity entity = new PickerEntity();
                entity.Key = attendee.Address;
                entity.DisplayText = attendee.Name;
                entityArrayList.Add(entity);
            }

            userEditor.UpdateEntities(entityArrayList);
            userEditor.Validate();
        }
    }
}
