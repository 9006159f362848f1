using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using ZaltaVex.Licensing.v3;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;

namespace Prirador.SharePoint.PivotView
{
	/// <summary>
	/// 	<para>Contains timer settings of PivotView</para>
	/// </summary>
	/// <remarks>
	/// 	Considering such members as <see cref="IsMonthlyOn"/>, <see cref="MonthlyStartTime"/>
	/// 	<see cref="MonthlyMonths"/>, <see cref="MonthlyDayPosition"/>, and <see cref="MonthlyOnDayNames"/>
	/// 	it is noteworthy to mention that PivotView provides two possible ways of monthly timer: on and simple
	/// </remarks>    
    public class TimerSettings
    {
        /// <summary>
        /// 	<para>Takes or gives the type of timer: daily, weekly, monthly, one time</para>
        /// </summary>
        /// <value>
        /// 	Possible values are: <see cref="TimerType.Daily"/>, <see cref="TimerType.Weekly"/>
        /// 	<see cref="TimerType.Monthly"/>, and <see cref="TimerType.OneTime"/>
        /// </value>
        public TimerType TimerType { get; set; }

        /// <summary>
        /// 	<para>Takes or gives start time of daily timer</para>
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime DailyStartTime { get; set; }

        /// <summary>
        /// 	<para>Takes or gives recur of daily timer</para>
        /// </summary>
        public int DailyRecur { get; set; }

        /// <summary>
        /// 	<para>Takes or gives start time of weekly timer</para>
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime WeeklyStartTime { get; set; }

        /// <summary>
        /// 	<para>Takes or gives recur of weekly timer</para>
        /// </summary>
        public int WeeklyRecur { get; set; }

        /// <summary>
        /// 	<para>Takes or gives weekly day names used for timer occurences</para>
        /// </summary>
        /// <value>
        /// 	Possible values are from <see cref="DayOfWeek.Sunday">Sunday</see> to <see cref="DayOfWeek.Saturday">Saturday</see>
        /// </value>
        public List<DayOfWeek> WeeklyDayNames { get; set; }

        /// <summary>
        /// 	<para>Takes or gives start time of monthly timer</para>
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime MonthlyStartTime { get; set; }

        /// <summary>
        /// 	<para>Takes or gives the months of the year in which the monthly timer may occur</para>
        /// </summary>
        /// <value>Possible values are any valid month of the year</value>
        public List<int> MonthlyMonths { get; set; }

        /// <summary>
        /// 	<para>Takes or gives a set of numbers representing the days of the month on which the monthly timer occurs</para>
        /// </summary>
        /// <value>Possible values are from 1 to 31; 32 stands for the last day of the month</value>
        public List<int> MonthlyDays { get; set; }

        /// <summary>
        /// 	<para>Takes or gives a day position in month</para>
        /// </summary>
        /// <value>
        /// 	Possible values are <see cref="DayPositionEnum.First">First</see>, <see cref="DayPositionEnum.Second">Second</see>
        /// 	<see cref="DayPositionEnum.Third">Third</see>, <see cref="DayPositionEnum.Fourth">Fourth</see>, 
        /// 	and <see cref="DayPositionEnum.Last">Last</see>
        /// </value>
        public List<DayPositionEnum> MonthlyDayPosition { get; set; }

        /// <summary>
        /// 	<para>Takes or gives day names used for monthly "on" timer</para>
        /// </summary>
        /// <value>
        /// 	Possible values are from <see cref="DayOfWeek.Sunday">Sunday</see> to <see cref="DayOfWeek.Saturday">Saturday</see>
        /// </value>
        /// <remarks>
        /// 	For details refer to Remarks section of <see cref="IsMonthlyOn"/>
        /// </remarks>
        public List<DayOfWeek> MonthlyOnDayNames { get; set; }

        /// <summary>
        /// 	<para>Takes or gives whether monthly timer occurs in "on", or simple mode</para>
        /// </summary>
        /// <remarks>
        /// 	<para>Monthly timer has two possible occurence modes: on and simple. These types are described below:</para>
        /// 	<list type="bullet">
        /// 		<item>
        /// 			<term>Simple monthly timer</term>
        /// 			<description>
        /// 				Simple monthly timer occurs on specific days of the selected months. Set <see cref="MonthlyMonths"/> and
        /// 				<see cref="MonthlyDays"/> accordingly, and set <see cref="IsMonthlyOn"/> to false
        /// 			</description>
        /// 		</item>
        /// 		<item>
        /// 			<term>Monthly "on" timer</term>
        /// 			<description>
        /// 				Monthly "on" timer occurs on a day position of a week day within the selected months, e.g. every third Monday,
        /// 				or last Wednesday. Provide <see cref="MonthlyMonths"/>, <see cref="MonthlyOnDayNames"/>, and <see cref="MonthlyDayPosition"/> accordingly.<br />
        /// 				The timer locates the next occurence by step 1, i.e. every day.
        /// 			</description>
        /// 		</item>
        /// 	</list>
        /// </remarks>
        public bool IsMonthlyOn { get; set; }

        /// <summary>
        /// 	<para>Takes or gives start time of one time timer which it supposed to travel only once</para>
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime OneTimeStartTime { get; set; }

        /// <summary>
        /// 	<para>Calculates the next firing date of the timer following the given base date</para>
        /// </summary>
        /// <param name="baseDate"><see cref="DateTime"/></param>
        /// <returns>
        /// 	<see cref="DateTime"/>
        /// </returns>
        internal DateTime GetNextOccurrence(DateTime baseDate)
        {
            // A TimerType outside the four handled cases also yields default(DateTime).
            DateTime timeDate = new DateTime();
            switch(this.TimerType)
            {
                case TimerType.Daily:
                    timeDate = this.GetDailyDate(baseDate);
                    break;
                case TimerType.Weekly:
                    timeDate = this.GetWeeklyDate(baseDate);
                    break;
                case TimerType.Monthly:
                    timeDate = this.GetMonthlyDate(baseDate);
                    break;
                case TimerType.OneTime:
                    timeDate = this.GetOneTimeDate(baseDate);
                    break;
            }
            return timeDate;
        }

        private DateTime GetDailyDate(DateTime baseDate)
        {
            DateTime firingDate = this.DailyStartTime;
            // Steps forward from DailyStartTime in jumps of DailyRecur days and stops at the first
            // time that is not earlier than baseDate, so a time equal to baseDate is returned. For
            // example, a start of 1st 09:00, DailyRecur 3 and baseDate 5th 10:00 give 7th 09:00.
            // DailyRecur must be positive, or the loop never reaches baseDate.
            for(; DateTime.Compare(firingDate, baseDate) < 0; firingDate = firingDate.AddDays(this.DailyRecur))
            {	//	Loop to clarify *the nearest* firing date
            }
            return firingDate;
        }
        
        private DateTime GetWeeklyDate(DateTime baseDate)
        {
            DateTime firingDate = this.WeeklyStartTime;
            // Walks forward one day at a time until the date is at or after baseDate and falls on
            // a listed weekday. The loop only ends if WeeklyDayNames holds at least one day.
            while (firingDate.CompareTo(baseDate) < 0 || !this.WeeklyDayNames.Contains(firingDate.DayOfWeek))
            {
                firingDate = firingDate.AddDays(1);
                // Week boundaries come from the current thread culture's FirstDayOfWeek, so the
                // same settings can give different dates under different cultures. Each time the
                // walk reaches that day, (WeeklyRecur - 1) weeks are skipped. For example, with
                // WeeklyRecur 2 and Sunday as the first day, reaching a Sunday jumps 7 days ahead,
                // and that Sunday is then checked.
                if (this.WeeklyRecur > 1 && DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek == firingDate.DayOfWeek) 
                //	If the week reccurence is greater than 1, than we need to add more days to the week
                //	else, we just get the needed date
                {
                    firingDate = firingDate.AddDays((this.WeeklyRecur - 1) * 7);
                }
            }
            return firingDate;
        }
        
        private DateTime GetMonthlyDate(DateTime baseDate)
        {
            DateTime firingDate = this.MonthlyStartTime;
            if (this.IsMonthlyOn) //	If it's 'On' mode of firing
            {
                bool pending = true;
                while (pending)
                {
                    // Unlike the daily and weekly modes, this requires a date strictly after
                    // baseDate. All three conditions must be met on the same day. The walk moves
                    // one day per pass, so it only ends if some listed month contains a listed
                    // weekday at a listed position.
                    if (DateTime.Compare(firingDate, baseDate) > 0 && this.MonthlyMonths.Contains(firingDate.Month)
                        && this.MonthlyOnDayNames.Contains(firingDate.DayOfWeek) 
                        && this.GetDayPositionOfDate(firingDate).Intersect(this.MonthlyDayPosition).ToList().Count > 0)
                    {
                        pending = false;
                    }
                    if (pending)
                    {
                        firingDate = firingDate.AddDays(1);
                    }
                }
            }
            else  //	If it's 'Simple' mode of firing
            {
                bool pending = true;
                while (pending)
                {
                    if (DateTime.Compare(firingDate, baseDate) > 0 && this.MonthlyMonths.Contains(firingDate.Month)
                        && (this.MonthlyDays.Contains(firingDate.Day) || (this.MonthlyDays.Contains(32)
                        && (DateTime.DaysInMonth(firingDate.Year, firingDate.Month) == firingDate.Day))))
                    {
                        pending = false;
                    }
                    if (pending)
                    {
                        firingDate = firingDate.AddDays(1);
                    }
                }
            }
            return firingDate;
        }

        private List<DayPositionEnum> GetDayPositionOfDate(DateTime date)
        {
            List<DayPositionEnum> positions = new List<DayPositionEnum>();
            int firstDateOccurence = 0;
            int firingPosition = 0;

            DateTime pendingDate = new DateTime(date.Year, date.Month, 1);
            // Scans the whole month. By the end, firstDateOccurence is the total number of times
            // this weekday occurs in the month, and firingPosition is the 1-based ordinal of the
            // given date among them.
            for (int i = 0; i < DateTime.DaysInMonth(date.Year, date.Month); i++)
            {
                if (pendingDate.DayOfWeek == date.DayOfWeek)
                    firstDateOccurence ++;

                if (pendingDate.Day == date.Day)
                    firingPosition = firstDateOccurence;

                pendingDate = pendingDate.AddDays(1);
            }

            switch (firingPosition)
            {
                case 1:
                    positions.Add(DayPositionEnum.First);
                    break;
                case 2:
                    positions.Add(DayPositionEnum.Second);
                    break;
                case 3:
                    positions.Add(DayPositionEnum.Third);
                    break;
                case 4:
                    positions.Add(DayPositionEnum.Fourth);
                    // A fourth occurrence is also the last when the weekday occurs only four times
                    // in that month. For example, in a month with four Mondays the fourth Monday
                    // yields both Fourth and Last, while in a month with five Mondays it yields
                    // only Fourth.
                    if (firstDateOccurence == firingPosition)
                        positions.Add(DayPositionEnum.Last);
                    break;
                case 5:
                    // A fifth occurrence can only be the last one, so it maps to Last alone.
                    positions.Add(DayPositionEnum.Last);
                    break;
            }

            return positions;
        }

        private DateTime GetOneTimeDate(DateTime baseDate)
        {
            // Returns the start time if it is at or after baseDate. Otherwise it returns
            // default(DateTime), which is DateTime.MinValue and marks a one-time timer that has
            // already passed.
            if (DateTime.Compare(this.OneTimeStartTime, baseDate) >= 0)
            {
                return this.OneTimeStartTime;
            }
            return new DateTime();
        }

        /// <summary>
        /// 	<para>Returns a string representation of the settings object as an XML configuration string</para>
        /// </summary>
        /// <returns>
        /// 	<see cref="string"/>
        /// </returns>
        public override string ToString()
        {
            // The [XmlElement(DataType = "dateTime")] attributes on the start times control how
            // they appear in this XML. CreateFromString must read the same format back.
            return WebHelper.Serialize<TimerSettings>(this);
        }

        /// <summary>
        /// 	<para>Takes the string representation of the object as an XML configuration string and returns the object itself</para>
        /// </summary>
        /// <param name="xml"><see cref="string"/></param>
        /// <returns>
        /// 	<see cref="TimerSettings"/>
        /// </returns>
        public static TimerSettings CreateFromString(string xml)
        {
            return WebHelper.Deserialize<TimerSettings>(xml);
        }
    }
}

namespace Prirador.SharePoint.PivotView
{
    public class CollapsiblePanel : WebControl
    {
        // Private fields

        // SPEditorPart parameters
        private string _title;

        // .NET Reflection
        private Assembly asmMicrosoftSharePoint = Assembly.Load(String.Format("Microsoft.SharePoint, Version={0}.0.0.0," +
                                            "Culture=neutral, PublicKeyToken={1}", "15", "71e9bce111e9429c"));
        private BindingFlags fl = BindingFlags.Instance | BindingFlags.Public;

        // The SPEditorPart chrome for rendering
        //	Microsoft.SharePoint.WebPartPages.TPPanel inherits from System.Web.UI.WebControls.Panel
        private Panel tpPanel;

        // Public fields
        private PartChromeState _chromeState = PartChromeState.Minimized;
        public PartChromeState CollapseState
        {
            get { return _chromeState; }
            set { _chromeState = value; }
        }

        public Panel ControlPanel = new Panel();

        // Constructors
        public CollapsiblePanel(string PartID, string Title)
        {
            this.ID = PartID;
            _title = Title;
            ControlPanel.Attributes["id"] = this.ClientID;
            ControlPanel.Style.Add("padding", "1px");
        }
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            //	Creating the SPEditorPart 'chromed' panel first
            tpPanel = (Panel)this.asmMicrosoftSharePoint.CreateInstance(
                "Microsoft.SharePoint.WebPartPages.TPPanel",
                false, this.fl, null, new object[] { this._title, this.ControlPanel, true }, null, null);
            Controls.Add(tpPanel);
        }
    }
}

namespace Prirador.SharePoint.PivotView
{
    //<summary>
    //<para>This part contains info about current version of Pivot View</para>
    //</summary>
    class AboutToolPart : SPEditorPart
    {
        AboutTPControl _ui;
        private string _mucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/AboutToolPart.ascx";
        public AboutToolPart(string PartID, string Title)
            : base(PartID, Title)
        {
        }
        public override bool ApplyChanges() {
            return true;
        }

        public override void SyncChanges() {}
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this._ui = this.Page.LoadControl(this._mucPath) as AboutTPControl;
            this._ui.ID = this.ID + "_about";
            ControlPanel.Controls.Add(this._ui);
            this._ui.DrawLicenseStatement();
        }
    }
}

namespace Prirador.SharePoint.PivotView
{
	/// <summary>
	/// 	<para>This class encapsulates PivotView actions management</para>
	/// </summary>
    class ActionsToolPart : SPEditorPart
    {
        // UI element
        ActionsTPControl _ui;
        private string _mucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/ActionsToolPart.ascx";
        public ActionsToolPart(string PartID, string Title) 
            : base(PartID, Title)
        {
        }
        public override bool ApplyChanges() {
            ((PivotBasePart)this.WebPartToEdit).ActionProps = WebHelper.Serialize<ActionProperties>(this._ui.ApplyChanges());
            return true;
        }

		/// <summary>
		/// 	<para>Is used internally to synchronise all items within <see cref="ActionsTPControl"/> with the corresponding object elements</para>
		/// </summary>
		/// <remarks>
		/// 	SPEditorPart class provides such method for syncronizing the items within child controls with some object's corresponding elements
		/// </remarks>
        public override void SyncChanges() {
            // Child controls must exist before _ui is used, because SyncChanges can run before
            // CreateChildControls.
            this.EnsureChildControls();
            var actnProperties = WebHelper.Deserialize<ActionProperties>(((PivotBasePart)this.WebPartToEdit).ActionProps);
            this._ui.SyncChanges(actnProperties);
        }
        
        /// <summary>
        /// 	<para>Creates all child controls of the part</para>
        /// </summary>
        /// <remarks>
        /// 	<para>This is a framework function and you don't need to each time call it manually</para>
        /// </remarks>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this._ui = this.Page.LoadControl(this._mucPath) as ActionsTPControl;
            this._ui.ID = this.ID + "_actions";
            ControlPanel.Controls.Add(this._ui);
        }
    }
}

namespace Prirador.SharePoint.PivotView
{
    class CacheToolPart : SPEditorPart
    {
        private CacheTPControl _ui;
        private string _mucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/CacheToolPart.ascx";
        public CacheToolPart(string PartID, string Title)
            : base(PartID, Title)
        {
        }
        public override bool ApplyChanges() {
            return true;
        }
        public override void SyncChanges() {
            this.EnsureChildControls();
            var spWebPart = (PivotBasePart)this.WebPartToEdit;
            this._ui.WebPartToEditId = ((Control)spWebPart).ID;
            this._ui.RefreshView();
        }
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this._ui = this.Page.LoadControl(this._mucPath) as CacheTPControl;
            this._ui.ID = this.ID + "_cache";
            ControlPanel.Controls.Add(this._ui);

        }
    }
}

namespace Prirador.SharePoint.PivotView
{
    class CollectionToolPart : SPEditorPart
    {
        CollectionTPControl _ui;
        private string _mucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/CollectionToolPart.ascx";
        public CollectionToolPart(string PartID, string Title) 
            : base(PartID, Title)
        {
        }
        public override bool ApplyChanges()
        {
            ((PivotBasePart)this.WebPartToEdit).CollectionProps = WebHelper.Serialize<CollectionProperties>(this._ui.GetProperties());
            return true;
        }
        public override void SyncChanges()
        {
            this.EnsureChildControls();
            var collName = WebHelper.Deserialize<CollectionProperties>(((PivotBasePart)this.WebPartToEdit).CollectionProps);
            this._ui.ApplyProperties(collName);
        }
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this._ui = this.Page.LoadControl(this._mucPath) as CollectionTPControl;
            this._ui.ID = this.ID + "_facetcollection";
            ControlPanel.Controls.Add(this._ui);
        }
    }
}

namespace Prirador.SharePoint.PivotView
{
    class PivotToolPart : SPEditorPart
    {
        #region Internals

        // Controls

        FacetCategoriesTPControl _ui1;
        DataSourceTPControl _ui2;
        QuickDSTPControl _ui_quick;
        ToolbarCustomActionTPControl _ui_cAction;
        PivotSettingsTPControl _ui_PivotControlSettings;

        public bool IsFirstLoad
        {
            // A missing ViewState entry counts as true, so the first request after creation is
            // treated as a first load.
            get { return ViewState["IsFirstLoad"] == null || (bool)ViewState["IsFirstLoad"]; }
            set { ViewState["IsFirstLoad"] = value; }
        }

        bool _isLicensed;
        public bool IsLicensed
        {
            get { return this._isLicensed; }
            set { this._isLicensed = value; }
        }

        bool _isFreeware;
        public bool IsFreeware
        {
            get { return this._isFreeware; }
            internal set { _isFreeware = value; }
        }

        private string _fcMucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/FacetCategoriesToolPart.ascx";
        private string _dsMucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/DataSourceToolPart.ascx";
        private string _quickMucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/QuickDSToolPart.ascx";
        private string _cActionMucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/ToolbarCustomActionToolPart.ascx";
        private string _pvMucPath = "~/_controltemplates/15/Prirador.SharePoint.PivotView/PivotSettingsTPControl.ascx";
        #endregion //  Internals

        #region Initialization

        public PivotToolPart(string PartID, string Title) 
            : base(PartID, Title)
        {
            this.IsFreeware = false;
            // The license is checked with withAdd false, so no notice is rendered here. The result
            // only decides which editors are created and which settings are saved.
            this.IsLicensed = LicensePageBase.CheckLicense(new LicensePageBase(), null, false);

        }

        private string GetAssemblyNameByUri(Uri assemablyName)
        {
            string[] segments = assemablyName.Segments;
            var shortSegmentName = segments[segments.Length - 1];
            // Takes the last URI segment and drops everything from its last dot. For example,
            // ".../Foo.Bar.dll" gives "Foo.Bar". A segment without a dot makes LastIndexOf return
            // -1, and Substring then throws.
            return shortSegmentName.Substring(0, shortSegmentName.LastIndexOf('.'));
        }

        #endregion Initialization

        #region SPEditorPart implementation

        public override bool ApplyChanges()
        {
            PivotBasePart toEdit = (PivotBasePart)this.WebPartToEdit;

            // When this request parameter is present, only the facet category, data source and
            // toolbar action settings are reset. The view mode and the other parts' settings keep
            // their stored values.
            if (Page.Request["priradorClearWPSettings"] != null)
            {
                toEdit.FacetCategoriesProps = null;
                toEdit.DataSourcesProps = null;
                toEdit.ToolBarCustomActionProps = null;
                // Assigns a new random value on every apply, so WebPartReload changes whenever
                // settings are saved or cleared.
                toEdit.WebPartReload = new Random().Next(0, 2000000).ToString();
            }
            else
            {

                toEdit.FacetCategoriesProps = WebHelper.Serialize<FacetCategoriesProperties>(_ui1.GetProperties());
                toEdit.DataSourcesProps = WebHelper.Serialize<DataSourcesProperties>(_ui2.GetProperties());
                // This guard must match the one in CreateChildControls, because _ui_cAction exists
                // only under the same condition. When the guard fails, the stored toolbar actions
                // are left untouched.
                if (this.IsLicensed && !this.IsFreeware)
                {
                    toEdit.ToolBarCustomActionProps = WebHelper.Serialize<ToolbarCustomActionProperties>(_ui_cAction.GetProperties());
                }
                toEdit.WebPartReload = new Random().Next(0, 2000000).ToString();
                toEdit.DefaultViewMode = _ui_PivotControlSettings.GetViewMode().ToString();
                
            }

            

            // Forces the next load to be treated as a first load, so the edited settings are
            // picked up afresh.
            this.IsFirstLoad = true;
            //  To ensure that new settings will take an effect, flush all existing CategoryCache entries, in which keys 
            //  are prefixed by the web part's ID.
            CategoryCache.RemoveByPattern(((Control)toEdit).ID);

            return true;
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();
            PivotBasePart toEdit = (PivotBasePart)this.WebPartToEdit;
            var dsProperties = WebHelper.Deserialize<DataSourcesProperties>(toEdit.DataSourcesProps);
            var fcProperties = WebHelper.Deserialize<FacetCategoriesProperties>(toEdit.FacetCategoriesProps);
            // The && operators bind tighter than ||. The quick panel therefore shows when
            // dsProperties is null, or when both the data source list and the facet category list
            // are null or empty. When dsProperties is not null, fcProperties is dereferenced here.
            this._ui_quick.Visible = dsProperties == null || (dsProperties.DataSources == null || dsProperties.DataSources.Count == 0)
                && (fcProperties.FacetCategories == null || fcProperties.FacetCategories.Count == 0);
            this._ui_quick.ReloadSourceTypes();
            this._ui1.SetProperties(fcProperties);
            this._ui2.ApplyProperties(dsProperties);
            if (this.IsLicensed && !this.IsFreeware)
            {
                var toolbarCAction = WebHelper.Deserialize<ToolbarCustomActionProperties>(toEdit.ToolBarCustomActionProps);
                this._ui_cAction.SetProperties(toolbarCAction);
            }

           
            if (!string.IsNullOrEmpty(toEdit.DefaultViewMode))
            {
                // Enum.Parse throws if the stored text is not a PivotViewMode name. An empty or
                // null value leaves the control's own default in place.
                PivotViewMode pivotViewMode = (PivotViewMode)Enum.Parse(typeof(PivotViewMode), toEdit.DefaultViewMode);
                this._ui_PivotControlSettings.SetViewMode(pivotViewMode);
            }

        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            PlaceHolder ph = new PlaceHolder();
            // This is a separate license check from the one in the constructor. It decides only
            // whether the freeware notice is placed above the editors.
            if (!LicensePageBase.CheckLicense(new LicensePageBase(), null, false))
            {
                LiteralControl divLL_freeware = new LiteralControl();
                string licenseStatement = @"Standard Edition if FREEWARE 
(limitations – works with only 1 data source and up to 300 items.) In order to use  Freeware edition just keep using it when the trial period is expired.
<br/>
If you need to UPGRADE FREE version to PRO (supports various data source and unlimited number of items), 
get more go to <a target='_blank' style='color:red;font-weight:bold;' href=""http://www.vendor.example/product"">Link</a>";
               divLL_freeware.Text = string.Format(@"<div style='background-color:#ffffe1;padding:5px;width=300px'>
	<blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'>
<table width='90%' style='background-color:#ffffe1;'>
<tr>
<td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote>
</div>", licenseStatement);
               ph.Controls.Add(divLL_freeware);
               ControlPanel.Controls.Add(ph);
            }
            this._ui_quick = this.Page.LoadControl(this._quickMucPath) as QuickDSTPControl;
            // These IDs are fixed rather than prefixed with the part ID, unlike the single-control
            // tool parts.
            this._ui_quick.ID = "_quickdscontrol";
            this._ui_quick.ToolPane = this;
            this._ui1 = this.Page.LoadControl(this._fcMucPath) as FacetCategoriesTPControl;
            this._ui1.ID = "_facetcategories";
            this._ui1.ToolPane = this;
            this._ui2 = this.Page.LoadControl(this._dsMucPath) as DataSourceTPControl;
            this._ui2.ID = "_datasource";
            this._ui2.PartContext = this;
            // Controls are added in this order: quick setup, facet categories, data sources, then
            // the optional toolbar actions and the view settings.
            ControlPanel.Controls.Add(this._ui_quick);
            ControlPanel.Controls.Add(this._ui1);
            ControlPanel.Controls.Add(this._ui2);
            if (this.IsLicensed && !this.IsFreeware)
            {
                this._ui_cAction = this.Page.LoadControl(this._cActionMucPath) as ToolbarCustomActionTPControl;
                this._ui_cAction.ID = "_customAction";
                this._ui_cAction.ToolPane = this;
                ControlPanel.Controls.Add(this._ui_cAction);
            }
            this._ui_PivotControlSettings = this.Page.LoadControl(this._pvMucPath) as PivotSettingsTPControl;
            this._ui_PivotControlSettings.ID = "_pivotControlSettings";
            ControlPanel.Controls.Add(this._ui_PivotControlSettings);

            
        }

        #endregion SPEditorPart implementation

        //  Resets the other editors to enable proper UI rendering
        public void ResetDependentControls(Type callerType)
        {
            if (callerType.Equals(typeof(FacetCategoriesTPControl)))
            {
                if (this._ui2 != null)
                {
                    this._ui2.HideNewDataSource();
                }
                if (this._ui_quick != null)
                {
                    this._ui_quick.HidePanel();
                }
            }
            else if (callerType.Equals(typeof(DataSourceTPControl)))
            {
                if (this._ui1 != null)
                {
                    this._ui1.HideEditor();
                }
                if (this._ui_quick != null)
                {
                    this._ui_quick.HidePanel();
                }
            }
            else if (callerType.Equals(typeof(QuickDSTPControl)))
            {
                if (this._ui1 != null)
                {
                    this._ui1.HideEditor();
                }
                if (this._ui2 != null)
                {
                    this._ui2.HideNewDataSource();
                }
            }

        }

        internal void LoadFacetCategories(FacetCategoriesProperties props)
        {
            this._ui1.SetProperties(props);
        }

        internal void LoadDataSources(DataSourcesProperties props)
        {
            this._ui2.ApplyProperties(props);
        }

        //  Property exposure (for Quick Edit operation)
        internal List<FacetCategory> GetFacetCategories()
        {
            return this._ui1.FacetCategories;
        }

        //  Property exposure (for Quick Edit operation)
        internal List<DataSourceBase> GetDataSources()
        {
            return this._ui2.DataSources;
        }

        internal void HideQuickDs(bool isSelected)
        {
            this._ui_quick.Visible = false;
        }
    }	
}

namespace Prirador.SharePoint.PivotView
{
    public abstract class SPEditorPart : EditorPart
    {
        // The SPEditorPart chrome for rendering
        //	Microsoft.SharePoint.WebPartPages.TPPanel inherits from System.Web.UI.WebControls.Panel
        private Panel tpPanel;

        private PartChromeState _chromeState = PartChromeState.Minimized;
        public PartChromeState CollapseState
        {
            get { return _chromeState; }
            set { _chromeState = value; }
        }

        public Panel ControlPanel = new Panel();

        // .NET Reflection
        private Assembly asmMicrosoftSharePoint = Assembly.Load(String.Format("Microsoft.SharePoint, Version={0}.0.0.0," +
                                            "Culture=neutral, PublicKeyToken={1}", "15", "71e9bce111e9429c"));
        private BindingFlags fl = BindingFlags.Instance | BindingFlags.Public;

        public SPEditorPart(string PartID, string Title)
        {
            this.ID = PartID;
            this.Title = Title;
            // ClientID is read in the constructor, before the control is added to a page, so it
            // reflects only the ID assigned here.
            ControlPanel.Attributes["id"] = this.ClientID;
            ControlPanel.Style.Add("padding", "1px");
            // Hides the standard editor chrome, because the TPPanel built in CreateChildControls
            // supplies the frame.
            this.ChromeType = PartChromeType.None;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            //	Creating the 'chromed' panel, collapsed unless the part is in the collapse state
            tpPanel = (Panel)this.asmMicrosoftSharePoint.CreateInstance(
                "Microsoft.SharePoint.WebPartPages.TPPanel",
                false, this.fl, null, new object[] { this.Title, this.ControlPanel, this.ChromeState == this.CollapseState }, null, null);
            Controls.Add(tpPanel);
        }
    }
}

namespace Prirador.SharePoint.PivotView
{
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        const string LICENSED_PRODUCT = "Prirador PivotView Web Part";
        const string IMAGE_PATH = "/_layouts/15/images/Prirador.SharePoint.PivotView/attention.gif";
        const string TRIAL_STATEMENT = @"You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='http://www.vendor.example'>http://www.vendor.example</a>.";

        const string FREEWARE_STATEMENT = @"Your License of {0} is expired.<br />Please visit <a href='http://www.vendor.example/' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/</a>for product support and purchasing information.If you have a valid license and your system configuration has changed,please refer to the support section at <a href='http://www.vendor.example/support' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/support</a>.<br />For the latest news and updates please go to <a href='http://www.vendor.example/updates' target='_blank' style='color:red;font-weight:bold;'>http://www.vendor.example/updates</a>.";


        public bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
        {
            if (lcb == null) throw new ArgumentNullException("lcb");
            SecureLicense objLicense = null;
            try
            {
                // Validation failures are logged and swallowed. In that case lcb.ObjLicense keeps
                // whatever value it held before this call, and that value decides the result
                // below.
                objLicense = (SecureLicense)LicenseManager.Validate(typeof(VLicense), this);
                lcb.ObjLicense = objLicense;
            }
            catch (Exception x)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(x.Message);
            }

            bool isEmptyLicense = lcb.ObjLicense == null;
            // With withAdd false the method only reports whether a license object is present and
            // touches no UI.
            if (!withAdd)
            {
                return (!isEmptyLicense);
            }

            // A notice is shown both when there is no license and when the license is a trial.
            // Only a missing license makes the method return false.
            if (isEmptyLicense || ((SecureLicense)lcb.ObjLicense).IsTrial)
            {
                if (ph != null)
                {
                    HtmlGenericControl divLicense;
                    // The existing notice container is reused, so repeated calls overwrite its
                    // text instead of adding another copy. A new one is inserted first so that it
                    // renders above the other content.
                    if (ph.FindControl("divLicense") == null)
                    {
                        divLicense = new HtmlGenericControl("div") { ID = "divLicense" };
                        ph.Controls.AddAt(0, divLicense);
                    }
                    else
                    {
                        divLicense = (HtmlGenericControl)ph.FindControl("divLicense");
                    }
                    if (isEmptyLicense)
                    {
                        string msg = string.Format(FREEWARE_STATEMENT, LICENSED_PRODUCT);
                        divLicense.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, IMAGE_PATH);
                    }
                    else if (objLicense != null)
                    {
                        TimeSpan pr = objLicense.GetFirstTimeLimit().RemainingTime;
                        // TimeSpan.Days drops partial days, so a remaining 2 days and 23 hours
                        // reads "2 days".
                        string days = pr.Days + " days";
                        string msg = string.Format(TRIAL_STATEMENT, LICENSED_PRODUCT, days);
                        divLicense.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", msg, IMAGE_PATH);
                    }
                }
            }
            return (!isEmptyLicense);
        }

        
        public bool CheckLicense()
        {
            SecureLicense objLicense = null;
            
                try
                {
                    objLicense = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
                }
                catch (Exception x)
                {
                    Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(x.Message);
                }
            
           
            // Any validation exception yields false, the same result as no license.
            return objLicense != null;
        }
    }
}
