/*
 * Edits one Exchange calendar item inside a SharePoint page through EWS and saves it back. On the
 * first request, BindForm loads the item through the cached Appointment property and fills the
 * controls: attendees, dates, body, recurrence pattern, attachments and category. Attachment rows,
 * category names and two one-time flags are kept in ViewState so postbacks can change them without
 * calling Exchange again. SaveButton_Command copies the control values back onto the same
 * Appointment, converting the user's time zone to UTC, and calls Update. The page then redirects
 * to a checked source URL.
 */
using CKEditor.NET;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using Control = System.Web.UI.Control;

namespace Prirador.SharePoint.Calendar.Exchange.Controls
{
    /// <summary>
    /// User control behind the Exchange appointment edit form. The control fields are bound by name
    /// from its markup, and DataSource must be assigned before OnLoad, because every Exchange call
    /// builds an ExchangeHelper from it.
    /// </summary>
    [System.CLSCompliant(false)]
    public class ExchangeEditControl : System.Web.UI.UserControl
    {
        #region Controls

        /// <summary>
        /// Cleared on every load and filled with the exception message when saving or deleting
        /// fails, so an error shows only for the request that caused it.
        /// </summary>
        protected System.Web.UI.WebControls.Label SaveErrorMessage;
        /// <summary>
        /// Holds the attendee pickers. BindForm shows it when the item already has required
        /// attendees, and the invite button shows it on demand.
        /// </summary>
        protected Panel MeetingPanel;
        protected TextBox TitleTextBox;
        protected TextBox LocationTextBox;
        protected DateTimeControl StartTimeDateTime;
        protected DateTimeControl EndTimeDateTime;
        protected CKEditorControl ckEditor;
        protected CheckBox IsAllDayCkeckBox;
        protected CheckBox IsRecurringCheckBox;
        protected Label CreatedLabel;
        protected Label OrganizerLabel;
        protected Label ModifiedLabel;
        protected Label RecurrenceDescriptionLabel;
        /// <summary>
        /// The three pickers are filled by BindEntities from the item's attendee lists. On save,
        /// each entity Key is written back as an attendee address.
        /// </summary>
        protected Prirador.SharePoint.Calendar.ExchangePicker.ExchangeUserEntityEditor RequiredUsers;
        protected Prirador.SharePoint.Calendar.ExchangePicker.ExchangeUserEntityEditor OptionalUsers;
        protected Prirador.SharePoint.Calendar.ExchangePicker.ExchangeUserEntityEditor ResourceUsers;
        /// <summary>
        /// InviteButton, OpenSeriesButton and DeleteItemButton are hidden by BindForm when the data
        /// source is read-only.
        /// </summary>
        protected ToolBarButton InviteButton;
        protected ToolBarButton OpenSeriesButton;
        protected ToolBarButton DeleteItemButton;
        protected Button SaveButton;
        protected Button CancelButton;
        protected Button SaveButton2;
        protected Button Button2;
        protected HtmlTable RecurrenceTable;
        /// <summary>
        /// Pattern radios as read by BindRecurrance: type2 is daily, type3 weekly, type4 monthly
        /// and type5 yearly. Type6 only takes part in the "nothing selected yet" check, and if it
        /// is chosen the saved pattern falls to the default daily branch.
        /// </summary>
        protected RadioButton recurrencePatternType2;
        protected RadioButton recurrencePatternType3; //weekly
        protected RadioButton recurrencePatternType4;
        protected RadioButton recurrencePatternType5;
        protected RadioButton recurrencePatternType6;
        protected HtmlTableRow RecurrenceTr;
        protected HtmlTable RecurrenceInfoTable;
        /// <summary>
        /// dailyRecurType0 means every N days (daily_dayFrequency). dailyRecurType1 means every
        /// weekday, which is stored as a weekly Monday–Friday pattern.
        /// </summary>
        protected RadioButton dailyRecurType0;
        protected RadioButton dailyRecurType1;
        protected TextBox daily_dayFrequency;
        /// <summary>
        /// Item values must be "su" through "sa", matching the switch in BindRecurrance. The items
        /// must also be ordered Sunday first, because BindRecurrenceData selects them by the
        /// numeric value of the DayOfTheWeek enum.
        /// </summary>
        protected CheckBoxList weekly_multiDays;
        protected TextBox
            weekly_weekFrequency;
        /// <summary>
        /// monthlyRecurType0 means day N of every M months. monthlyRecurType1 means the Nth weekday
        /// of every M months, with list values parsed as DayOfTheWeekIndex and DayOfTheWeek enum
        /// names.
        /// </summary>
        protected RadioButton monthlyRecurType0;
        protected RadioButton monthlyRecurType1;
        protected TextBox monthly_day;
        protected TextBox monthly_monthFrequency;
        protected ListBox monthlyByDay_weekOfMonth;
        protected ListBox monthlyByDay_day;
        protected TextBox monthlyByDay_monthFrequency;
        /// <summary>
        /// Yearly radios: yearlyRecurType0 uses a fixed month and day, and yearlyRecurType1 uses a
        /// relative weekday in a month. Month list values are numbers cast to the EWS Month enum.
        /// </summary>
        protected RadioButton yearlyRecurType0;
        protected ListBox yearly_month;
        protected TextBox yearly_day;
        protected RadioButton yearlyRecurType1;
        protected ListBox yearlyByDay_weekOfMonth;
        protected ListBox yearlyByDay_day;
        protected ListBox yearlyByDay_month;
        /// <summary>
        /// Recurrence range. windowStart is the series start. The end radios mean never ends (0),
        /// ends after repeatInstances occurrences (1), or ends on the windowEnd date (2).
        /// </summary>
        protected DateTimeControl windowStart;
        protected DateTimeControl windowEnd;
        protected RadioButton endDateRangeType0;
        protected RadioButton endDateRangeType1;
        protected RadioButton endDateRangeType2;
        protected TextBox repeatInstances;
        protected Literal ltrRecurrenceTitle, ltrOrganizerTitle, ltrTOTitle, ltrToSelectText, ltrRequiredTitle, ltrOptionalTitle, ltrResourcesTitle,
            ltrSubjectTitle, ltrLocationTitle, ltrStartTimeTitle, ltrEndTimeTitle, ltrDescriptionTitle, ltrAllDayEventTitle, ltrRecurrenceTitle2,
            ltrAttachments, ltrCategory;
        /// <summary>
        /// Category row. It stays hidden unless the mailbox category list yields at least one real
        /// category, and SaveButton_Command only writes categories while it is visible.
        /// </summary>
        protected HtmlTableRow trCategory;
        protected DropDownList ddlCategory;
        /// <summary>
        /// Lists the rows of AttachmentsTable. Row commands (Delete, Cancel, Save) are handled in
        /// DlAttachments_ItemCommand, and DataKeyField is "Id".
        /// </summary>
        protected DataList dlAttachments;
        protected Button btnAddAttachment;

        #endregion

        #region Properties

        /// <summary>
        /// Connection settings for the Exchange data source. They are also read in BindForm for the
        /// read-only flags, so a null value fails there.
        /// </summary>
        private DataSourceSetting dataSourceSetting;
        /// <summary>
        /// Per-request cache of the bound appointment. It is reset on every postback, so each
        /// request binds the item again through the Appointment getter.
        /// </summary>
        private Appointment _appointment;

        /// <summary>
        /// Gets or sets the DataSource.
        /// </summary>
        /// <value>The data source setting.</value>
        public DataSourceSetting DataSource
        {
            get { return dataSourceSetting; }
            set { dataSourceSetting = value; }
        }

        /// <summary>
        /// Gets the item id being edited.
        /// </summary>
        public string ItemId
        {
            get
            {
                // Query-string decoding turns '+' into a space, so spaces are turned back into '+'
                // to restore the Exchange item id before it is passed to new ItemId(...).
                var itemId = Request.QueryString["ID"];
                if (!string.IsNullOrEmpty(itemId))
                    itemId = itemId.Replace(" ", "+");
                return itemId;
            }
        }

        /// <summary>
        /// Gets the mode of editing.
        /// </summary>
        public string Mode
        {
            get
            {
                // Compared only against "appointment" in BindForm, where it controls whether the
                // invite button starts visible.
                var mode = Request.QueryString["mode"];
                if (string.IsNullOrEmpty(mode))
                    mode = "appointment";
                return mode;
            }
        }

        /// <summary>
        /// Gets the type of the editing item.
        /// </summary>
        public string Type
        {
            get
            {
                // Chooses how the Appointment getter binds: "master" binds the series master,
                // "exception" binds nothing, and any other value (the fallback is the literal
                // "type") binds the item directly.
                var type = Request.QueryString["type"];
                if (string.IsNullOrEmpty(type))
                    type = "type";
                return type;
            }
        }

        private DataTable AttachmentsTable
        {
            // Attachment rows (Id, Name, Visible, New, Bytes) survive postbacks in ViewState. The
            // bytes of uploaded files stay there until the item is saved.
            get { return ViewState["AttachmentsTable"] != null ? (DataTable)ViewState["AttachmentsTable"] : null; }
            set { ViewState["AttachmentsTable"] = value; }
        }

        private bool CategoriesBound
        {
            // Set once the mailbox category list has been read, so the dropdown is filled only
            // once. Its items then persist through the dropdown's own view state.
            get { return ViewState["CategoriesBound"] != null && (bool)ViewState["CategoriesBound"]; }
            set { ViewState["CategoriesBound"] = value; }
        }

        private List<string> AppointmentCategories
        {
            // Category names with a localized "not selected" placeholder at index 0. The dropdown
            // gives that placeholder an empty value.
            get { return ViewState["AppointmentCategories"] != null ? (List<string>)ViewState["AppointmentCategories"] : null; }
            set { ViewState["AppointmentCategories"] = value; }
        }

        private bool DatesAdjusted
        {
            // Marks that Start and End have been converted to the user's time zone. Because it
            // lives in ViewState, the value set on the first request is still true on later
            // postbacks, so the getter skips the conversion for items bound then.
            get { return ViewState["DatesAdjusted"] != null && (bool)ViewState["DatesAdjusted"]; }
            set { ViewState["DatesAdjusted"] = value; }
        }

        public Appointment Appointment
        {
            get
            {
                // Cached within the request: after the first bind, later reads return the same
                // instance, which lets save, attachment and form code edit one object.
                if (_appointment != null)
                {
                    if (!DatesAdjusted)
                    {
                        // The web's time zone is used unless the current user has a personal
                        // regional time zone, which takes precedence.
                        SPTimeZone timeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
                        if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null &&
                            SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)
                        {
                            timeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
                        }
                        // Treats the bound time as server-local, converts it to UTC, then to the
                        // user's zone. Example: server UTC+1 and Start 10:00 gives 09:00 UTC,
                        // which shows as 04:00 for a user in UTC-5.
                        _appointment.Start = timeZone.UTCToLocalTime(TimeZoneInfo.ConvertTimeToUtc(_appointment.Start));
                        _appointment.End = timeZone.UTCToLocalTime(TimeZoneInfo.ConvertTimeToUtc(_appointment.End));
                        DatesAdjusted = true;
                    }
                    return _appointment;
                }
                var helper = new ExchangeHelper(DataSource);
                // The category list is only read when the service does not target Exchange 2007
                // SP1. Any failure is logged and leaves the category row hidden.
                if (helper.Service.RequestedServerVersion != ExchangeVersion.Exchange2007_SP1 && !CategoriesBound)
                {
                    try
                    {
                        // Reads the mailbox's "CategoryList" user configuration on the Calendar
                        // folder, as UTF-8 XML with byte-order-mark detection.
                        var myXMLData = new StreamReader(new MemoryStream(UserConfiguration.Bind(helper.Service, "CategoryList",
                            WellKnownFolderName.Calendar, UserConfigurationProperties.XmlData).XmlData), Encoding.UTF8, true);
                        var xmlDoc = new XmlDocument();
                        // Removing the default namespace declaration lets the plain XPath
                        // "/categories/category" match without a namespace manager.
                        xmlDoc.LoadXml(myXMLData.ReadToEnd().Replace("xmlns=\"CategoryList.xsd\"", ""));
                        if (xmlDoc != null)
                        {
                            var categoryNodes = xmlDoc.SelectNodes("/categories/category");
                            if (AppointmentCategories == null)
                            {
                                AppointmentCategories = new List<string>();
                                AppointmentCategories.Add(Utilities.GetLocalizedString("DataToolPart_GoogleNotSelected"));
                            }
                            if (categoryNodes != null)
                                foreach (XmlNode categoryNode in categoryNodes)
                                    AppointmentCategories.Add((categoryNode.Attributes["name"]).Value);
                            // Count > 1 means at least one real category besides the placeholder.
                            // The placeholder gets an empty value so that saving it clears the
                            // categories.
                            if (AppointmentCategories != null && AppointmentCategories.Count > 1)
                            {
                                trCategory.Visible = true;
                                for (var i = 0; i < AppointmentCategories.Count; i++)
                                    ddlCategory.Items.Add(new ListItem(AppointmentCategories[i], (i == 0 ? "" : AppointmentCategories[i])));
                            }
                        }
                        CategoriesBound = true;
                    }
                    catch (Exception ex) { Logger.LogError("VACC ExchangeEditForm bind categories: " + ex.ToString()); }
                }
                if (Type == "master")
                {
                    // Binds the whole series when the page was opened with type=master, for
                    // example after the series button.
                    _appointment = Appointment.BindToRecurringMaster(helper.Service, new ItemId(ItemId), new PropertySet(BasePropertySet.FirstClassProperties));
                }
                else if (Type != "exception")
                {
                    _appointment = Appointment.Bind(helper.Service, new ItemId(ItemId), new PropertySet(BasePropertySet.FirstClassProperties));
                }
                // The first bind in a request converts the freshly loaded times, as in the cached
                // branch above.
                if (!DatesAdjusted && _appointment != null)
                {
                    SPTimeZone timeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
                    if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null && SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)
                    {
                        timeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
                    }
                    _appointment.Start = timeZone.UTCToLocalTime(TimeZoneInfo.ConvertTimeToUtc(_appointment.Start));
                    _appointment.End = timeZone.UTCToLocalTime(TimeZoneInfo.ConvertTimeToUtc(_appointment.End));
                    DatesAdjusted = true;
                }
                return _appointment;
            }
        }

        #endregion

        #region Override

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Cleared before binding so that an error from an earlier request is not shown again.
            SaveErrorMessage.Text = string.Empty;

            // The first request loads everything from Exchange. Postbacks only re-register the
            // pattern display script and rebind the attachment list from ViewState.
            if (!IsPostBack)
            {
                BindForm();
            }
            else
            {
                BindRecurringdata();
                dlAttachments.DataSource = AttachmentsTable;
                dlAttachments.DataBind();
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The web's clock format and locale are applied first, then overwritten by the current
            // user's regional settings when those exist.
            if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.RegionalSettings != null)
            {
                StartTimeDateTime.HoursMode24 = EndTimeDateTime.HoursMode24 = SPContext.Current.Web.RegionalSettings.Time24;
                StartTimeDateTime.LocaleId = EndTimeDateTime.LocaleId = (int)SPContext.Current.Web.RegionalSettings.LocaleId;
            }

            if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.CurrentUser != null &&
                SPContext.Current.Web.CurrentUser.RegionalSettings != null)
            {
                StartTimeDateTime.HoursMode24 = EndTimeDateTime.HoursMode24 = SPContext.Current.Web.CurrentUser.RegionalSettings.Time24;
                StartTimeDateTime.LocaleId = EndTimeDateTime.LocaleId = (int)SPContext.Current.Web.CurrentUser.RegionalSettings.LocaleId;
            }

            // Handlers are attached in OnInit so they are in place before ASP.NET raises postback
            // events for the DataList and the add button.
            dlAttachments.ItemCommand += DlAttachments_ItemCommand;
            btnAddAttachment.Click += BtnAddAttachment_Click;

        }

        /// <summary>
        /// Adds an empty placeholder row and opens it in edit mode so a file can be chosen. The add
        /// button stays hidden until that row is saved or cancelled.
        /// </summary>
        protected void BtnAddAttachment_Click(object sender, EventArgs e)
        {
            btnAddAttachment.Visible = false;
            if (AttachmentsTable != null)
            {
                var dr = AttachmentsTable.NewRow();
                // The new row's Id is the row count before adding, for example "2" when two rows
                // exist. New=true tells the save step to upload it rather than look it up on the
                // item.
                dr["Id"] = AttachmentsTable.Rows.Count.ToString();
                dr["Name"] = "";
                dr["Visible"] = true;
                dr["New"] = true;
                AttachmentsTable.Rows.Add(dr);
                AttachmentsTable.AcceptChanges();
                dlAttachments.DataSource = AttachmentsTable;
                dlAttachments.EditItemIndex = AttachmentsTable.Rows.Count - 1;
                dlAttachments.DataBind();
            }
        }

        /// <summary>
        /// Handles the attachment row commands. Save and Cancel both act on the last row, which is
        /// the placeholder added by BtnAddAttachment_Click.
        /// </summary>
        protected void DlAttachments_ItemCommand(object source, DataListCommandEventArgs e)
        {
            if (e.CommandName == "Delete" && AttachmentsTable != null)
            {
                // Delete only flags the row as not visible. The matching Exchange attachment is
                // removed later in SaveButton_Command, so cancelling the form discards the
                // deletion.
                for (var i = AttachmentsTable.Rows.Count - 1; i >= 0; i--)
                {
                    if (AttachmentsTable.Rows[i]["Id"].ToString() == e.CommandArgument.ToString())
                    {
                        AttachmentsTable.Rows[i]["Visible"] = false;
                        AttachmentsTable.AcceptChanges();
                        dlAttachments.DataSource = AttachmentsTable;
                        dlAttachments.DataBind();
                        break;
                    }
                }
            }
            if (e.CommandName == "Cancel")
            {
                if (AttachmentsTable != null)
                {
                    // Cancel drops the last row, which is the pending placeholder, and leaves edit
                    // mode.
                    AttachmentsTable.Rows.RemoveAt(AttachmentsTable.Rows.Count - 1);
                    AttachmentsTable.AcceptChanges();
                    dlAttachments.DataSource = AttachmentsTable;
                    dlAttachments.EditItemIndex = -1;
                    dlAttachments.DataBind();
                }
                btnAddAttachment.Visible = true;
            }
            if (e.CommandName == "Save")
            {
                var fuAttachment = e.Item.FindControl("fuNewAttachment") as FileUpload;
                if (fuAttachment != null && (fuAttachment.HasFile && fuAttachment.PostedFile != null))
                {
                    if (AttachmentsTable != null)
                    {
                        // Only the file name part of the posted path is kept as the attachment
                        // name.
                        AttachmentsTable.Rows[AttachmentsTable.Rows.Count - 1]["Name"] = Path.GetFileName(fuAttachment.PostedFile.FileName);
                        var stream = new MemoryStream();
                        // Copies the upload in 32 KB chunks into memory. The bytes are stored in
                        // the row and carried in ViewState until save.
                        var buffer = new byte[32768];
                        if (fuAttachment.PostedFile.InputStream.CanRead)
                        {
                            int byteCount;
                            while ((byteCount = fuAttachment.PostedFile.InputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                stream.Write(buffer, 0, byteCount);
                            }
                        }
                        AttachmentsTable.Rows[AttachmentsTable.Rows.Count - 1]["Bytes"] = stream.ToArray();
                        AttachmentsTable.AcceptChanges();
                        dlAttachments.DataSource = AttachmentsTable;
                        dlAttachments.EditItemIndex = -1;
                        dlAttachments.DataBind();
                        stream.Close();
                        stream.Dispose();
                    }
                }
                else
                {
                    if (AttachmentsTable != null)
                    {
                        // With no file chosen, Save behaves like Cancel and removes the
                        // placeholder row.
                        AttachmentsTable.Rows.RemoveAt(AttachmentsTable.Rows.Count - 1);
                        AttachmentsTable.AcceptChanges();
                        dlAttachments.DataSource = AttachmentsTable;
                        dlAttachments.EditItemIndex = -1;
                        dlAttachments.DataBind();
                    }
                }
                btnAddAttachment.Visible = true;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Labels are set on every request from localized resources, so they are not stored in
            // view state.
            ApplyText();
            base.OnPreRender(e);
            // CKEditor loads its scripts from the ckeditor folder under the current web's
            // _layouts/15 path.
            ckEditor.BasePath = SPContext.Current.Web.Url + "/_layouts/15/Prirador.Calendar/ckeditor/";
        }

        private void ApplyText()
        {
            SaveButton.Text = SaveButton2.Text = Utilities.GetLocalizedString("EventEdit_Ok");
            CancelButton.Text = Button2.Text = Utilities.GetLocalizedString("EventEdit_Cancel");
            InviteButton.Text = " " + Utilities.GetLocalizedString("EventEdit_InviteAttendees");
            OpenSeriesButton.Text = " " + Utilities.GetLocalizedString("EventEdit_EditSeries");
            DeleteItemButton.Text = " " + Utilities.GetLocalizedString("EventEdit_DeleteItem");
            ltrRecurrenceTitle.Text = Utilities.GetLocalizedString("EventEdit_Recurrence") + ":";
            ltrOrganizerTitle.Text = Utilities.GetLocalizedString("EventEdit_Organizer");
            ltrTOTitle.Text = Utilities.GetLocalizedString("EventEdit_TO");
            ltrToSelectText.Text = Utilities.GetLocalizedString("EventEdit_SelectPeopleHelp");
            ltrRequiredTitle.Text = Utilities.GetLocalizedString("EventEdit_Required");
            ltrOptionalTitle.Text = Utilities.GetLocalizedString("EventEdit_Optional");
            ltrResourcesTitle.Text = Utilities.GetLocalizedString("EventEdit_Resources");
            ltrSubjectTitle.Text = Utilities.GetLocalizedString("EventEdit_Subject");
            ltrLocationTitle.Text = Utilities.GetLocalizedString("EventEdit_Location");
            ltrStartTimeTitle.Text = Utilities.GetLocalizedString("EventEdit_StartTime");
            ltrEndTimeTitle.Text = Utilities.GetLocalizedString("EventEdit_EndTime");
            ltrDescriptionTitle.Text = Utilities.GetLocalizedString("EventEdit_Description");
            ltrAllDayEventTitle.Text = Utilities.GetLocalizedString("EventEdit_AllDayEvent");
            ltrRecurrenceTitle2.Text = Utilities.GetLocalizedString("EventEdit_Recurrence");
            ltrAttachments.Text = Utilities.GetLocalizedString("EventEdit_Attachments");
            ltrCategory.Text = Utilities.GetLocalizedString("EventEdit_Category");

            btnAddAttachment.Text = Utilities.GetLocalizedString("EventEdit_AddAttachment");
        }

        #endregion

        #region Events

        /// <summary>
        /// Copies the form onto the bound appointment and saves it. Attendees, categories, text,
        /// times, recurrence and attachments are applied in that order before Update.
        /// </summary>
        protected void SaveButton_Command(Object sender, CommandEventArgs e)
        {
            var appointment = Appointment;

            // Each attendee list is replaced by the picker's keys. An empty picker clears the
            // list, so removing everyone from a picker removes them from the item.
            if ((RequiredUsers).Entities != null && (RequiredUsers).Entities.Count > 0)
            {
                appointment.RequiredAttendees.Clear();
                foreach (PickerEntity entity in (RequiredUsers).Entities)
                {
                    appointment.RequiredAttendees.Add(entity.Key);
                }
            }
            else
            {
                if (appointment.RequiredAttendees != null) appointment.RequiredAttendees.Clear();
            }

            if ((OptionalUsers).Entities != null && (OptionalUsers).Entities.Count > 0)
            {
                appointment.OptionalAttendees.Clear();
                foreach (PickerEntity entity in (OptionalUsers).Entities)
                {
                    appointment.OptionalAttendees.Add(entity.Key);
                }
            }
            else
            {
                if (appointment.OptionalAttendees != null) appointment.OptionalAttendees.Clear();
            }

            if ((ResourceUsers).Entities != null && (ResourceUsers).Entities.Count > 0)
            {
                appointment.Resources.Clear();
                foreach (PickerEntity entity in (ResourceUsers).Entities)
                {
                    appointment.Resources.Add(entity.Key);
                }
            }
            else
            {
                if (appointment.Resources != null) appointment.Resources.Clear();
            }

            //save category
            if (trCategory.Visible)
            {
                // An empty value, which is the placeholder, clears all categories. Otherwise the
                // item keeps the one selected category.
                if (string.IsNullOrEmpty(ddlCategory.SelectedValue))
                    appointment.Categories = new StringList();
                else
                    appointment.Categories = new StringList(new List<string>() { ddlCategory.SelectedValue });
            }

            appointment.Subject = TitleTextBox.Text;
            appointment.Location = LocationTextBox.Text;

            var timeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
            if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null &&
                SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)
            {
                timeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
            }

            // Picker values are in the user's time zone. They are converted to UTC, and
            // StartTimeZone is set to UTC so Exchange reads Start and End as UTC.
            var start = timeZone.LocalTimeToUTC(StartTimeDateTime.SelectedDate);
            appointment.StartTimeZone = TimeZoneInfo.Utc;
            appointment.Start = start;

            var end = timeZone.LocalTimeToUTC(EndTimeDateTime.SelectedDate);
            appointment.End = end;

            appointment.Body = ckEditor.Text;
            appointment.IsAllDayEvent = IsAllDayCkeckBox.Checked;

            // All-day items replace the converted times with midnight of the picked calendar
            // dates, without any time zone conversion.
            if (IsAllDayCkeckBox.Checked)
            {
                appointment.Start = new DateTime(StartTimeDateTime.SelectedDate.Year, StartTimeDateTime.SelectedDate.Month, StartTimeDateTime.SelectedDate.Day, 0, 0, 0, 0);
                appointment.End = new DateTime(EndTimeDateTime.SelectedDate.Year, EndTimeDateTime.SelectedDate.Month, EndTimeDateTime.SelectedDate.Day, 0, 0, 0, 0);
            }

            if (IsAllDayCkeckBox.Checked)
            {
                // An all-day event that starts and ends on the same date gets an exclusive end:
                // start and end both on day 5 become end = day 6 at 00:00.
                if (appointment.Start.Date == appointment.End.Date) //add day for fix calendar for appointment 1 day
                {
                    appointment.End = appointment.End.AddDays(1);
                }
            }

            // Unchecking recurring removes the pattern. A pattern is only built when the checkbox
            // is both visible and checked.
            if (!IsRecurringCheckBox.Checked)
            {
                appointment.Recurrence = null;
            }

            if (IsRecurringCheckBox.Visible && IsRecurringCheckBox.Checked)
            {
                BindRecurrance(appointment);
            }

            if (AttachmentsTable != null && AttachmentsTable.Rows != null && AttachmentsTable.Rows.Count > 0)
            {
                // Rows flagged as deleted remove the Exchange file attachment with the same Id.
                // New, visible rows with bytes are added as file attachments.
                foreach (DataRow dr in AttachmentsTable.Rows)
                {
                    if (((bool)dr["Visible"] == false) && appointment.HasAttachments)
                    {
                        for (var i = appointment.Attachments.Count - 1; i >= 0; i--)
                        {
                            if (appointment.Attachments[i] as FileAttachment != null && ((FileAttachment)appointment.Attachments[i]).Id == dr["Id"].ToString())
                            {
                                appointment.Attachments.RemoveAt(i);
                            }
                        }
                    }
                    if (((bool)dr["New"] == true) && ((bool)dr["Visible"] == true) && (dr["Bytes"] != DBNull.Value && dr["Bytes"] != null))
                    {
                        appointment.Attachments.AddFileAttachment(dr["Name"].ToString(), (byte[])dr["Bytes"]);
                    }
                }
            }

            //save appointment
            try
            {
                // AutoResolve lets Exchange resolve change-key conflicts. On success the user is
                // sent to the source URL, and any exception is logged and shown in
                // SaveErrorMessage.
                appointment.Update(ConflictResolutionMode.AutoResolve);
                var url = GetSourceUrl();
                Response.Redirect(url);
            }
            catch (Exception ex)
            {
                Logger.LogError("VCEX: " + ex.ToString());
                SaveErrorMessage.Text = ex.Message;
            }
        }

        /// <summary>
        /// Builds an EWS Recurrence from the pattern radios and range controls and assigns it to
        /// the appointment. int.Parse throws FormatException on blank or non-numeric text, and
        /// nothing here catches it.
        /// </summary>
        private void BindRecurrance(Appointment appointment)
        {
            Recurrence rec;
            //create recurrance info
            if (recurrencePatternType2.Checked && dailyRecurType0.Checked)
            {
                rec = new Recurrence.DailyPattern();
                ((Recurrence.DailyPattern)rec).Interval = int.Parse(daily_dayFrequency.Text);
            }
            else if (recurrencePatternType2.Checked && dailyRecurType1.Checked)
            {
                // "Every weekday" is stored as a weekly pattern every 1 week on Monday through
                // Friday. BindRecurrenceData recognises this shape and maps it back to the daily
                // radio.
                rec = new Recurrence.WeeklyPattern();
                ((Recurrence.WeeklyPattern)rec).Interval = 1;
                ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Monday);
                ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Tuesday);
                ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Wednesday);
                ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Thursday);
                ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Friday);
            }
            else if (recurrencePatternType3.Checked)
            {
                rec = new Recurrence.WeeklyPattern();
                ((Recurrence.WeeklyPattern)rec).Interval = int.Parse(weekly_weekFrequency.Text);
                foreach (ListItem li in weekly_multiDays.Items)
                    if (li.Selected)
                        switch (li.Value)
                        {
                            case "su": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Sunday); break;
                            case "mo": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Monday); break;
                            case "tu": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Tuesday); break;
                            case "we": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Wednesday); break;
                            case "th": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Thursday); break;
                            case "fr": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Friday); break;
                            case "sa": ((Recurrence.WeeklyPattern)rec).DaysOfTheWeek.Add(DayOfTheWeek.Saturday); break;
                        }
            }
            else if (recurrencePatternType4.Checked && monthlyRecurType0.Checked)
            {
                rec = new Recurrence.MonthlyPattern();
                ((Recurrence.MonthlyPattern)rec).DayOfMonth = int.Parse(monthly_day.Text);
                ((Recurrence.MonthlyPattern)rec).Interval = int.Parse(monthly_monthFrequency.Text);
            }
            else if (recurrencePatternType4.Checked && monthlyRecurType1.Checked)
            {
                rec = new Recurrence.RelativeMonthlyPattern();
                ((Recurrence.RelativeMonthlyPattern)rec).Interval = int.Parse(monthlyByDay_monthFrequency.Text);
                ((Recurrence.RelativeMonthlyPattern)rec).DayOfTheWeekIndex = (DayOfTheWeekIndex)Enum.Parse(typeof(DayOfTheWeekIndex), monthlyByDay_weekOfMonth.SelectedValue);
                ((Recurrence.RelativeMonthlyPattern)rec).DayOfTheWeek = (DayOfTheWeek)Enum.Parse(typeof(DayOfTheWeek), monthlyByDay_day.SelectedValue);
            }
            else if (recurrencePatternType5.Checked && yearlyRecurType0.Checked)
            {
                rec = new Recurrence.YearlyPattern();
                ((Recurrence.YearlyPattern)rec).DayOfMonth = int.Parse(yearly_day.Text);
                ((Recurrence.YearlyPattern)rec).Month = (Month)int.Parse(yearly_month.SelectedValue);
            }
            else if (recurrencePatternType5.Checked && yearlyRecurType1.Checked)
            {
                rec = new Recurrence.RelativeYearlyPattern();
                ((Recurrence.RelativeYearlyPattern)rec).DayOfTheWeek = (DayOfTheWeek)Enum.Parse(typeof(DayOfTheWeek), yearlyByDay_day.SelectedValue);
                ((Recurrence.RelativeYearlyPattern)rec).Month = (Month)int.Parse(yearlyByDay_month.SelectedValue);
                ((Recurrence.RelativeYearlyPattern)rec).DayOfTheWeekIndex = (DayOfTheWeekIndex)Enum.Parse(typeof(DayOfTheWeekIndex), yearlyByDay_weekOfMonth.SelectedValue);
            }
            else
            {
                // If no pattern branch matches, for example pattern type 6, a DailyPattern with
                // its default interval is used.
                rec = new Recurrence.DailyPattern();
            }

            var timeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
            if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null &&
                SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)
            {
                timeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
            }
            // The series start goes from the user's zone to UTC and then to the web server's local
            // time, which is the zone the recurrence dates are given in here.
            var windowStartUTC = timeZone.LocalTimeToUTC(windowStart.SelectedDate);
            rec.StartDate = System.TimeZone.CurrentTimeZone.ToLocalTime(windowStartUTC);

            // Sets exactly one end condition. If none of the three end radios is checked, the
            // pattern keeps its default end setting.
            if (endDateRangeType0.Checked)
            {
                rec.NeverEnds();
            }
            else if (endDateRangeType1.Checked)
            {
                rec.NumberOfOccurrences = int.Parse(repeatInstances.Text);
            }
            else if (endDateRangeType2.Checked)
            {
                var windowEndUTC = timeZone.LocalTimeToUTC(windowEnd.SelectedDate);
                rec.EndDate = System.TimeZone.CurrentTimeZone.ToLocalTime(windowEndUTC);
            }

            appointment.Recurrence = rec;
        }

        protected void CancelButton_Command(Object sender, CommandEventArgs e)
        {
            var url = GetSourceUrl();
            Response.Redirect(url);
        }

        /// <summary>
        /// Returns the "source" query value when it is a relative URL that does not start with "\",
        /// "//" or "/\", or an absolute http/https URL on the request's host. Anything else,
        /// including a missing value, falls back to the current web URL. For example,
        /// "/sites/a/cal.aspx" is returned as is, while "//other.example/x" gives the web URL.
        /// </summary>
        private string GetSourceUrl()
        {
            var url = Request.QueryString["source"];
            if (!string.IsNullOrEmpty(url))
            {
                var trimmed = url.Trim();
                Uri target;
                if (Uri.TryCreate(trimmed, UriKind.Relative, out target))
                {
                    // The check uses the trimmed text, but the untrimmed original value is
                    // returned.
                    if (!trimmed.StartsWith("\\") && !trimmed.StartsWith("//") && !trimmed.StartsWith("/\\"))
                        return url;
                }
                else if (Uri.TryCreate(trimmed, UriKind.Absolute, out target) &&
                         (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) &&
                         string.Equals(target.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return url;
                }
            }
            return SPContext.Current.Web.Url;
        }

        protected void OnInviteButton_Click(object sender, EventArgs e)
        {
            MeetingPanel.Visible = true;
            InviteButton.Visible = false;

            StartTimeDateTime.SelectedDate = StartTimeDateTime.SelectedDate;
            EndTimeDateTime.SelectedDate = EndTimeDateTime.SelectedDate;
        }

        /// <summary>
        /// Reloads the page with type=master merged into the current URL, so the Appointment getter
        /// binds the series master instead of this occurrence.
        /// </summary>
        protected void OnSeriesButton_Click(object sender, EventArgs e)
        {
            var parameters = new NameValueCollection();
            parameters.Add("type", "master");
            var url = Utilities.MergeQueryString(Request.RawUrl, parameters);
            Response.Redirect(url);
        }

        protected void OnDeleteItemButton_Click(object sender, EventArgs e)
        {
            try
            {
                // HardDelete removes the item permanently rather than moving it to Deleted Items.
                // The redirect only happens if the delete succeeds, and otherwise the message is
                // shown.
                Appointment.Delete(DeleteMode.HardDelete);
                var url = GetSourceUrl();
                Response.Redirect(url);
            }
            catch (Exception ex)
            {
                SaveErrorMessage.Text = ex.Message;
            }
        }

        protected void IsAllDayCkeckBox_CheckedChanged(object sender, EventArgs e)
        {
            // All-day events show date-only pickers. Times are then ignored when saving, because
            // SaveButton_Command uses midnight of the picked dates.
            StartTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            EndTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
        }

        protected void IsRecurringCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            RecurrenceInfoTable.Visible = IsRecurringCheckBox.Checked;
            RecurrenceTable.Visible = IsRecurringCheckBox.Checked;
            StartTimeDateTime.SelectedDate = StartTimeDateTime.SelectedDate;
            EndTimeDateTime.SelectedDate = EndTimeDateTime.SelectedDate;
            // Turning recurrence on also turns all-day off and restores the time parts of the
            // pickers.
            if (IsRecurringCheckBox.Checked)
            {
                IsAllDayCkeckBox.Checked = false;
                StartTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
                EndTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            }
            // When recurrence is switched on with no pattern chosen yet, the form is preset to
            // daily every 1 day, starting at the event start and ending after 1 occurrence. The
            // daily panel is shown through a startup script.
            if (IsRecurringCheckBox.Checked && (!recurrencePatternType2.Checked
                 && !recurrencePatternType3.Checked && !recurrencePatternType4.Checked
                 && !recurrencePatternType5.Checked && !recurrencePatternType6.Checked))
            {

                var script = GetDisplayScript("recurDailyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }

                recurrencePatternType2.Checked = true;
                daily_dayFrequency.Text = "1";
                dailyRecurType0.Checked = true;
                windowStart.SelectedDate = StartTimeDateTime.SelectedDate;
                endDateRangeType1.Checked = true;
                repeatInstances.Text = "1";
            }
        }

        #endregion

        #region Utility

        /// <summary>
        /// Rebuilds AttachmentsTable from the item's file attachments. Existing rows use the
        /// Exchange attachment Id, New=false and no bytes. Item attachments are skipped.
        /// </summary>
        private void BindAttachmentsTable()
        {
            var dt = new DataTable();
            var col1 = new DataColumn("Id", typeof(string));
            var col2 = new DataColumn("Name", typeof(string));
            var col3 = new DataColumn("Visible", typeof(bool));
            var col4 = new DataColumn("New", typeof(bool));
            var col5 = new DataColumn("Bytes", typeof(byte[]));
            dt.Columns.Add(col1);
            dt.Columns.Add(col2);
            dt.Columns.Add(col3);
            dt.Columns.Add(col4);
            dt.Columns.Add(col5);
            dt.AcceptChanges();
            if (Appointment != null && Appointment.HasAttachments && Appointment.Attachments.Count > 0)
            {
                foreach (var attachment in Appointment.Attachments)
                {
                    if (attachment as FileAttachment != null)
                    {
                        var attachmentFile = attachment as FileAttachment;
                        var dr = dt.NewRow();
                        dr["Id"] = attachmentFile.Id;
                        dr["Name"] = attachmentFile.Name;
                        dr["Visible"] = true;
                        dr["New"] = false;
                        dt.Rows.Add(dr);
                        dt.AcceptChanges();
                    }
                }
            }
            AttachmentsTable = dt;
        }

        /// <summary>
        /// Fills all controls from the bound item on the first request. When Appointment is null,
        /// as with type=exception, it returns after setting the initial button visibility and
        /// leaves the fields empty.
        /// </summary>
        private void BindForm()
        {
            OpenSeriesButton.Visible = false;
            RecurrenceTr.Visible = true;
            if (Mode == "appointment")
            {
                InviteButton.Visible = true;
            }
            var appointment = Appointment;
            if (appointment == null)
            {
                return;
            }

            BindEntities(RequiredUsers, appointment.RequiredAttendees);
            BindEntities(OptionalUsers, appointment.OptionalAttendees);
            BindEntities(ResourceUsers, appointment.Resources);

            TitleTextBox.Text = appointment.Subject;
            OrganizerLabel.Text = appointment.Organizer.Name;
            LocationTextBox.Text = appointment.Location;
            StartTimeDateTime.SelectedDate = appointment.Start;
            EndTimeDateTime.SelectedDate = appointment.End;
            ckEditor.Text = appointment.Body;
            IsAllDayCkeckBox.Checked = appointment.IsAllDayEvent;
            StartTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            EndTimeDateTime.DateOnly = IsAllDayCkeckBox.Checked;
            CreatedLabel.Text =
                string.Format("Created at {0}&nbsp; by {1}", appointment.DateTimeCreated, appointment.Organizer);
            ModifiedLabel.Text =
                string.Format("Modified at {0}&nbsp; by {1}", appointment.LastModifiedTime,
                              appointment.LastModifiedName);

            // Reading IsRecurring can throw. Any failure counts as not recurring.
            bool rec = false;
            try { rec = appointment.IsRecurring; }
            catch { }

            // An occurrence of a series shows as recurring, offers the series button and hides the
            // recurrence row, so its pattern can only be changed on the master.
            if ((appointment.AppointmentType != AppointmentType.RecurringMaster) && (rec))
            {
                IsRecurringCheckBox.Checked = true;
                OpenSeriesButton.Visible = true;
                RecurrenceTr.Visible = false;
            }
            else if (appointment.AppointmentType == AppointmentType.RecurringMaster)
            {
                IsRecurringCheckBox.Checked = true;
                RecurrenceTr.Visible = true;
            }

            BindAttachmentsTable();

            dlAttachments.DataSource = AttachmentsTable;
            dlAttachments.DataKeyField = "Id";
            dlAttachments.DataBind();

            Appointment loadAppointment = null;
            // Pattern controls are filled from the series master. For an occurrence, the master is
            // bound separately and its times are converted to the user's zone in the same way the
            // getter converts them.
            if ((appointment.AppointmentType == AppointmentType.RecurringMaster) || (rec))
            {
                if (appointment.AppointmentType != AppointmentType.RecurringMaster)
                {
                    var helper = new ExchangeHelper(DataSource);
                    loadAppointment = Appointment.BindToRecurringMaster(helper.Service, new ItemId(ItemId));

                    var timeZone = SPContext.Current.Web.RegionalSettings.TimeZone;
                    if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null &&
                        SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone != null)
                    {
                        timeZone = SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone;
                    }
                    loadAppointment.Start = timeZone.UTCToLocalTime(TimeZoneInfo.ConvertTimeToUtc(loadAppointment.Start));
                    loadAppointment.End = timeZone.UTCToLocalTime(TimeZoneInfo.ConvertTimeToUtc(loadAppointment.End));
                }
                else
                {
                    loadAppointment = appointment;
                }
                BindRecurrenceData(loadAppointment);
            }
            else
            {
                RecurrenceTr.Visible = true;
                RecurrenceInfoTable.Visible = false;
                RecurrenceTable.Visible = false;
            }

            // The meeting panel starts open only when the item already has required attendees.
            if (appointment.RequiredAttendees.Count > 0)
            {
                MeetingPanel.Visible = true;
                InviteButton.Visible = false;
            }
            else
            {
                MeetingPanel.Visible = false;
            }

            if (appointment.Categories != null && appointment.Categories.Count > 0)
            {
                try
                {
                    // Setting SelectedValue throws if the category is not in the dropdown, for
                    // example when the list was not loaded. That case is ignored and the selection
                    // is left unchanged.
                    ddlCategory.SelectedValue = appointment.Categories[0];
                }
                catch { }
            }

            // Read-only data sources keep the form visible but hide the action buttons and disable
            // both save buttons.
            if (dataSourceSetting.IsReadOnly || dataSourceSetting.IsReadOnlyCU)
            {
                InviteButton.Visible = false;
                OpenSeriesButton.Visible = false;
                DeleteItemButton.Visible = false;
                SaveButton.Enabled = false;
                SaveButton2.Enabled = false;
            }

        }

        /// <summary>
        /// Maps the item's recurrence type back onto the pattern radios and fields, registers the
        /// script that shows the matching panel, and builds the text for
        /// RecurrenceDescriptionLabel.
        /// </summary>
        private void BindRecurrenceData(Appointment appointment)
        {
            var rec = appointment.Recurrence;
            var recType = string.Empty;
            var recExtra = string.Empty;
            var recurTypeStr = "day";
            if (rec.GetType() == typeof(Recurrence.DailyPattern))
            {
                var dailyPattern = rec as Recurrence.DailyPattern;
                // An interval of 1 leaves the count empty, and an interval of 3 gives "3 day".
                recurTypeStr = String.Format("{0} {1}", dailyPattern.Interval > 1 ? dailyPattern.Interval.ToString() : "", "day");
                var script = GetDisplayScript("recurDailyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                daily_dayFrequency.Text = dailyPattern.Interval.ToString();
                recurrencePatternType2.Checked = true;
                dailyRecurType0.Checked = true;
            }
            else if (rec.GetType() == typeof(Recurrence.WeeklyPattern))
            {
                var weekly = rec as Recurrence.WeeklyPattern;

                // Interval 1 with five days starting Monday and ending Friday is taken as the
                // "every weekday" choice built by BindRecurrance.
                if (weekly.Interval == 1 && weekly.DaysOfTheWeek.Count == 5 && weekly.DaysOfTheWeek[0] == DayOfTheWeek.Monday && weekly.DaysOfTheWeek[4] == DayOfTheWeek.Friday)
                {
                    var script = GetDisplayScript("recurDailyDiv", "block", string.Empty);
                    if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                    {
                        Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                    }
                    recurrencePatternType2.Checked = true;
                    dailyRecurType1.Checked = true;
                    recurTypeStr = "weekday";
                }
                else
                {
                    var script = GetDisplayScript("recurWeeklyDiv", "block", string.Empty);
                    if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                    {
                        Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                    }
                    recurrencePatternType3.Checked = true;
                    weekly_weekFrequency.Text = weekly.Interval.ToString();
                    string weekdays = string.Empty;
                    var weekdayscount = weekly.DaysOfTheWeek.Count;
                    var idx = 0;
                    // Joins the day names with a final ", and ". For example, Monday, Wednesday
                    // and Friday give "Monday, Wednesday, and Friday".
                    foreach (DayOfTheWeek item in weekly.DaysOfTheWeek)
                    {
                        if (string.IsNullOrEmpty(weekdays))
                        {
                            weekdays = item.ToString();
                        }
                        else if (idx == (weekdayscount - 1))
                        {
                            weekdays = weekdays + ", and " + item.ToString();
                        }
                        else
                        {
                            weekdays = weekdays + ", " + item.ToString();
                        }
                        // An enum's GetHashCode returns its underlying value, so Sunday to
                        // Saturday select list indexes 0 to 6.
                        weekly_multiDays.Items[item.GetHashCode()].Selected = true;
                        idx++;
                    }
                    recurTypeStr = String.Format("{0} {1}", weekly.Interval > 1 ? weekly.Interval.ToString() : "", weekdays);
                }
                windowStart.SelectedDate = weekly.StartDate;
            }
            else if (rec.GetType() == typeof(Recurrence.MonthlyPattern))
            {
                recurTypeStr = "month";
                var monthly = rec as Recurrence.MonthlyPattern;
                monthlyRecurType0.Checked = true;
                var script = GetDisplayScript("recurMonthlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                recurrencePatternType4.Checked = true;
                monthly_day.Text = monthly.DayOfMonth.ToString();
                monthly_monthFrequency.Text = monthly.Interval.ToString();
            }
            else if (rec.GetType() == typeof(Recurrence.RelativeMonthlyPattern))
            {
                recurTypeStr = "month";
                var monthly = rec as Recurrence.RelativeMonthlyPattern;
                monthlyRecurType1.Checked = true;
                var script = GetDisplayScript("recurMonthlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                recurrencePatternType4.Checked = true;
                monthlyByDay_monthFrequency.Text = monthly.Interval.ToString();
                // The lists hold enum names such as the DayOfTheWeek member names, which are the
                // strings BindRecurrance parses back with Enum.Parse.
                monthlyByDay_weekOfMonth.SelectedValue = monthly.DayOfTheWeekIndex.ToString();
                monthlyByDay_day.SelectedValue = monthly.DayOfTheWeek.ToString();
            }
            else if (rec.GetType() == typeof(Recurrence.YearlyPattern))
            {
                recurTypeStr = "year";
                var yearly = rec as Recurrence.YearlyPattern;
                yearlyRecurType0.Checked = true;
                yearly_month.SelectedValue = ((int)yearly.Month).ToString();
                yearly_day.Text = (yearly.DayOfMonth).ToString();
                var script = GetDisplayScript("recurYearlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                recurrencePatternType5.Checked = true;
            }
            else if (rec.GetType() == typeof(Recurrence.RelativeYearlyPattern))
            {
                recurTypeStr = "year";
                var yearly = rec as Recurrence.RelativeYearlyPattern;
                yearlyRecurType1.Checked = true;
                yearlyByDay_weekOfMonth.SelectedValue = yearly.DayOfTheWeekIndex.ToString();
                yearlyByDay_day.SelectedValue = yearly.DayOfTheWeek.ToString();
                yearlyByDay_month.SelectedValue = ((int)yearly.Month).ToString();
                var script = GetDisplayScript("recurYearlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                recurrencePatternType5.Checked = true;
            }

            windowStart.SelectedDate = rec.StartDate;
            // Chooses the end radio: never ends, ends by a date when EndDate is set, or otherwise
            // ends after NumberOfOccurrences.
            if (!rec.HasEnd)
            {
                endDateRangeType0.Checked = true;
            }
            else if (rec.EndDate.HasValue)
            {
                endDateRangeType2.Checked = true;
                windowEnd.SelectedDate = rec.EndDate.Value;
            }
            else
            {
                endDateRangeType1.Checked = true;
                repeatInstances.Text = rec.NumberOfOccurrences.Value.ToString();
            }

            if (rec.HasEnd)
            {
                recExtra = string.Format("{0:d} until {1:d}", rec.StartDate, appointment.LastOccurrence.End);
            }
            else
            {
                recExtra = string.Format("{0:d}", rec.StartDate);
            }
            var timeExtra = string.Empty;
            if (!appointment.IsAllDayEvent)
            {
                timeExtra = string.Format(" from {0:t} to {1:t}", appointment.Start, appointment.End);
            }
            // Example result: weekly every 2 weeks on Monday and Friday gives "Occurs every 2
            // Monday, and Friday effective {start} until {end} from {time} to {time}". The time
            // range is omitted for all-day items.
            recType = string.Format("Occurs every {0} effective {1}{2}", recurTypeStr, recExtra, timeExtra);

            RecurrenceDescriptionLabel.Text = recType;
        }

        /// <summary>
        /// Startup scripts are not kept across requests, so on postback this re-shows the panel for
        /// the pattern that is already checked. Only the first checked pattern is handled.
        /// </summary>
        private void BindRecurringdata()
        {
            if (recurrencePatternType2.Checked)
            {
                var script = GetDisplayScript("recurDailyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                return;
            }
            if (recurrencePatternType3.Checked)
            {
                var script = GetDisplayScript("recurWeeklyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                return;
            }
            if (recurrencePatternType4.Checked)
            {
                var script = GetDisplayScript("recurMonthlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
                return;
            }
            if (recurrencePatternType5.Checked)
            {
                var script = GetDisplayScript("recurYearlyDiv", "block", string.Empty);
                if (!Page.ClientScript.IsStartupScriptRegistered("InitRecur"))
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), "InitRecur", script);
                }
            }
        }

        /// <summary>
        /// Builds a script block that sets the named element's CSS display and then runs Text as
        /// extra script. It returns null when no element name is given. The format string's "{0}"
        /// to "{2}" are the only placeholders.
        /// </summary>
        private string GetDisplayScript(string ErrorDisplayDivName, string DisplayType, string Text)
        {
            if (string.IsNullOrEmpty(ErrorDisplayDivName)) return null;

            return string.Format(CultureInfo.InvariantCulture, @"<SCRIPT language='javascript'>
<!--
document.getElementById('{0}').style.display='{1}';
{2}
//-->
</SCRIPT>", ErrorDisplayDivName, DisplayType, Text);
        }

        /// <summary>
        /// Fills a picker with one entity per attendee: Key is the address and DisplayText is the
        /// name. Validate then runs the editor's validation on the new entities.
        /// </summary>
        private void BindEntities(Prirador.SharePoint.Calendar.ExchangePicker.ExchangeUserEntityEditor entityEditor, AttendeeCollection attendees)
        {
            var entities = new ArrayList();

            foreach (var att in attendees)
            {
                PickerEntity ent = new PickerEntity();
                ent.Key = att.Address;
                ent.DisplayText = att.Name;
                entities.Add(ent);
            }
            entityEditor.UpdateEntities(entities);
            entityEditor.Validate();
        }

        #endregion
    }
}
