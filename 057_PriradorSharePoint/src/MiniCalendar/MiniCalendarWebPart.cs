/*
 * Hosts a SharePoint mini calendar as a web part. On each request it normalizes the personalized
 * data source configuration, loads a user control and pushes display settings into it, along with
 * three JSON payloads: per-source calendar settings, legend entries and a client-side data source
 * summary. The personalizable properties below hold the settings, and DataSourceConfig carries
 * DataSourceSetting objects whose DataSourceParams dictionaries are keyed by the string constants.
 * CreateChildControls must run DataSourceConfigPreprocessing before SetUserControlProperties,
 * because the JSON builders dereference DataSourceConfig without a null check. The control reports
 * date changes back through an event, and the web part exposes its SelectedDate to connected web
 * parts through IWebPartField.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Win32;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Xml;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// MiniCalendar Web Part
    /// </summary>
    [System.CLSCompliant(false)]
    public class MiniCalendarWebPart : BaseWebPart, System.Web.UI.WebControls.WebParts.IWebPartField
    {
        #region Constants

        /// <summary>
        /// Customization settings constatnts
        /// </summary>
        public const string CurrentVersionPostfix = "";
        /// <summary>
        /// These constants are keys into each DataSourceSetting.DataSourceParams dictionary, whose
        /// values are all strings; booleans are stored as their ToString text, so an enabled source
        /// holds "True" under Enabled. SPSiteCollectionId holds a site collection URL rather than a
        /// GUID, since its value is passed to the SPSite URL constructor and compared with
        /// SPContext.Current.Site.Url.
        /// </summary>
        public const string SPWebIdProperty = "SPWebId";
        public const string SPSiteCollectionIdProperty = "SPSiteCollectionId";
        public const string SPListNameProperty = "SPListName";
        public const string SPListIdProperty = "SPListId";
        public const string SPListViewIdProperty = "SPListViewId";
        public const string ListDisplayFieldProperty = "ListDisplayField";
        public const string ListStartDateFieldProperty = "ListStartDateField";
        public const string ListEndDateFieldProperty = "ListEndDateField";
        public const string CalendarColorProperty = "CalendarColor";
        /// <summary>
        /// In getCalendarSettingForJSON only the exact text "False" under this key disables a
        /// source. The legend instead requires the key to exist and its text to parse as true with
        /// bool.Parse, which ignores letter case and throws on any other text.
        /// </summary>
        public const string EnabledProperty = "Enabled";
        public const string ListToolTipFieldProperty = "ListToolTipField";
        public const string ShowAttachmentsProperty = "ShowAttachments";
        public const string ShowAttachmentsOnlyPicturesProperty = "ShowAttachmentsOnlyPictures";
        public const string ShowAttachmentsAllowPreviewProperty = "ShowAttachmentsAllowPreview";
        public const string SqlWinAuthProperty = "SqlWinAuth";
        public const string ShowDEFormsInPopup = "ShowDEFormsInPopup";
        public const string AudienceTargetingProperty = "AudienceTargeting";
        public const string SqlTableNameProperty = "SqlTableName";
        public const string SqlServerNameProperty = "SqlServerName";
        public const string SqlUserNameProperty = "SqlUserName";
        public const string SqlUserPasswordProperty = "SqlUserPassword";
        public const string SqlDatabaseNameProperty = "SqlDatabaseName";
        /// <summary>
        /// SqlPKField is the only SQL key read in this class: getCalendarSettingForJSON copies it,
        /// or an empty string when absent, into the client-bound settings of SQL and SPWebService
        /// sources.
        /// </summary>
        public const string SqlPKFieldProperty = "SqlPKField";
        public const string SqlOrderBy = "SqlOrderBy";
        /// <summary>
        /// When a stored source lacks them, DataSourceConfigPreprocessing backfills the three
        /// percent keys with an empty field name, "rgb(0, 0, 0)" and "4".
        /// </summary>
        public const string PercentFieldProperty = "PercentField";                  
        public const string PercentFieldColorProperty = "PercentFieldColor"; 
        public const string PercentFieldHeightProperty = "PercentFieldHeight"; 
        /// <summary>
        /// EventColoringField and ChoiceColor are backfilled as empty strings, for SharePoint list
        /// sources only.
        /// </summary>
        public const string EventColoringFieldProperty = "EventColoringField";
        public const string ChoiceColorProperty = "ChoiceColor";
        public const string ReadOnlyProperty = "IsReadOnly";
        public const string DatasourceIconUrl = "DatasourceIconUrl";
        /// <summary>
        /// Read for SharePoint list sources only; its value is forwarded to the client settings
        /// under the key "DTT".
        /// </summary>
        public const string DisableTooltip = "DisableTooltip";


        /// <summary>
        /// For Exchange this class only checks the source type and Enabled flag, and it skips such
        /// sources whenever LicensingHelper.IsStandard returns true.
        /// </summary>
        public const string ExchangeServerUrlProperty = "ExchangeServerUrl";
        public const string ExchangeWinAuthProperty = "ExchangeWinAuth";
        public const string ExchangeUserNameProperty = "ExchangeUserName";
        public const string ExchangeUserPasswordProperty = "ExchangeUserPassword";
        public const string ExchangeVersionProperty = "ExchangeVersion";
        public const string ExchangeMailboxProperty = "ExchangeMailbox";
        public const string ExchangeAllowAccept = "ExchangeAllowAccept";
        public const string ExchangePrivateEventsProcessing = "ExchangePrivateEventsProcessing";        
        /// <summary>
        /// None of the Xml keys is read in this class, which only tests the Xml source type and its
        /// Enabled value.
        /// </summary>
        public const string XmlFilePath = "XmlFilePath";
        public const string XmlItemsPath = "XmlItemsPath";
        public const string XmlTitlePath = "XmlTitlePath";
        public const string XmlStartDatePath = "XmlStartDatePath";
        public const string XmlEndDatePath = "XmlEndDatePath";
        public const string XmlIsAllDayPath = "XmlIsAllDayPath";
        public const string XmlTooltipsPath = "XmlTooltipsPath";
        public const string XmlShowTooltipFieldNames = "XmlShowTooltipFieldNames";
        public const string XmlNamespaces = "XmlNamespaces";

        /// <summary>
        /// The External, Google and SPWS groups follow the same pattern: this class checks only
        /// each source's type and Enabled flag and does not read these parameters itself.
        /// </summary>
        public const string ExternalName = "ExternalName";
        public const string ExternalNamespace = "ExternalNamespace";
        public const string ExternalPrimaryKey = "ExternalPrimaryKey";
        
        public const string GoogleUserName = "GoogleUserName";
        public const string GooglePassword = "GooglePassword";
        public const string GoogleSelectedCalendar = "GoogleSelectedCalendar";

        public const string SPWSSiteUrl = "SPWSSiteUrl";
        public const string SPWSTrustedConnection = "SPWSTrustedConnection";
        public const string SPWSLogin = "SPWSLogin";
        public const string SPWSPassword = "SPWSPassword";
        public const string SPWSAuthenticationType = "SPWSAuthenticationType";                                                          


        /// <summary>
        /// FilterType is written here as "0" or "1". New default sources get "0", and sources that
        /// lack the key get "1" only when they carry an SPListViewId other than "0". FilterCAML
        /// defaults to an empty string.
        /// </summary>
        public const string FilterTypeProperty = "FilterType";                                                          
        public const string FilterCamlProperty = "FilterCAML";                                                          

        #endregion

        #region Properties

        /// <summary>
        /// Holds calendar data source settings
        /// </summary>
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [WebBrowsable(false)]
        public DataSourceConfig DataSourceConfig
        {
            // Stored per user and hidden from the generic property grid. It starts null, and
            // DataSourceConfigPreprocessing replaces a null value with an empty DataSourceConfig
            // before anything else reads it, so the JSON builders assume it is non-null.
            get { return _dataSourceConfig; }
            set
            {
                _dataSourceConfig = value;
            }
        } private DataSourceConfig _dataSourceConfig = null;


        /// <summary>
        /// Backing field of NavigationButtons; SetUserControlProperties casts it to
        /// NavigationButtonsMode, so stored ints are read as that enum's values.
        /// </summary>
        int _navigationButtons = 0;
        /// <summary>
        /// Backing field of ShowWeekNumbers, declared apart from its property; week numbers are on
        /// by default.
        /// </summary>
        bool _showWeekNumbers = true;




         

        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public string Localization
        {
            // Passed to CalendarUtils.SetLocalization in OnInit and Refresh and copied into the
            // client config JSON; "1033.English" applies until another value is stored.
            get { return _webPartLocalization; }
            set
            {
                _webPartLocalization = value;
            }
        } private string _webPartLocalization = "1033.English";


        /// <summary>
        /// Gets or sets the cale extension.
        /// </summary>
        /// <value>The cale extension.</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public string ETF
        {
            // Stored as-is and sent to the client as ClientDataSourceConfig.ExtraFormat; nothing
            // in this class interprets it.
            get { return _calendarXtensionFileName; }
            set
            {
                _calendarXtensionFileName = value;
            }
        } private string _calendarXtensionFileName = "";
                                  
        /// <summary>
        /// Gets or sets the number of rows.
        /// </summary>
        /// <value>The number of rows.</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public int NumberOfRows
        {
            // The setter clamps non-positive values to 1, so 3 stays 3 while 0 or -2 become 1; the
            // user control never receives fewer than one row.
            get { return _numberOfRows; }
            set 
            {
                if (value > 0)
                {
                    _numberOfRows = value;
                }
                else
                {
                    _numberOfRows = 1;
                }
            }
        } private int _numberOfRows = 1;
        /// <summary>
        /// Gets or sets the number of columns.
        /// </summary>
        /// <value>The number of columns.</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public int NumberOfColumns
        {
            // Same clamping as NumberOfRows: 4 is kept, while 0 or any negative value becomes 1.
            get { return _numberOfColumns; }
            set 
            {
                if (value > 0)
                {
                    _numberOfColumns = value;
                }
                else
                {
                    _numberOfColumns = 1;
                }
                   
            }
        } private int _numberOfColumns = 1;
        /// <summary>
        /// Gets or sets width of calendar cell.
        /// </summary>
        /// <value>Width of cell</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public int CellWidth
        {
            // Non-positive widths fall back to the default of 30 rather than to 1, so 45 is kept
            // while 0 becomes 30.
            get { return _cellWidth; }
            set 
            {
                if (value > 0)
                {
                    _cellWidth = value;
                }
                else
                {
                    _cellWidth = 30;
                }
            }
        } private int _cellWidth = 30;

        /// <summary>
        /// Gets or sets the height of the cell.
        /// </summary>
        /// <value>The height of the cell.</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public int CellHeight
        {
            // Mirrors CellWidth: 0 or a negative value resets to 30.
            get { return _cellHeight; }
            set
            {
                if (value > 0)
                {
                    _cellHeight = value;
                }
                else
                {
                    _cellHeight = 30;
                }
            }
        } private int _cellHeight = 30;
        /// <summary>
        /// Gets or sets whether display week numbers in left side of the calendar
        /// </summary>
        /// <value>Show week numbers</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool ShowWeekNumbers
        {
            // Plain pass-through to _showWeekNumbers with no validation.
            get { return _showWeekNumbers; }
            set { _showWeekNumbers = value; }
        }


        /// <summary>
        /// Gets or sets whether show legend
        /// </summary>
        /// <value>Show legend</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool ShowLegend
        {
            // Controls legend visibility only; SetUserControlProperties builds the legend JSON
            // whatever this value is.
            get { return _showLegend; }
            set { _showLegend = value; }
        } private bool _showLegend = true;

        /// <summary>
        /// Gets or sets the navigation buttons mode of the calendar
        /// </summary>
        /// <value>Navigation buttons mode</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public int NavigationButtons
        {
            // There is no range check here, so any int is accepted and later cast to
            // NavigationButtonsMode, including values that have no named enum member.
            get { return _navigationButtons; }
            set { _navigationButtons = value; }
        }

        /// <summary>
        /// Gets or sets calendar selected date
        /// </summary>
        /// <value>Selected Date</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public DateTime SelectedDate
        {
            // Defaults to DateTime.MinValue. SetUserControlProperties overwrites it from the user
            // control after pushing the other settings, and the SelectedDateChange handler also
            // updates it, so this value follows the control rather than driving it. It is also the
            // value served to connected web parts.
            get { return _selectedDate; }
            set { _selectedDate = value; }
        } private DateTime _selectedDate = DateTime.MinValue;
        /// <summary>
        /// Gets or sets whether the events for selected date are expanded
        /// </summary>
        /// <value>Expand Events For Selected Date</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool ExpandEventsForSelectedDate
        {
            // Copied unchanged to the user control by SetUserControlProperties, like the other
            // display flags below.
            get { return _expandEventsForSelectedDate; }
            set { _expandEventsForSelectedDate = value; }
        } private bool _expandEventsForSelectedDate = false;
        /// <summary>
        /// Gets or sets whether on click event we shoul show events for day or redirect to list
        /// </summary>
        /// <value>Show Events For Date On Date Click</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool ExpandEventsOnClick
        {
            get { return _expandEventsOnClick; }
            set { _expandEventsOnClick = value; }
        } private bool _expandEventsOnClick = false;
        /// <summary>
        /// Gets or sets whether date numbers on empty cell dates will be hyperlinks
        /// </summary>
        /// <value>No Links On Calendar Dates</value>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool NoLinksOnCalendarDates
        {
            // Defaults to true, while the other display flags in this group default to false.
            get { return _noLinksOnCalendarDates; }
            set { _noLinksOnCalendarDates = value; }
        } private bool _noLinksOnCalendarDates = true;

        /// <summary>
        /// Display Event Start Time in lightbox popup window.
        /// </summary>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool DisplayEventStartTimeInLightPopup
        {
            // Only forwarded to the user control; this class does not use it itself.
            get { return _displayEventStartTimeInLightPopup; }
            set { _displayEventStartTimeInLightPopup = value; }
        }
        private bool _displayEventStartTimeInLightPopup = false;


        /// <summary>
        /// Display Event End Time 
        /// </summary>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool DisplayEventEndTime
        {
            get { return _displayEventEndTime; }
            set { _displayEventEndTime = value; }
        }
        private bool _displayEventEndTime = false;

        /// <summary>
        /// Hide Ordinal Event Index
        /// </summary>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public bool HideOrdinalEventIndex
        {
            get { return _hideOrdinalEventIndex; }
            set { _hideOrdinalEventIndex = value; }
        }
        private bool _hideOrdinalEventIndex = false;
        /// <summary>
        /// Gets or sets the Event time format.
        /// </summary>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public string EventTimeFormat
        {
            // Both format strings are empty by default and are passed to the user control without
            // validation, so an empty value is forwarded as-is.
            get { return _eventTimeFormat; }
            set { _eventTimeFormat = value; }
        }
        private string _eventTimeFormat = string.Empty;
        /// <summary>
        /// Gets or sets the Event date format.
        /// </summary>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public string EventDateFormat
        {
            get { return _eventDateFormat; }
            set { _eventDateFormat = value; }
        }
        private string _eventDateFormat = string.Empty;

        /// <summary>
        /// Gets or sets the calendar theme
        /// </summary>
        [Microsoft.SharePoint.WebPartPages.WebPartStorage(Storage.Personal)]
        [System.Web.UI.WebControls.WebParts.Personalizable(true)]
        [WebBrowsable(false)]
        public string CalendarTheme
        {
            // Theme name handed to the user control; the default is "vmc_default".
            get { return _calendarTheme; }
            set { _calendarTheme = value; }
        } private string _calendarTheme = "vmc_default";

        #endregion
        #region Members

        /// <summary>
        /// getCalendarSettingForJSON skips sources whose IDs appear here; the list starts empty for
        /// each web part instance.
        /// </summary>
        private List<Guid> _sitesForDel = new List<Guid>();
        /// <summary>
        /// Stays null in design mode or when the license check fails. In that case
        /// SetUserControlProperties does nothing, and so does Refresh after its license check.
        /// </summary>
        private VMCWebPartUserControl _userControl = null;



        #endregion

        #region Overriden Methods

        /// <summary>
        /// Constructs child controls
        /// </summary>
        protected override void CreateChildControls()
        {
            // In the designer only a static notice is rendered: there is no data source
            // processing, no user control loading, and base.CreateChildControls is not called.
            if (this.DesignMode)
            {
                HtmlGenericControl designMode = new HtmlGenericControl("div");
                designMode.ID = "divDesignMode";
                // The notice is fixed HTML with a single placeholder, filled with a fixed caption.
                designMode.InnerHtml = string.Format(@"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Prirador Mini Calendar web part Design Mode");
                // AddAt(0) puts the notice ahead of any controls already in the collection.
                this.Controls.AddAt(0, designMode);
            }
            else
            {
                base.CreateChildControls();
                // Everything below depends on LicensingHelper.CheckLicense returning true;
                // otherwise the web part holds only what the base class created.
                if (LicensingHelper.CheckLicense(this, true))
                {
                    // Must run before SetUserControlProperties. It guarantees DataSourceConfig is
                    // non-null, seeds a default source on first use, renumbers weights and
                    // backfills missing parameter keys, and the JSON builders rely on all of this.
                    DataSourceConfigPreprocessing();
                    #region Rendering and WebPart initialization code

                    // The control path is fixed under /_controltemplates/15/, so the .ascx must
                    // exist at exactly that location.
                    string userControlPath = "/_controltemplates/15/PriradorMiniCalendar/VMCWebPartUserControl.ascx";
                    // The direct cast throws InvalidCastException if the loaded control is not a
                    // VMCWebPartUserControl.
                    _userControl = (VMCWebPartUserControl)this.Page.LoadControl(userControlPath);
                    _userControl.ID = "VMCUserControl";

                    // Properties are pushed before the control joins the web part's control tree.
                    SetUserControlProperties();

                    this.Controls.Add(_userControl);
                    // The handler keeps the web part's SelectedDate in step with the date chosen
                    // in the control.
                    _userControl.SelectedDateChange += new EventHandler<CalendarDateChangedEventArgs>(_userControl_SelectedDateChange);
                    #endregion
                }
            }
        }

        /// <summary>
        /// Localization is set during Init, before child controls and tool parts are created. In
        /// design mode neither base.OnInit nor SetLocalization runs.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            if (this.DesignMode) return;
            base.OnInit(e);

            CalendarUtils.SetLocalization(Localization);
        }

        /// <summary>
        /// Sets UserControl properties in accordance to WebPart properties
        /// </summary>
        private void SetUserControlProperties()
        {
            // A null control makes the whole method a no-op, including the SelectedDate read-back
            // at the end.
            if (_userControl != null)
            {
                _userControl.NumberOfColumns = NumberOfColumns;
                _userControl.NumberOfRows = NumberOfRows;
                _userControl.CellHeight = CellHeight;
                _userControl.CellWidth = CellWidth;
                _userControl.ShowWeekNumbers = ShowWeekNumbers;
                _userControl.ShowLegend = ShowLegend;
                _userControl.DisplayEventStartTimeInLightPopup = DisplayEventStartTimeInLightPopup;
                _userControl.DisplayEventEndTime = DisplayEventEndTime;
                _userControl.HideOrdinalEventIndex = HideOrdinalEventIndex;
                _userControl.ExpandEventsForSelectedDate = ExpandEventsForSelectedDate;
                _userControl.ExpandEventsOnClick = ExpandEventsOnClick;
                _userControl.NoLinksOnCalendarDates = NoLinksOnCalendarDates;

                // The stored int becomes a NavigationButtonsMode by a plain cast.
                _userControl.NavigationButtons = (NavigationButtonsMode)NavigationButtons;
                _userControl.CalendarTheme = CalendarTheme;

                // Building this JSON also sorts DataSourceConfig.DataSources by Weight in place
                // and may mark SharePoint sources read-only. GetClientDataSourceConfigJson later
                // reports those flags.
                _userControl.DataSources = getCalendarSettingForJSON();
                _userControl.EventDateFormat = this.EventDateFormat;
                _userControl.EventTimeFormat = this.EventTimeFormat;
                // The legend is rebuilt only when sources exist; otherwise LegendJson keeps
                // whatever value the control already had.
                if ((this.DataSourceConfig != null) && (this.DataSourceConfig.DataSources != null))
                {
                    List<LegendItem> legendItems = new List<LegendItem>();
                    LegendItem tItem = null;
                    foreach (var ds in this.DataSourceConfig.DataSources)
                    {
                        // A legend item is created only when the Enabled entry exists and parses
                        // as true. A source missing the key is therefore left out of the legend,
                        // even though getCalendarSettingForJSON still treats it as enabled.
                        if (ds.DataSourceParams.ContainsKey(EnabledProperty) && bool.Parse(ds.DataSourceParams[EnabledProperty]))
                        {
                            tItem = new LegendItem();
                            // The legend title carries the source GUID as text and the tooltip
                            // carries the display name.
                            tItem.Title = ds.ID.ToString();
                            tItem.Tooltip = ds.Name;
                            // Color is left unset when the source has no CalendarColor entry.
                            if (ds.DataSourceParams.ContainsKey(CalendarColorProperty))
                            {
                                tItem.Color = ds.DataSourceParams[CalendarColorProperty];
                            }
                            legendItems.Add(tItem);
                        }
                    }
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // Serialized as a JSON array with one object per enabled source, in the list's
                    // current order. That order is by Weight, because getCalendarSettingForJSON
                    // has just sorted the list.
                    _userControl.LegendJson = serializer.Serialize(legendItems);
                }
                // Must come after getCalendarSettingForJSON so that IsReadOnly flags set by its
                // permission checks are included.
                _userControl.CalendarExtension = GetClientDataSourceConfigJson();
                // Reads the date back from the control, so after each push the web part reflects
                // the control's date.
                this.SelectedDate = _userControl.SelectedDate;

            }
        }

        /// <summary>
        /// Builds the CalendarSettings JSON with one CalendarSetting per usable source, each
        /// carrying form URLs and a fresh DataSourceSetting. Only the parameters added explicitly
        /// below are copied into that setting. The method assumes DataSourceConfig is non-null.
        /// </summary>
        private string getCalendarSettingForJSON()
        {
            CalendarSettings calendarSettings = new CalendarSettings();
            if (this.DataSourceConfig.DataSources != null)
            {
                // The as-cast assumes the stored collection is a List<DataSourceSetting>. Sort
                // then reorders the persisted list itself by ascending Weight, so weights 3, 1, 2
                // come out as 1, 2, 3.
                List<DataSourceSetting> dataSources = this.DataSourceConfig.DataSources as List<DataSourceSetting>;
                dataSources.Sort((c, e) => c.Weight.CompareTo(e.Weight));
                SPUser currentUser = SPContext.Current.Web.CurrentUser;
                //Generate Calendar Settings
                foreach (var dataSource in dataSources)
                {
                    // Sources whose ID is listed in _sitesForDel are dropped from the output.
                    if (_sitesForDel.Contains(dataSource.ID))
                    {
                        continue;
                    }

                    // Exchange sources are left out entirely when IsStandard returns true. The
                    // other non-SharePoint branches below run only when IsStandard is false, and a
                    // source type matching no branch still reaches the common code after them and
                    // is added.
                    if ((dataSource.DataSourceType == DataSourceListType.Exchange.ToString()) && LicensingHelper.IsStandard()) continue;

                    CalendarSetting calendarSetting = new CalendarSetting();
                    Guid spSiteCollectionId = Guid.Empty;

                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        var calendar = calendarSetting;
                        var dataSourceParams = dataSource.DataSourceParams;
                        // Skips a source only when both the list ID and web ID keys are absent.
                        if (!(dataSourceParams.ContainsKey(SPListIdProperty) || dataSourceParams.ContainsKey(SPWebIdProperty))) continue;
                        // Disabled means the exact text "False", the form bool.ToString writes;
                        // any other text, or no Enabled key, counts as enabled.
                        if (dataSourceParams.ContainsKey(EnabledProperty) && (dataSourceParams[EnabledProperty] == false.ToString()))
                        {
                            continue;
                        }
                        string spSiteCollectionURL = string.Empty;
                        // An empty or absent value means the current site collection; otherwise
                        // the value is used as a site collection URL.
                        if ((dataSourceParams.ContainsKey(SPSiteCollectionIdProperty) && !string.IsNullOrEmpty(dataSourceParams[SPSiteCollectionIdProperty])))
                        {
                            spSiteCollectionURL = dataSourceParams[SPSiteCollectionIdProperty];
                        }
                        else
                        {
                            spSiteCollectionURL = string.Empty;
                        }
                        if (!string.IsNullOrEmpty(spSiteCollectionURL))
                        {
                            // The site is opened only to read its ID and is disposed at once; that
                            // ID is later reopened in the current zone to build absolute URLs.
                            using (SPSite tempsite = new SPSite(spSiteCollectionURL))
                            {
                                spSiteCollectionId = tempsite.ID;
                            }
                        }

                        // Edit access keeps the source writable. Read-only access sets IsReadOnly
                        // on the stored setting itself, and lacking read access drops the source
                        // from the output.
                        if (!CalendarUtils.CanEditListInSite(spSiteCollectionURL, new Guid(dataSourceParams[SPWebIdProperty]), new Guid(dataSourceParams[SPListIdProperty])))
                        {
                            if (!CalendarUtils.CanReadListInSite(spSiteCollectionURL, new Guid(dataSourceParams[SPWebIdProperty]), new Guid(dataSourceParams[SPListIdProperty])))
                            {
                                continue;
                            }
                            dataSource.IsReadOnly = true;
                        }


                        // The list is loaded with elevated privileges via GetInternalList, which
                        // returns null on any failure. A null list leaves both form URLs unset,
                        // but the source is still emitted.
                        SPList curList = null;
                        if (dataSourceParams.ContainsKey(SPSiteCollectionIdProperty) && !string.IsNullOrEmpty(dataSourceParams[SPSiteCollectionIdProperty]))
                        {

                            curList = GetInternalList(dataSourceParams[SPSiteCollectionIdProperty], new Guid(dataSourceParams[SPWebIdProperty]), new Guid(dataSourceParams[SPListIdProperty]));

                        }
                        else
                        {
                            curList = GetInternalList(new Guid(dataSourceParams[SPWebIdProperty]), new Guid(dataSourceParams[SPListIdProperty]));
                        }

                        if (curList != null)
                        {



                            string editFormURL = string.Empty;

                            #region Edit Form URL
                            // Read-only sources get no edit form URL, so the client receives an
                            // empty EditFormUrl for them.
                            if (!dataSource.IsReadOnly)
                            {
                                if (curList.Forms[PAGETYPE.PAGE_EDITFORM] != null)
                                {
                                    editFormURL = curList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl;
                                    // Server-relative URLs are normalized to start with "/" before
                                    // MakeFullUrl turns them into absolute URLs.
                                    if (!string.IsNullOrEmpty(editFormURL) && !editFormURL.StartsWith("/"))
                                    {
                                        editFormURL = "/" + editFormURL;
                                    }
                                }

                            }
                            #endregion

                            #region Display Form Url
                            string dispFormURL = string.Empty;
                            if (curList.Forms[PAGETYPE.PAGE_DISPLAYFORM] != null)
                            {
                                dispFormURL = curList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
                                // Unlike the edit branch, there is no empty check here, so an
                                // empty ServerRelativeUrl becomes "/".
                                if (!dispFormURL.StartsWith("/"))
                                {
                                    dispFormURL = "/" + dispFormURL;
                                }
                            }
                            #endregion
                            calendar.EditFormUrl = editFormURL;
                            calendar.DispFormUrl = dispFormURL;

                            // Absolute URLs are built only when at least one form URL exists.
                            if (!string.IsNullOrEmpty(calendar.DispFormUrl) || !string.IsNullOrEmpty(calendar.EditFormUrl))
                            {
                                // CatchAccessDeniedException is switched off so an access-denied
                                // error inside the elevated block surfaces as an exception, which
                                // the catch logs, instead of going through SharePoint's own
                                // access-denied handling. The saved value is restored afterwards.
                                var oldValue = SPSecurity.CatchAccessDeniedException;
                                SPSecurity.CatchAccessDeniedException = false;
                                // SPSite objects opened inside this delegate carry elevated
                                // rights; objects taken from SPContext keep the current user's
                                // context.
                                SPSecurity.RunWithElevatedPrivileges(delegate()
                                                                         {
                                                                             try
                                                                             {
                                                                                 if (!string.IsNullOrEmpty(calendar.EditFormUrl))
                                                                                 {
                                                                                     if (spSiteCollectionId != Guid.Empty)
                                                                                     {
                                                                                         // For a list in another site collection, the site is
                                                                                         // reopened by ID in the current request's zone, so
                                                                                         // MakeFullUrl uses the host mapped for that zone.
                                                                                         using (SPSite tmpsite = new SPSite(spSiteCollectionId, SPContext.Current.Site.Zone))
                                                                                         {
                                                                                             calendar.EditFormUrl = tmpsite.MakeFullUrl(calendar.EditFormUrl);
                                                                                         }
                                                                                     }
                                                                                     else
                                                                                     {
                                                                                         // For the current site collection, the list's own
                                                                                         // site supplies the host part.
                                                                                         calendar.EditFormUrl = curList.ParentWeb.Site.MakeFullUrl(calendar.EditFormUrl);
                                                                                     }
                                                                                 }

                                                                                 if (!string.IsNullOrEmpty(calendar.DispFormUrl))
                                                                                 {
                                                                                     if (spSiteCollectionId != Guid.Empty)
                                                                                     {
                                                                                         using (SPSite tmpsite = new SPSite(spSiteCollectionId, SPContext.Current.Site.Zone))
                                                                                         {
                                                                                             calendar.DispFormUrl = tmpsite.MakeFullUrl(calendar.DispFormUrl);
                                                                                         }
                                                                                     }
                                                                                     else
                                                                                     {
                                                                                         calendar.DispFormUrl = curList.ParentWeb.Site.MakeFullUrl(calendar.DispFormUrl);
                                                                                     }
                                                                                 }
                                                                             }
                                                                             catch (Exception ex)
                                                                             {
                                                                                 // Failures are logged and swallowed, leaving any URL
                                                                                 // not yet converted in its server-relative form.
                                                                                 TraceLogger.WriteError(ex.ToString());
                                                                             }
                                                                         });
                                SPSecurity.CatchAccessDeniedException = oldValue;
                            }

                        }
                    }
                    else if ((dataSource.DataSourceType == DataSourceListType.SQLList.ToString()) && !LicensingHelper.IsStandard())
                    {
                        if (dataSource.DataSourceParams.ContainsKey(EnabledProperty))
                        {
                            if (dataSource.DataSourceParams[EnabledProperty] == false.ToString()) continue;
                        }

                        calendarSetting.EditFormUrl = string.Empty;
                        calendarSetting.DispFormUrl = string.Empty;
                    }
                    else if ((dataSource.DataSourceType == DataSourceListType.Exchange.ToString()) && !LicensingHelper.IsStandard())
                    {
                        if (dataSource.DataSourceParams.ContainsKey(EnabledProperty))
                        {
                            if (dataSource.DataSourceParams[EnabledProperty] == false.ToString()) continue;
                        }

                        // Exchange sources likewise get empty form URLs.
                        calendarSetting.EditFormUrl = calendarSetting.DispFormUrl = string.Empty;
                    }
                    else if ((dataSource.DataSourceType == DataSourceListType.Xml.ToString()) && !LicensingHelper.IsStandard())
                    {
                        calendarSetting.EditFormUrl = string.Empty;
                        calendarSetting.DispFormUrl = string.Empty;

                        // For Xml, Google, External and SPWebService the URLs are cleared before
                        // the Enabled check, the reverse of the SQL branch; either way a disabled
                        // source is skipped.
                        if (dataSource.DataSourceParams.ContainsKey(EnabledProperty) && (dataSource.DataSourceParams[EnabledProperty] == false.ToString()))
                        {
                            continue;
                        }
                    }
                    else if ((dataSource.DataSourceType == DataSourceListType.Google.ToString()) && !LicensingHelper.IsStandard())
                    {
                        calendarSetting.EditFormUrl = string.Empty;
                        calendarSetting.DispFormUrl = string.Empty;

                        if (dataSource.DataSourceParams.ContainsKey(EnabledProperty) && (dataSource.DataSourceParams[EnabledProperty] == false.ToString()))
                        {
                            continue;
                        }
                    }
                    else if ((dataSource.DataSourceType == DataSourceListType.External.ToString()) && !LicensingHelper.IsStandard())
                    {
                        calendarSetting.EditFormUrl = string.Empty;
                        calendarSetting.DispFormUrl = string.Empty;

                        if (dataSource.DataSourceParams.ContainsKey(EnabledProperty) && (dataSource.DataSourceParams[EnabledProperty] == false.ToString()))
                        {
                            continue;
                        }
                    }
                    else if ((dataSource.DataSourceType == DataSourceListType.SPWebService.ToString()) && !LicensingHelper.IsStandard())
                    {
                        calendarSetting.EditFormUrl = string.Empty;
                        calendarSetting.DispFormUrl = string.Empty;

                        if (dataSource.DataSourceParams.ContainsKey(EnabledProperty) && (dataSource.DataSourceParams[EnabledProperty] == false.ToString()))
                        {
                            continue;
                        }

                    }

                    // Common part for every source that got this far. The fresh DataSourceSetting
                    // receives the name, ID, read-only flag and type plus the parameters copied
                    // below, so other stored parameters do not enter this JSON.
                    DataSourceSetting dataSourceSetting = new DataSourceSetting();
                    dataSourceSetting.Name = dataSource.Name;
                    dataSourceSetting.ID = dataSource.ID;
                    dataSourceSetting.IsReadOnly = dataSource.IsReadOnly;
                    dataSourceSetting.DataSourceType = dataSource.DataSourceType;
                    if ((dataSource.DataSourceType == DataSourceListType.SQLList.ToString()) && !LicensingHelper.IsStandard())
                    {
                        // SqlPKField is copied, or an empty string when the stored source has
                        // none.
                        dataSourceSetting.DataSourceParams.Add(SqlPKFieldProperty, dataSource.DataSourceParams.ContainsKey(SqlPKFieldProperty) ? dataSource.DataSourceParams[SqlPKFieldProperty] : string.Empty);
                    }
                    if ((dataSource.DataSourceType == DataSourceListType.SPWebService.ToString()) && !LicensingHelper.IsStandard())
                    {
                        dataSourceSetting.DataSourceParams.Add(SqlPKFieldProperty, dataSource.DataSourceParams.ContainsKey(SqlPKFieldProperty) ? dataSource.DataSourceParams[SqlPKFieldProperty] : string.Empty);
                    }
                    // For SharePoint sources the DisableTooltip value is copied under "DTT" and an
                    // "SDEP" flag is added. The ContainsKey guards set either key whether or not
                    // it already exists.
                    if (dataSource.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        if (dataSource.DataSourceParams.ContainsKey(DisableTooltip))
                        {
                            if (!dataSourceSetting.DataSourceParams.ContainsKey("DTT"))
                            {
                                dataSourceSetting.DataSourceParams.Add("DTT", dataSource.DataSourceParams[DisableTooltip]);
                            }
                            else
                            {
                                dataSourceSetting.DataSourceParams["DTT"] = dataSource.DataSourceParams[DisableTooltip];
                            }
                        }
                        var dataSourceParams = dataSource.DataSourceParams;
                        if (!(dataSourceParams.ContainsKey(SPListIdProperty) || dataSourceParams.ContainsKey(SPWebIdProperty))) continue;
                        if (
                            (dataSourceParams.ContainsKey(EnabledProperty) && (dataSourceParams[EnabledProperty] == false.ToString()))
                            )
                        {
                            continue;
                        }

                        #region SharedDisplayEditPages
                        // The list is looked up again through the same elevated GetInternalList
                        // overloads.
                        SPList list = null;
                        if (dataSourceParams.ContainsKey(SPSiteCollectionIdProperty) && !string.IsNullOrEmpty(dataSourceParams[SPSiteCollectionIdProperty]))
                        {

                            list = GetInternalList(dataSourceParams[SPSiteCollectionIdProperty], new Guid(dataSourceParams[SPWebIdProperty]), new Guid(dataSourceParams[SPListIdProperty]));



                        }
                        else
                        {
                            list = GetInternalList(new Guid(dataSourceParams[SPWebIdProperty]), new Guid(dataSourceParams[SPListIdProperty]));
                        }

                        // SDEP is true unless the list exists and has NavigateForFormsPages set,
                        // so a list that cannot be loaded yields "True".
                        bool sharedDEPages = true;
                        if (list != null)
                        {
                            sharedDEPages &= !list.NavigateForFormsPages;

                        }

                        if (!dataSourceSetting.DataSourceParams.ContainsKey("SDEP"))
                        {
                            // Stored as bool.ToString text, "True" or "False".
                            dataSourceSetting.DataSourceParams.Add("SDEP", sharedDEPages.ToString());
                        }
                        else
                        {
                            dataSourceSetting.DataSourceParams["SDEP"] = sharedDEPages.ToString();
                        }

                        #endregion
                    }
                    // Each surviving source becomes one entry in Settings, in Weight order.
                    calendarSetting.DataSource = dataSourceSetting;
                    calendarSettings.Settings.Add(calendarSetting);
                }
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // When DataSources is null, nothing is added before serialization.
            return serializer.Serialize(calendarSettings);
        }

        /// <summary>
        /// Normalizes the persisted configuration in place. It ensures a config object exists,
        /// seeds a default SharePoint Events source on first use, renumbers weights as 1..n and
        /// adds missing parameter keys, so later code can index those keys directly.
        /// </summary>
        private void DataSourceConfigPreprocessing()
        {
            #region Data source initialization
            DataSourceSetting dataSource = new DataSourceSetting();
            SPList sampleList = null;
            // After this point the config is never null, which getCalendarSettingForJSON and
            // GetClientDataSourceConfigJson depend on.
            if (_dataSourceConfig == null)
            {
                _dataSourceConfig = new DataSourceConfig();
            }
            //If there is no data source, we should create default one
            if (_dataSourceConfig.DataSources == null)
            {
                // The sample list is looked up even inside a WebPartPreview, where it is then not
                // used.
                sampleList = GetSampleListFromDB();

                // No default source is created inside a WebPartPreview, so a preview persists no
                // configuration.
                if (!(this.Parent is WebPartPreview))
                {
                    // With no Events list in the current web, DataSources stays null and the
                    // calendar gets no sources.
                    if (sampleList != null)
                    {
                        // The default source points at the first Events list and uses its standard
                        // fields: Title for display, EventDate and EndDate for the range, Location
                        // for tooltips.
                        dataSource.Name = "(default)";
                        dataSource.Weight = 1;
                        dataSource.DataSourceType = DataSourceListType.SharePointList.ToString();
                        dataSource.DataSourceParams.Add(SPWebIdProperty, SPContext.Current.Web.ID.ToString());
                        dataSource.DataSourceParams.Add(SPListNameProperty, sampleList.Title.ToString());
                        dataSource.DataSourceParams.Add(SPListIdProperty, sampleList.ID.ToString());
                        // FilterType "0" and SPListViewId "0" are the same values the backfill
                        // below pairs with each other.
                        dataSource.DataSourceParams.Add(FilterTypeProperty, "0");
                        dataSource.DataSourceParams.Add(SPListViewIdProperty, "0");
                        dataSource.DataSourceParams.Add(FilterCamlProperty, string.Empty);
                        dataSource.DataSourceParams.Add(ListDisplayFieldProperty, "Title");
                        dataSource.DataSourceParams.Add(PercentFieldProperty, string.Empty);
                        dataSource.DataSourceParams.Add(PercentFieldColorProperty, "rgb(0, 0, 0)");
                        dataSource.DataSourceParams.Add(PercentFieldHeightProperty, "4");
                        dataSource.DataSourceParams.Add(ListStartDateFieldProperty, "EventDate");
                        dataSource.DataSourceParams.Add(ListEndDateFieldProperty, "EndDate");
                        dataSource.DataSourceParams.Add(CalendarColorProperty, "rgb(102, 140, 217)");
                        dataSource.DataSourceParams.Add(EnabledProperty, true.ToString());
                        dataSource.DataSourceParams.Add(ListToolTipFieldProperty, "Location");
                        dataSource.DataSourceParams.Add(ShowAttachmentsProperty, "false");
                        dataSource.DataSourceParams.Add(ShowAttachmentsOnlyPicturesProperty, "false");
                        dataSource.DataSourceParams.Add(ShowAttachmentsAllowPreviewProperty, "false");
                        dataSource.DataSourceParams.Add(AudienceTargetingProperty, "false");
                        dataSource.DataSourceParams.Add(EventColoringFieldProperty, string.Empty);
                        dataSource.DataSourceParams.Add(ChoiceColorProperty, string.Empty);

                        // Assigning through the property replaces the empty config created above.
                        this.DataSourceConfig = new DataSourceConfig();
                        this.DataSourceConfig.DataSources = new List<DataSourceSetting>();
                        this.DataSourceConfig.DataSources.Add(dataSource);

                        // SaveProperties together with SetPersonalizationDirty asks SharePoint to
                        // persist the new default source instead of rebuilding it on the next
                        // request.
                        this.SaveProperties = true;
                        SetPersonalizationDirty();

                    }
                }
            }
            if (_dataSourceConfig.DataSources != null)
            {
                // Weights are sorted only if at least one is positive; otherwise the current order
                // is kept. For example, weights 0, 0, 0 keep their order and become 1, 2, 3, while
                // weights 5, 0, 2 are sorted to 0, 2, 5 and also become 1, 2, 3.
                bool hasSortedDataSource = false;
                foreach (var w in _dataSourceConfig.DataSources)
                {
                    if (w.Weight > 0)
                    {
                        hasSortedDataSource = true;
                        break;
                    }
                }
                // This mutates the stored list, and the as-cast assumes a List<DataSourceSetting>.
                List<DataSourceSetting> sortedDataSources = _dataSourceConfig.DataSources as List<DataSourceSetting>;
                if (hasSortedDataSource)
                    sortedDataSources.Sort((a, b) => a.Weight.CompareTo(b.Weight));

                // Renumbering from 1 keeps weights dense and unique, so later sorts by Weight meet
                // no ties.
                var count = 1;
                foreach (var ds in sortedDataSources)
                {
                    ds.Weight = count++;
                }
            }

            #region Adding new Setting from version to version

            // Adds any missing parameter key with a default and never overwrites existing values,
            // so repeated runs change nothing once the keys exist.
            if (_dataSourceConfig.DataSources != null)
            {
                foreach (DataSourceSetting ds in _dataSourceConfig.DataSources)
                {
                    // SQL sources get SqlWinAuth "False" when it is absent.
                    if (ds.DataSourceType == DataSourceListType.SQLList.ToString())
                    {
                        if (!ds.DataSourceParams.ContainsKey(MiniCalendarWebPart.SqlWinAuthProperty))
                        {
                            ds.DataSourceParams.Add(MiniCalendarWebPart.SqlWinAuthProperty, false.ToString());
                        }
                    }   

                    // SharePoint list sources get AudienceTargeting "False" and empty coloring
                    // keys when these are absent.
                    if (ds.DataSourceType == DataSourceListType.SharePointList.ToString())
                    {
                        if (!ds.DataSourceParams.ContainsKey(MiniCalendarWebPart.AudienceTargetingProperty))
                        {
                            ds.DataSourceParams.Add(MiniCalendarWebPart.AudienceTargetingProperty, false.ToString());
                        }

                        if (!ds.DataSourceParams.ContainsKey(EventColoringFieldProperty))
                        {
                            ds.DataSourceParams.Add(EventColoringFieldProperty, string.Empty);
                        }

                        if (!ds.DataSourceParams.ContainsKey(ChoiceColorProperty))
                        {
                            ds.DataSourceParams.Add(ChoiceColorProperty, string.Empty);
                        }
                    }
                    // The percent and filter keys are added to every source, whatever its type.
                    if (!ds.DataSourceParams.ContainsKey(PercentFieldProperty))
                    {
                        ds.DataSourceParams.Add(PercentFieldProperty, string.Empty);
                    }
                    if (!ds.DataSourceParams.ContainsKey(PercentFieldColorProperty))
                    {
                        ds.DataSourceParams.Add(PercentFieldColorProperty, "rgb(0, 0, 0)");
                    }
                    if (!ds.DataSourceParams.ContainsKey(PercentFieldHeightProperty))
                    {
                        ds.DataSourceParams.Add(PercentFieldHeightProperty, "4");
                    }
                    if (!ds.DataSourceParams.ContainsKey(MiniCalendarWebPart.FilterCamlProperty))
                    {
                        ds.DataSourceParams.Add(MiniCalendarWebPart.FilterCamlProperty, string.Empty);
                    }

                    // A missing FilterType is derived from the view setting: an SPListViewId of
                    // "0", or none at all, gives "0", and any other value gives "1".
                    if (!ds.DataSourceParams.ContainsKey(MiniCalendarWebPart.FilterTypeProperty))
                    {
                        if (ds.DataSourceParams.ContainsKey(SPListViewIdProperty) && (ds.DataSourceParams[SPListViewIdProperty] != "0"))
                        {
                            ds.DataSourceParams.Add(MiniCalendarWebPart.FilterTypeProperty, "1");
                        }
                        else
                        {
                            ds.DataSourceParams.Add(MiniCalendarWebPart.FilterTypeProperty, "0");
                        }
                    }
                  

                }
            }

            #endregion

            #endregion
        }


        /// <summary>
        /// Writes the new date into both the control and the web part, so later reads of
        /// SelectedDate, including the connection field value, see it.
        /// </summary>
        void _userControl_SelectedDateChange(object sender, CalendarDateChangedEventArgs e)
        {
            _userControl.SelectedDate = e.NewDate;
            this.SelectedDate = e.NewDate;
        }
        /// <summary>
        /// Gets tool pane
        /// </summary>
        /// <returns></returns>
        [CLSCompliant(false)]
        public override ToolPart[] GetToolParts()
        {
            #region Adding a Custon Properties ToolPart

            // Returns a fixed array of four tool parts in display order: the two custom panes, the
            // about pane and SharePoint's standard WebPartToolPart.
            ToolPart[] toolparts = new ToolPart[4];
            // Titles come from CalendarUtils.GetLocalizedString.
            toolparts[0] = new SettingsToolpart() { Title = CalendarUtils.GetLocalizedString("SettingsToolPart_Title") };
            toolparts[1] = new DataToolpart() { Title = CalendarUtils.GetLocalizedString("DataSourceSettingsTitle") };
            toolparts[2] = new AboutToolPart();
            toolparts[3] = new WebPartToolPart();
            return toolparts;

            #endregion
        }

        /// <summary>
        /// Loads a list from the current site collection with elevated privileges. Any failure,
        /// such as an unknown web or list ID, is swallowed and returns null. The SPSite is reopened
        /// by ID inside the delegate so the elevated rights apply to it.
        /// </summary>
        private SPList GetInternalList(Guid webId, Guid listId)
        {
            SPList list = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            if (web != null)
                            {
                                list = web.Lists[listId];
                            }

                        }
                    }
                }
                catch
                {
                }
            });
            return list;
        }
        private SPList GetInternalList(string siteCollectionUrl, Guid webId, Guid listId)
        {
            SPList list = null;
            // An empty URL, or one equal to the current site collection URL ignoring case, is
            // delegated to the current-site overload.
            if (string.IsNullOrEmpty(siteCollectionUrl) || string.Equals(siteCollectionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
            {
                return GetInternalList(webId, listId);
            }
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    // Opens the other site collection by URL; an unknown URL throws inside the try
                    // and yields null.
                    using (SPSite site = new SPSite(siteCollectionUrl))
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            if (web != null)
                            {
                                list = web.Lists[listId];
                            }

                        }
                    }
                }
                catch
                {
                }
            });
            return list;
        }

        /// <summary>
        /// Returns the first list in the current web whose template is Events, in the order
        /// web.Lists enumerates them, or null if there is none. Unlike GetInternalList, exceptions
        /// are not caught here.
        /// </summary>
        private SPList GetSampleListFromDB()
        {
            SPList list = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        foreach (SPList curList in web.Lists)
                        {
                            if (curList.BaseTemplate == SPListTemplateType.Events)
                            {
                                list = curList;
                                break;
                            }
                        }
                    }
                }
            });
            return list;
        }
       
        /// <summary>
        /// Builds the lighter client-side config. It holds the storage key, web ID, page URL,
        /// localization and the ETF value, plus, for each source, only its ID, name and read-only
        /// flag. Exchange sources are left out when IsStandard returns true, matching
        /// getCalendarSettingForJSON.
        /// </summary>
        private string GetClientDataSourceConfigJson()
        {
            JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            ClientDataSourceConfig calendarExtensions = new ClientDataSourceConfig();
            calendarExtensions.DataSources = new List<ClientDataSourceSetting>();
            // With no sources, only an empty DataSources list is serialized, without StorageId,
            // WebId, PageUrl, Localization or ExtraFormat.
            if (this.DataSourceConfig.DataSources != null)
            {
                calendarExtensions.StorageId = this.StorageKey;
                calendarExtensions.WebId = SPContext.Current.Web.ID.ToString();
                // RawUrl includes the query string as the browser sent it.
                calendarExtensions.PageUrl = HttpContext.Current.Request.RawUrl;
                calendarExtensions.Localization = this.Localization;
                calendarExtensions.ExtraFormat = this.ETF;

                foreach (DataSourceSetting dataSource in this.DataSourceConfig.DataSources)
                {
                    if ((dataSource.DataSourceType == DataSourceListType.Exchange.ToString()) && LicensingHelper.IsStandard()) continue;


                    ClientDataSourceSetting tempSetting = new ClientDataSourceSetting();
                    tempSetting.ID = dataSource.ID;
                    tempSetting.Name = dataSource.Name;
                    // IsReadOnly reflects any flag getCalendarSettingForJSON set earlier in the
                    // same SetUserControlProperties call.
                    tempSetting.IsReadOnly = dataSource.IsReadOnly;

                    calendarExtensions.DataSources.Add(tempSetting);
                }
            }
            return serializer.Serialize(calendarExtensions);
        }


        /// <summary>
        /// Serializes each source's full stored settings, all parameters included, again omitting
        /// Exchange sources when IsStandard returns true; unlike the other builders it checks
        /// DataSourceConfig for null itself.
        /// </summary>
        private string GetDataSourceConfigJson()
        {
            JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            DataSourceConfig calendarExtensions = new DataSourceConfig();
            calendarExtensions.DataSources = new List<DataSourceSetting>();
            if (this.DataSourceConfig != null && this.DataSourceConfig.DataSources != null)
            {
                foreach (DataSourceSetting dataSource in this.DataSourceConfig.DataSources)
                {
                    if ((dataSource.DataSourceType == DataSourceListType.Exchange.ToString()) && LicensingHelper.IsStandard()) continue;

                    // The stored DataSourceSetting object itself is added, with its full parameter
                    // dictionary.
                    calendarExtensions.DataSources.Add(dataSource);
                }
            }
            return serializer.Serialize(calendarExtensions);
        }


        #endregion

        #region For Etension

        /// <summary>
        /// Re-applies localization and pushes all properties to the user control again. It stops
        /// early when the license check fails and leaves the control untouched if
        /// CreateChildControls never created it.
        /// </summary>
        internal void Refresh()
        {
            if (!LicensingHelper.CheckLicense(this, true))
            {
                return;
            }

            CalendarUtils.SetLocalization(Localization);
            SetUserControlProperties();
        }
        #endregion

        #region IWebPartField Members

        /// <summary>
        /// The ConnectionProvider attribute exposes this method as the "Selected Date" provider
        /// point, and it returns the web part itself as the IWebPartField.
        /// </summary>
        [System.Web.UI.WebControls.WebParts.ConnectionProvider("Selected Date")]
        public System.Web.UI.WebControls.WebParts.IWebPartField GetConnectionInterface()
        {
            return this;
        }

        public void GetFieldValue(System.Web.UI.WebControls.WebParts.FieldCallback callback)
        {
            // The consumer's callback receives the value read through Schema from SelectedDate.
            callback(Schema.GetValue(SelectedDate));
        }

        public PropertyDescriptor Schema
        {
            // Schema is the first property descriptor TypeDescriptor returns for the DateTime in
            // SelectedDate, and it is looked up anew on each access.
            get { return TypeDescriptor.GetProperties(SelectedDate)[0]; }
        }

        #endregion
    }
}
