/*
 * Provides the SharePoint tool-pane editor for the clock-and-weather web part. It builds four
 * blocks of controls (location search, location list, display options, theme), fills them from the
 * web part being edited, and writes the user's choices back in ApplyChanges. The location list
 * being edited is kept in ViewState through the Source property, which is seeded from the web
 * part's LocationList. The add, autolocation and delete handlers replace that list and rebuild the
 * location table. Checkbox handlers post back to enable or disable related controls, and a licence
 * check decides which themes are offered and whether the autolocation link works.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;
using Prirador.ClockAndWeather.WebPart;

namespace Prirador.ClockAndWeather.ToolParts
{
	/// <summary>
	/// Expects WebPartToEdit to be a ClockAndWeatherWebPart, because OnInit casts it into
	/// rootControl and almost every other member reads that field.
	/// </summary>
	public class ClockAndWeatherToolPart : SPEditorPart
	{
		// Fields
		private Button btnAdd;
		private Button btnSearch;
		private CheckBox cbCustomTheme;
		private CheckBox cbDigital;
		private CheckBox cbShowCountry;
		private CheckBox cbShowDebugInformation;
		private CheckBox cbShowSeconds;
		private CheckBox cbThemeOfTheWeek;
		private CheckBox cbWeather;
		/// <summary>
		/// Web part under edit, set in OnInit; FillData reads it, and ApplyChanges,
		/// cbDigital_CheckedChanged and ShowErrorMsg write to it.
		/// </summary>
		private ClockAndWeatherWebPart rootControl;
		private DropDownList ddAlign;
		/// <summary>
		/// Holds the search results: item text is a location's full name and item value its
		/// location code, with "0" reserved for the placeholder entry.
		/// </summary>
		private DropDownList ddResult;
		private DropDownList ddTheme;
		private DropDownList ddlDateTimeFormat;
		/// <summary>
		/// Location grid rebuilt by FillDataInTableLocations; ApplyChanges reads its rows back by
		/// cell position (0 Celsius, 1 Fahrenheit, 2 name).
		/// </summary>
		private Table tbl;
		private Label lbErrorAutoLocation;
		private Label lbErrorAutoLocationMessage;
		private LinkButton lblAutoLocation;
		private TextBox taCustomStyle;
		private TextBox tbSearch;

		// Methods
		public ClockAndWeatherToolPart(string id, string title) : base(id, title)
		{
		}

		/// <summary>
		/// The list of locations being edited, carried across postbacks in ViewState.
		/// </summary>
		private List<ClockAndWeatherItem> Source
		{
			get
			{
				// Only when ViewState has no entry is the list seeded from the web part. From then
				// on the ViewState value wins, so additions and deletions made by the handlers
				// persist across postbacks until ApplyChanges writes the list back.
				if (this.ViewState["_source"] == null)
				{
					this.ViewState["_source"] = this.rootControl.LocationList;
				}
				return (List<ClockAndWeatherItem>) this.ViewState["_source"];
			}
			set
			{
				this.ViewState["_source"] = value;
			}
		}

		protected override void OnInit(EventArgs e)
		{
			try
			{
				// The cast throws if the edited web part is of another type, and the failure is
				// routed to ShowErrorMsg.
				this.rootControl = (ClockAndWeatherWebPart) this.WebPartToEdit;
			}
			catch (Exception exception)
			{
				this.ShowErrorMsg(exception, "OnInit");
			}
		}

		protected override void CreateChildControls()
		{
			// Order matters: the search block must exist before the location list, because
			// FillDataInTableLocations may write to lbErrorAutoLocationMessage. The
			// display-options block must come before the theme block, which reads
			// cbWeather.Checked. FillData runs last because it sets values on controls created by
			// all four builders.
			this.CreateControlSearchLocation();
			this.CreateControlLocationList();
			this.CreateControlOtherInfo();
			this.CreateControlTheme();
			this.FillData(this.rootControl);
			base.CreateChildControls();
		}

		public override void SyncChanges()
		{
		}

		/// <summary>
		/// Returns the analog themes: three in every case and seven more when the licence check
		/// passes. Each entry gives a display name, four CSS class names (container, hour, minute,
		/// second) and two arrow colours. The name doubles as the dropdown value that ApplyChanges
		/// matches to copy the classes and colours onto the web part.
		/// </summary>
		private IEnumerable<ThemeInfo> GetThemes()
		{
			List<ThemeInfo> list = new List<ThemeInfo>();
			list.Add(new ThemeInfo("Web 2.0 Blue", "theme1Container", "theme1Hour", "theme1Min", "theme1Sec", "#a8577d", "#000000"));
			list.Add(new ThemeInfo("Web 2.0 Green", "theme2Container", "theme2Hour", "theme2Min", "theme2Sec", "#a8577d", "#000000"));
			list.Add(new ThemeInfo("Web 2.0 Red", "theme3Container", "theme3Hour", "theme3Min", "theme3Sec", "#a8577d", "#000000"));
			if (!WebPartHelpers.IsUnlicensed())
			{
				list.Add(new ThemeInfo("Classic Blue", "theme4Container", "theme4Hour", "theme4Min", "theme4Sec", "#a8577d", "#000000"));
				list.Add(new ThemeInfo("Classic Black", "theme5Container", "theme5Hour", "theme5Min", "theme5Sec", "#C4A46D", "#C4A46D"));
				list.Add(new ThemeInfo("Classic Red", "theme6Container", "theme6Hour", "theme6Min", "theme6Sec", "#C4A46D", "#C4A46D"));
				list.Add(new ThemeInfo("Classic White", "theme7Container", "theme7Hour", "theme7Min", "theme7Sec", "#a8577d", "#000000"));
				list.Add(new ThemeInfo("Prirador White", "theme8Container", "theme8Hour", "theme8Min", "theme8Sec", "#a8577d", "#000000"));
				list.Add(new ThemeInfo("Prirador Black", "theme9Container", "theme9Hour", "theme9Min", "theme9Sec", "#f0f0f0", "#f0f0f0"));
				list.Add(new ThemeInfo("Prirador Transparent", "theme10Container", "theme10Hour", "theme10Min", "theme10Sec", "#a8577d", "#000000"));
			}
			return list;
		}

		/// <summary>
		/// Returns the three digital themes, which are offered whatever the licence state; each
		/// pairs a name with a container class and a text class.
		/// </summary>
		private IEnumerable<ThemeDigitalInfo> GetThemesDigital()
		{
			List<ThemeDigitalInfo> list = new List<ThemeDigitalInfo>();
			list.Add(new ThemeDigitalInfo("Digital Blue", "themeDigital1Container", "themeDigital1Text"));
			list.Add(new ThemeDigitalInfo("Digital Green", "themeDigital2Container", "themeDigital2Text"));
			list.Add(new ThemeDigitalInfo("Digital Red", "themeDigital3Container", "themeDigital3Text"));
			return list;
		}

		/// <summary>
		/// Wraps the location grid in a styled div and fills it at once, so the rows exist before
		/// FillData runs.
		/// </summary>
		private void CreateControlLocationList()
		{
			HtmlGenericControl child = new HtmlGenericControl("div");
			child.Attributes.Add("class", "cawBlockPart");
			this.tbl = new Table();
			this.tbl.ID = "grdLocations";
			child.Controls.Add(this.tbl);
			this.FillDataInTableLocations();
			this.ControlPanel.Controls.Add(child);
		}

		/// <summary>
		/// Builds a 350px table with, in order: a caption, the date/time format dropdown, the
		/// orientation label with the align dropdown, the weather checkbox and the show-country
		/// checkbox.
		/// </summary>
		private void CreateControlOtherInfo()
		{
			HtmlGenericControl child;
			HtmlGenericControl control2 = new HtmlGenericControl("div");
			control2.ID = "divOther";
			child = control2;
			child.Attributes.Add("class", "cawBlockPart");
			HtmlTable table = new HtmlTable();
			table.ID = "tbl";
			HtmlTable table2 = table;
			table2.Style.Add(HtmlTextWriterStyle.Width, "350px");
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			cell.ColSpan = 2;
			HtmlTableCell cell2 = cell;
			Label label = new Label();
			label.ID = "lblDateAndTime";
			label.Text = "Date and Time Formats:";
			Label label2 = label;
			cell2.Controls.Add(label2);
			row.Cells.Add(cell2);
			table2.Rows.Add(row);
			HtmlTableRow row2 = new HtmlTableRow();
			HtmlTableCell cell3 = new HtmlTableCell();
			cell3.ColSpan = 2;
			HtmlTableCell cell4 = cell3;
			DropDownList list = new DropDownList();
			list.ID = "ddlDateTimeFormat";
			this.ddlDateTimeFormat = list;
			// Fills the formats here so the dropdown already holds its items when FillData selects
			// the stored one.
			this.FillDataInDrobDownDtFormat();
			cell4.Controls.Add(this.ddlDateTimeFormat);
			row2.Cells.Add(cell4);
			table2.Rows.Add(row2);
			HtmlTableRow item = new HtmlTableRow();
			HtmlTableCell cell5 = new HtmlTableCell();
			HtmlTableCell cell6 = new HtmlTableCell();
			HtmlGenericControl control3 = new HtmlGenericControl("div");
			cell6.Attributes.Add("align", "right");
			control3.ID = "lblAlign";
			control3.InnerText = "Orientation: ";
			DropDownList list2 = new DropDownList();
			list2.ID = "ddAlign";
			this.ddAlign = list2;
			this.ddAlign.Items.Clear();
			// When this runs, cbWeather has not been created yet and is still null.
			// FillDataDropDownAlign therefore decides whether to offer the third orientation from
			// the web part's stored Mode.
			this.FillDataDropDownAlign();
			this.ddAlign.Style.Add(HtmlTextWriterStyle.Width, "125px");
			cell5.Controls.Add(control3);
			cell6.Controls.Add(this.ddAlign);
			item.Cells.Add(cell5);
			item.Cells.Add(cell6);
			table2.Rows.Add(item);
			HtmlTableRow row5 = new HtmlTableRow();
			HtmlTableCell cell7 = new HtmlTableCell();
			cell7.ColSpan = 2;
			HtmlTableCell cell8 = cell7;
			CheckBox box = new CheckBox();
			box.ID = "cbWeather";
			box.Text = "Show Weather";
			// Posts back on every toggle so cbWeather_CheckedChanged can disable the theme
			// controls and rebuild the orientation list right away.
			box.AutoPostBack = true;
			this.cbWeather = box;
			this.cbWeather.CheckedChanged += new EventHandler(this.cbWeather_CheckedChanged);
			cell8.Controls.Add(this.cbWeather);
			row5.Cells.Add(cell8);
			table2.Rows.Add(row5);
			HtmlTableRow row6 = new HtmlTableRow();
			HtmlTableCell cell9 = new HtmlTableCell();
			cell9.ColSpan = 2;
			HtmlTableCell cell10 = cell9;
			CheckBox box2 = new CheckBox();
			box2.ID = "cbShowCountry";
			box2.Text = "Show Country/Province";
			this.cbShowCountry = box2;
			cell10.Controls.Add(this.cbShowCountry);
			row6.Cells.Add(cell10);
			table2.Rows.Add(row6);
			child.Controls.Add(table2);
			this.ControlPanel.Controls.Add(child);
		}

		/// <summary>
		/// Builds the search block: a text box with a Search button, a results dropdown with an Add
		/// button, the autolocation link with its inline error label, and a separate row for the
		/// autolocation lookup message.
		/// </summary>
		private void CreateControlSearchLocation()
		{
			HtmlGenericControl child = new HtmlGenericControl("div");
			child.Attributes.Add("class", "cawBlockPart");
			child.ID = "divSearch";
			HtmlTable table = new HtmlTable();
			Label label = new Label();
			label.ID = "lblSearch";
			label.Text = "Search weather location:";
			Label label2 = label;
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			cell.Width = "100%";
			HtmlTableCell cell2 = cell;
			HtmlTableCell item = new HtmlTableCell();
			TextBox box = new TextBox();
			box.ID = "tbSearch";
			this.tbSearch = box;
			Button button = new Button();
			button.ID = "btnSearch";
			button.Text = "Search";
			this.btnSearch = button;
			this.btnSearch.Click += new EventHandler(this.btnSearch_Click);
			cell2.Controls.Add(this.tbSearch);
			item.Controls.Add(this.btnSearch);
			row.Cells.Add(cell2);
			row.Cells.Add(item);
			table.Rows.Add(row);
			HtmlTableRow row2 = new HtmlTableRow();
			HtmlTableCell cell3 = new HtmlTableCell();
			cell3.Width = "100%";
			HtmlTableCell cell4 = cell3;
			HtmlTableCell cell5 = new HtmlTableCell();
			DropDownList list = new DropDownList();
			list.ID = "ddResult";
			this.ddResult = list;
			// Placeholder entry; its value "0" is what btnAdd_Click treats as "nothing chosen".
			this.ddResult.Items.Add(new ListItem("None", "0"));
			Button button2 = new Button();
			button2.ID = "btnAdd";
			button2.Text = "Add";
			this.btnAdd = button2;
			cell4.Controls.Add(this.ddResult);
			cell5.Controls.Add(this.btnAdd);
			this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
			row2.Cells.Add(cell4);
			row2.Cells.Add(cell5);
			table.Rows.Add(row2);
			HtmlTableRow item2 = new HtmlTableRow();
			HtmlTableCell cell6 = new HtmlTableCell();
			HtmlTableCell cell7 = new HtmlTableCell();
			LinkButton button3 = new LinkButton();
			button3.ID = "lblAutoLocation";
			button3.Text = "Add autolocation";
			this.lblAutoLocation = button3;
			this.lblAutoLocation.Click += new EventHandler(this.lblAutoLocation_Click);
			// Without a licence the autolocation link is disabled, greyed out and followed by a
			// notice saying the feature is not available.
			bool isFreeVersion = WebPartHelpers.IsUnlicensed();
			this.lblAutoLocation.Enabled = !isFreeVersion;
			if (isFreeVersion)
			{
				this.lblAutoLocation.Style.Add(HtmlTextWriterStyle.Color, "Gray");
			}
			Label label3 = new Label();
			label3.ID = "lbErrorAutoLocation";
			this.lbErrorAutoLocation = label3;
			this.lbErrorAutoLocation.Style.Add(HtmlTextWriterStyle.Color, "Red");
			// Hidden unless the licence notice applies or lblAutoLocation_Click fails to resolve
			// the address or the location.
			this.lbErrorAutoLocation.Visible = false;
			if (isFreeVersion)
			{
				this.lbErrorAutoLocation.Visible = true;
				this.lbErrorAutoLocation.Text = " (Available in Pro version only)";
			}
			cell6.Controls.Add(this.lblAutoLocation);
			cell6.Controls.Add(this.lbErrorAutoLocation);
			item2.Cells.Add(cell6);
			item2.Cells.Add(cell7);
			table.Rows.Add(item2);
			HtmlTableRow item3 = new HtmlTableRow();
			HtmlTableCell cell8 = new HtmlTableCell();
			cell8.Attributes.Add("class", "ErrorLabel");
			HtmlTableCell cell9 = new HtmlTableCell();
			Label label4 = new Label();
			label4.ID = "lbErrorAutoLocationMessage";
			this.lbErrorAutoLocationMessage = label4;
			this.lbErrorAutoLocationMessage.Style.Add(HtmlTextWriterStyle.Color, "Red");
			// Shown only by FillDataInTableLocations, when a resolved autolocation name looks
			// unknown or private.
			this.lbErrorAutoLocationMessage.Visible = false;
			cell8.Controls.Add(this.lbErrorAutoLocationMessage);
			item3.Cells.Add(cell8);
			item3.Cells.Add(cell9);
			table.Rows.Add(item3);
			child.Controls.Add(label2);
			child.Controls.Add(table);
			this.ControlPanel.Controls.Add(child);
		}

		/// <summary>
		/// Builds the theme block: the theme dropdown, then checkboxes for digital mode, theme of
		/// the week, seconds, custom theme, the custom CSS text area and debug output.
		/// </summary>
		private void CreateControlTheme()
		{
			HtmlGenericControl child;
			HtmlGenericControl control2 = new HtmlGenericControl("div");
			control2.ID = "divTheme";
			child = control2;
			child.Attributes.Add("class", "cawBlockPart");
			HtmlTable table = new HtmlTable();
			HtmlTable table2 = table;
			table2.Style.Add(HtmlTextWriterStyle.Width, "350px");
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			HtmlTableCell cell2 = new HtmlTableCell();
			Label label = new Label();
			label.Text = "Select theme:";
			Label label2 = label;
			cell.Controls.Add(label2);
			this.ddTheme = new DropDownList();
			this.ddTheme.ID = "ddTheme";
			this.ddTheme.Style.Add(HtmlTextWriterStyle.Width, "125px");
			// The dropdown starts empty; FillData, and later cbDigital_CheckedChanged, fill it
			// with digital or analog themes.
			this.ddTheme.Items.Clear();
			cell2.Attributes.Add("align", "right");
			cell2.Controls.Add(this.ddTheme);
			row.Cells.Add(cell);
			row.Cells.Add(cell2);
			table2.Rows.Add(row);
			HtmlTableRow item = new HtmlTableRow();
			HtmlTableCell cell3 = new HtmlTableCell();
			cell3.ColSpan = 2;
			this.cbDigital = new CheckBox();
			this.cbDigital.ID = "cbDigital";
			this.cbDigital.Text = "Digital clock";
			this.cbDigital.CheckedChanged += new EventHandler(this.cbDigital_CheckedChanged);
			this.cbDigital.AutoPostBack = true;
			// cbWeather reflects only its default or posted state at this point; FillData has not
			// yet copied the web part's Mode into it.
			this.cbDigital.Enabled = !this.cbWeather.Checked;
			cell3.Controls.Add(this.cbDigital);
			item.Cells.Add(cell3);
			table2.Rows.Add(item);
			HtmlTableRow row3 = new HtmlTableRow();
			HtmlTableCell cell4 = new HtmlTableCell();
			cell4.ColSpan = 2;
			this.cbThemeOfTheWeek = new CheckBox();
			this.cbThemeOfTheWeek.ID = "cbThemeOfTheWeek";
			this.cbThemeOfTheWeek.Text = "Choose Theme of the Week";
			this.cbThemeOfTheWeek.AutoPostBack = true;
			this.cbThemeOfTheWeek.CheckedChanged += new EventHandler(this.cbThemeOfTheWeek_CheckedChanged);
			// FillData later overwrites this Enabled value using the weather flag alone.
			this.ddTheme.Enabled = !this.cbWeather.Checked && !this.cbThemeOfTheWeek.Checked;
			cell4.Controls.Add(this.cbThemeOfTheWeek);
			row3.Cells.Add(cell4);
			table2.Rows.Add(row3);
			HtmlTableRow item2 = new HtmlTableRow();
			HtmlTableCell cell5 = new HtmlTableCell();
			cell5.ColSpan = 2;
			this.cbShowSeconds = new CheckBox();
			this.cbShowSeconds.ID = "cbShowSeconds";
			this.cbShowSeconds.Text = "Show seconds for digital clock";
			// Seconds apply only to a digital clock, so the box is enabled only when digital mode
			// is both checked and enabled.
			this.cbShowSeconds.Enabled = this.cbDigital.Checked && this.cbDigital.Enabled;
			cell5.Controls.Add(this.cbShowSeconds);
			item2.Cells.Add(cell5);
			table2.Rows.Add(item2);
			HtmlTableRow item3 = new HtmlTableRow();
			HtmlTableCell cell6 = new HtmlTableCell();
			cell6.ColSpan = 2;
			this.cbCustomTheme = new CheckBox();
			this.cbCustomTheme.ID = "cbCustomTheme";
			this.cbCustomTheme.Text = "Custom Theme";
			this.cbCustomTheme.Enabled = !this.cbWeather.Checked;
			this.cbCustomTheme.AutoPostBack = true;
			this.cbCustomTheme.CheckedChanged += new EventHandler(this.cbCustomTheme_CheckedChanged);
			cell6.Controls.Add(this.cbCustomTheme);
			item3.Cells.Add(cell6);
			table2.Rows.Add(item3);
			HtmlTableRow row6 = new HtmlTableRow();
			HtmlTableCell cell7 = new HtmlTableCell();
			cell7.ColSpan = 2;
			this.taCustomStyle = new TextBox();
			this.taCustomStyle.ID = "taCustomStyle";
			this.taCustomStyle.TextMode = TextBoxMode.MultiLine;
			// 0x16 is 22 columns.
			this.taCustomStyle.Columns = 0x16;
			this.taCustomStyle.Rows = 5;
			// Hidden with CSS display:none rather than Visible=false, so the text area is still
			// rendered and its text still posts back; the custom-theme handlers only toggle this
			// style.
			this.taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");
			cell7.Controls.Add(this.taCustomStyle);
			row6.Cells.Add(cell7);
			table2.Rows.Add(row6);
			HtmlTableRow row7 = new HtmlTableRow();
			HtmlTableCell cell8 = new HtmlTableCell();
			cell8.ColSpan = 2;
			this.cbShowDebugInformation = new CheckBox();
			this.cbShowDebugInformation.ID = "cbShowDebugInformation";
			this.cbShowDebugInformation.Text = "Show Debug Information";
			this.cbShowDebugInformation.AutoPostBack = false;
			cell8.Controls.Add(this.cbShowDebugInformation);
			row7.Cells.Add(cell8);
			table2.Rows.Add(row7);
			child.Controls.Add(table2);
			this.ControlPanel.Controls.Add(child);
		}

		/// <summary>
		/// Copies the web part's stored settings into the controls and recomputes the dependent
		/// enabled states. Dropdown selections are matched by item value; when nothing matches, no
		/// item is marked and the dropdown falls back to its first item.
		/// </summary>
		private void FillData(ClockAndWeatherWebPart target)
		{
			// Rebuilds the grid again; the earlier call in CreateControlLocationList is undone by
			// the Rows.Clear at the start.
			this.FillDataInTableLocations();
			this.cbDigital.Checked = target.DigitalMode;
			this.cbWeather.Checked = ClockAndWeatherMode.Weather == target.Mode;
			this.cbShowCountry.Checked = target.ShowCountry;
			this.ddTheme.Enabled = !this.cbWeather.Checked;
			this.cbThemeOfTheWeek.Checked = target.ThemeOfTheWeek;
			this.cbShowSeconds.Checked = target.ShowSeconds;
			this.cbShowSeconds.Enabled = this.cbDigital.Checked && this.cbDigital.Enabled;
			this.cbCustomTheme.Checked = target.CustomTheme;
			this.cbShowDebugInformation.Checked = target.ShowDebugInformation;
			this.cbCustomTheme.Enabled = !this.cbWeather.Checked;
			this.taCustomStyle.Text = target.CustomThemeValue;
			// The CSS text area is shown only when the custom theme box is both enabled (weather
			// off) and checked.
			if (this.cbCustomTheme.Enabled && this.cbCustomTheme.Checked)
			{
				this.taCustomStyle.Style.Remove(HtmlTextWriterStyle.Display);
			}
			else
			{
				this.taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");
			}
			foreach (ListItem item in this.ddlDateTimeFormat.Items)
			{
				// The stored DateTimeFormat is one of the index strings "0" to "10" created in
				// FillDataInDrobDownDtFormat, not a format pattern.
				item.Selected = item.Value == target.DateTimeFormat;
			}
			foreach (ListItem item2 in this.ddAlign.Items)
			{
				// Compares against enum names. A stored Vertical1Line finds no match when the list
				// was built for clock mode, so the dropdown shows its first item, Horizontal.
				item2.Selected = item2.Value == target.Align.ToString();
			}
			// The theme list depends on the stored digital flag, so a digital theme name only
			// matches when digital mode is on.
			if (this.cbDigital.Checked)
			{
				foreach (ThemeDigitalInfo info in this.GetThemesDigital())
				{
					this.ddTheme.Items.Add(new ListItem(info.Name, info.Name));
				}
			}
			else
			{
				foreach (ThemeInfo info2 in this.GetThemes())
				{
					this.ddTheme.Items.Add(new ListItem(info2.Name, info2.Name));
				}
			}
			foreach (ListItem item3 in this.ddTheme.Items)
			{
				item3.Selected = item3.Value == target.ThemeName;
			}
		}

		/// <summary>
		/// Adds eleven entries whose text is the current time rendered by the web part through each
		/// format. Their values are "0" to "10", written with the invariant culture so the stored
		/// value does not depend on the server's locale. For example, choosing the "t" sample
		/// stores "6".
		/// </summary>
		private void FillDataInDrobDownDtFormat()
		{
			DateTime now = DateTime.Now;
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "d"), 0.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "D"), 1.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "f"), 2.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "F"), 3.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "g"), 4.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "G"), 5.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "t"), 6.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "T"), 7.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "dd/MM/yyyy h:mm tt"), 8.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "MM/dd/yyyy h:mm tt"), 9.ToString(CultureInfo.InvariantCulture)));
			this.ddlDateTimeFormat.Items.Add(new ListItem(this.rootControl.ToLongDateShortTimeShortLine(now, "ddd, MMM. dd, yyyy h:mm tt"), 10.ToString(CultureInfo.InvariantCulture)));
		}

		private void FillDataInTableLocations()
		{
			// Clears first because this method runs on every build and after every add,
			// autolocation or delete.
			this.tbl.Rows.Clear();
			this.tbl.Style.Add(HtmlTextWriterStyle.Width, "230px");
			TableRow item = new TableRow();
			item.ID = "header";
			TableCell cell = new TableCell();
			TableCell cell2 = new TableCell();
			TableCell cell3 = new TableCell();
			TableCell cell4 = new TableCell();
			cell.ID = "cellC";
			cell2.ID = "cellF";
			cell3.ID = "cellValue";
			cell.Text = "C";
			cell2.Text = "F";
			cell3.Text = "Name";
			item.CssClass = "cawHeader";
			item.Cells.Add(cell);
			item.Cells.Add(cell2);
			item.Cells.Add(cell3);
			// The fourth header cell is left blank and sits above the Delete links.
			item.Cells.Add(cell4);
			this.tbl.Rows.Add(item);
			TableRow row2 = new TableRow();
			TableCell cell5 = new TableCell();
			cell5.ColumnSpan = 3;
			cell5.Text = "No location selected";
			row2.Cells.Add(cell5);
			this.tbl.Rows.Add(row2);
			// The "No location selected" row shows only while Source is empty.
			row2.Visible = this.Source.Count == 0;
			// Row numbers are 1-based and make the child control IDs unique. For example, the
			// second location gets cbCelsius_2, cbFahrenheit_2, tbLocationName_2 and lblDelete_2.
			// Rows follow Source order, which ApplyChanges relies on.
			int rowNumber = 0;
			foreach (ClockAndWeatherItem item2 in this.Source)
			{
				rowNumber++;
				TableRow row3 = new TableRow();
				row3.CssClass = "cawRow";
				TableCell cell6 = new TableCell();
				CheckBox box = new CheckBox();
				box.ID = string.Format("cbCelsius_{0}", rowNumber);
				box.Checked = item2.IsCelsius;
				cell6.Controls.Add(box);
				row3.Controls.Add(cell6);
				TableCell cell7 = new TableCell();
				CheckBox box2 = new CheckBox();
				box2.ID = string.Format("cbFahrenheit_{0}", rowNumber);
				box2.Checked = item2.IsFahrenheit;
				cell7.Controls.Add(box2);
				row3.Controls.Add(cell7);
				TableCell cell8 = new TableCell();
				// Autolocation entries are resolved again from the server's IP every time the grid
				// is built. The result overwrites the item's LocationName in Source, and the name
				// is shown as plain text with no editable box.
				if (item2.IsAutolocation)
				{
					IGeoLocation location = new GetLocationWrapper();
					string serverIp = location.GetServerIp();
					string locationByIp = location.GetLocationByIp(serverIp);
					item2.LocationName = locationByIp;
					cell8.Text = string.Format("[Autolocation] - {0}", item2.LocationName);
					// A name containing "unknown" or "private ad" (case-insensitive) is shown in
					// red. The message label then shows the result of a second lookup with the
					// extra argument true, followed by the IP.
					if (item2.LocationName.ToLowerInvariant().Contains("unknown") || item2.LocationName.ToLowerInvariant().Contains("private ad"))
					{
						cell8.Style.Add(HtmlTextWriterStyle.Color, "Red");
						this.lbErrorAutoLocationMessage.Visible = true;
						this.lbErrorAutoLocationMessage.Text = location.GetLocationByIp(serverIp, true) + string.Format(" for ip: {0}", serverIp);
					}
					else
					{
						cell8.Style.Add(HtmlTextWriterStyle.Color, "Green");
					}
				}
				else
				{
					TextBox box3 = new TextBox();
					box3.ID = string.Format("tbLocationName_{0}", rowNumber);
					box3.Text = item2.LocationName;
					cell8.Controls.Add(box3);
				}
				row3.Cells.Add(cell8);
				LinkButton button = new LinkButton();
				button.Text = "Delete";
				button.ID = string.Format("lblDelete_{0}", rowNumber);
				// The browser confirm dialog cancels the postback when the user declines, so
				// lblDelete_OnClick does not run.
				button.OnClientClick = "return confirm('Delete?');";
				// The location code travels on the link as an attribute; lblDelete_OnClick reads
				// it to find the item to remove.
				button.Attributes.Add("locationCode", item2.LocationCode);
				button.Click += new EventHandler(this.lblDelete_OnClick);
				TableCell cell9 = new TableCell();
				cell9.Controls.Add(button);
				row3.Cells.Add(cell9);
				this.tbl.Rows.Add(row3);
			}
		}

		/// <summary>
		/// Clears and refills the orientation list. Vertical 1 Line is offered only in weather
		/// mode, judged by the checkbox once it exists and by the web part's Mode before that.
		/// </summary>
		private void FillDataDropDownAlign()
		{
			this.ddAlign.Items.Clear();
			this.ddAlign.Items.Add(new ListItem("Horizontal", ClockAndWeatherAlign.Horizontal.ToString()));
			this.ddAlign.Items.Add(new ListItem("Vertical", ClockAndWeatherAlign.Vertical.ToString()));
			if (this.cbWeather != null)
			{
				if (this.cbWeather.Checked)
				{
					this.ddAlign.Items.Add(new ListItem("Vertical 1 Line", ClockAndWeatherAlign.Vertical1Line.ToString()));
				}
			}
			else if (this.rootControl.Mode == ClockAndWeatherMode.Weather)
			{
				this.ddAlign.Items.Add(new ListItem("Vertical 1 Line", ClockAndWeatherAlign.Vertical1Line.ToString()));
			}
		}

		/// <summary>
		/// Writes every control value back to the web part and then refreshes it. Any exception is
		/// recorded through ShowErrorMsg instead of propagating, and the method returns true in
		/// every case.
		/// </summary>
		public override bool ApplyChanges()
		{
			try
			{
				this.rootControl.DateTimeFormat = this.ddlDateTimeFormat.SelectedValue;
				// Works because each item value was produced by ToString on the same enum, so the
				// name parses back to the member.
				this.rootControl.Align = (ClockAndWeatherAlign) Enum.Parse(typeof(ClockAndWeatherAlign), this.ddAlign.SelectedValue);
				this.rootControl.Mode = this.cbWeather.Checked ? ClockAndWeatherMode.Weather : ClockAndWeatherMode.Clock;
				this.rootControl.ShowCountry = this.cbShowCountry.Checked;
				this.rootControl.DigitalMode = this.cbDigital.Checked;
				this.rootControl.ThemeOfTheWeek = this.cbThemeOfTheWeek.Checked;
				this.rootControl.ShowSeconds = this.cbShowSeconds.Checked;
				this.rootControl.CustomTheme = this.cbCustomTheme.Checked;
				this.rootControl.ShowDebugInformation = this.cbShowDebugInformation.Checked;
				// The stored CSS text is replaced only while the custom theme is checked;
				// unchecking it leaves the earlier text on the web part.
				if (this.cbCustomTheme.Checked)
				{
					this.rootControl.CustomThemeValue = this.taCustomStyle.Text;
				}
				// index advances only on "cawRow" rows, so the header and placeholder rows are
				// skipped and the k-th location row maps to Source[k].
				int index = 0;
				foreach (TableRow row in this.tbl.Rows)
				{
					if (row.CssClass == "cawRow")
					{
						foreach (Control control in row.Cells[0].Controls)
						{
							CheckBox box = control as CheckBox;
							if (box != null)
							{
								this.Source[index].IsCelsius = box.Checked;
							}
						}
						foreach (Control control2 in row.Cells[1].Controls)
						{
							CheckBox box2 = control2 as CheckBox;
							if (box2 != null)
							{
								this.Source[index].IsFahrenheit = box2.Checked;
							}
						}
						foreach (Control control3 in row.Cells[2].Controls)
						{
							TextBox box3 = control3 as TextBox;
							if (box3 != null)
							{
								string text = box3.Text;
								// An emptied name box falls back to the location code. For
								// example, clearing the name of an entry with code X stores X as
								// its name.
								if (string.IsNullOrEmpty(text))
								{
									text = this.Source[index].LocationCode;
								}
								this.Source[index].LocationName = text;
							}
						}
						index++;
					}
				}
				this.rootControl.LocationList = this.Source;
				// The theme is applied only while the dropdown is enabled. With weather mode or
				// theme of the week on, the web part keeps its previous theme classes and name.
				if (this.ddTheme.Enabled)
				{
					if (!this.cbDigital.Checked)
					{
						foreach (ThemeInfo info in this.GetThemes())
						{
							// Theme names are distinct in both lists, so at most one entry matches
							// and supplies the classes and colours.
							if (info.Name == this.ddTheme.SelectedValue)
							{
								this.rootControl.CssClassContainer = info.CssClassContainer;
								this.rootControl.CssClassHours = info.CssClassHours;
								this.rootControl.CssClassMinutes = info.CssClassMinutes;
								this.rootControl.CssClassSeconds = info.CssClassSeconds;
								this.rootControl.SecArrowColor = info.SecArrowColor;
								this.rootControl.MinHourArrow = info.MinHourArrowColor;
								this.rootControl.ThemeName = info.Name;
							}
						}
						// Without a licence GetThemes omits the Classic themes, so a Classic name
						// here can only be one stored earlier. Only ThemeName is reset; the class
						// and colour properties are not touched.
						if (WebPartHelpers.IsUnlicensed() && this.rootControl.ThemeName.Contains("Classic"))
						{
							this.rootControl.ThemeName = "Web 2.0 Blue";
						}
					}
					else
					{
						foreach (ThemeDigitalInfo info2 in this.GetThemesDigital())
						{
							if (info2.Name == this.ddTheme.SelectedValue)
							{
								this.rootControl.CssClassDigitalContainer = info2.CssClassContainer;
								this.rootControl.CssClassDigitalText = info2.CssClassText;
								this.rootControl.ThemeName = info2.Name;
							}
						}
					}
				}
				// Called after every property is set so the web part can redraw with the full new
				// configuration.
				this.rootControl.Refresh();
			}
			catch (Exception exception)
			{
				this.ShowErrorMsg(exception, "ApplyChanges");
			}
			return true;
		}

		private void btnAdd_Click(object sender, EventArgs e)
		{
			// "0" is the value of both placeholder entries, so nothing is added until a real
			// search result is chosen.
			if (this.ddResult.SelectedValue != "0")
			{
				List<ClockAndWeatherItem> list = new List<ClockAndWeatherItem>();
				// With a non-empty Source the new item is added to that same list; with an empty
				// one a fresh list is used. Assigning Source afterwards stores the result in
				// ViewState either way.
				if (this.Source.Count != 0)
				{
					list = this.Source;
				}
				// Entries are unique by location code; adding a code already in the list does
				// nothing.
				if (!list.Any<ClockAndWeatherItem>(x => x.LocationCode == this.ddResult.SelectedValue))
				{
					// The third argument is false here and true in lblAutoLocation_Click, which
					// creates the autolocation entries.
					list.Add(new ClockAndWeatherItem(this.ddResult.SelectedItem.Text, this.ddResult.SelectedValue, false));
					this.Source = list;
					this.FillDataInTableLocations();
				}
			}
		}

		/// <summary>
		/// Sends the raw search text to the weather service. When it returns null or no locations,
		/// the results dropdown keeps its previous items.
		/// </summary>
		private void btnSearch_Click(object sender, EventArgs e)
		{
			MsnWeatherService service = new MsnWeatherService();
			List<WeatherLocation> weatherLocations = ((IWeatherService) service).GetWeatherLocations(this.tbSearch.Text);
			if ((weatherLocations != null) && (weatherLocations.Count > 0))
			{
				this.ddResult.Items.Clear();
				// The "Please select" placeholder reuses value "0" so btnAdd_Click ignores it.
				this.ddResult.Items.Add(new ListItem("Please select", "0"));
				foreach (WeatherLocation location in weatherLocations)
				{
					this.ddResult.Items.Add(new ListItem(location.WeatherLoctaionFullName, location.WeatherLocationCode));
				}
			}
		}

		/// <summary>
		/// Toggles only the CSS display style; ApplyChanges reads the text whether it is shown or
		/// not.
		/// </summary>
		private void cbCustomTheme_CheckedChanged(object sender, EventArgs e)
		{
			if (this.cbCustomTheme.Checked)
			{
				this.taCustomStyle.Style.Remove(HtmlTextWriterStyle.Display);
			}
			else
			{
				this.taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");
			}
		}

		private void cbDigital_CheckedChanged(object sender, EventArgs e)
		{
			// The list is cleared and refilled for the new mode, which drops any previous
			// selection.
			this.ddTheme.Items.Clear();
			if (this.cbDigital.Checked)
			{
				foreach (ThemeDigitalInfo info in this.GetThemesDigital())
				{
					this.ddTheme.Items.Add(new ListItem(info.Name, info.Name));
				}
			}
			else
			{
				foreach (ThemeInfo info2 in this.GetThemes())
				{
					this.ddTheme.Items.Add(new ListItem(info2.Name, info2.Name));
				}
			}
			// Runs right after refilling, when no item is marked, so SelectedValue is the first
			// item's value. For example, turning digital on sets ThemeName to "Digital Blue" on
			// the web part immediately, before ApplyChanges.
			this.rootControl.ThemeName = this.ddTheme.SelectedValue;
			// Custom CSS applies only to the analog clock, so turning digital on disables the
			// option and hides the text area.
			this.cbCustomTheme.Enabled = !this.cbDigital.Checked;
			if (!this.cbCustomTheme.Enabled)
			{
				this.taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");
			}
		}

		private void cbThemeOfTheWeek_CheckedChanged(object sender, EventArgs e)
		{
			// Disabling the dropdown also makes ApplyChanges skip its theme update.
			this.ddTheme.Enabled = !this.cbThemeOfTheWeek.Checked;
		}

		private void cbWeather_CheckedChanged(object sender, EventArgs e)
		{
			// Weather mode disables all clock-theme options. The orientation list is then rebuilt
			// so Vertical 1 Line appears or disappears; clearing it resets the selection to
			// Horizontal.
			this.ddTheme.Enabled = !this.cbWeather.Checked;
			this.cbDigital.Enabled = !this.cbWeather.Checked;
			this.cbThemeOfTheWeek.Enabled = !this.cbWeather.Checked;
			this.cbShowSeconds.Enabled = !this.cbWeather.Checked;
			this.cbCustomTheme.Enabled = !this.cbWeather.Checked;
			this.FillDataDropDownAlign();
		}

		/// <summary>
		/// Adds an entry for the server's own location. The server IP is resolved to a place name,
		/// and that name is searched with the weather service to obtain a location code.
		/// </summary>
		private void lblAutoLocation_Click(object sender, EventArgs e)
		{
			IGeoLocation location = new GetLocationWrapper();
			string serverIp = location.GetServerIp();
			string locationByIp = location.GetLocationByIp(serverIp);
			// A lookup result containing "unknown" or "private address" shows an error, but the
			// method continues and still adds the entry.
			if (locationByIp.ToLowerInvariant().Contains("unknown") || locationByIp.ToLowerInvariant().Contains("private address"))
			{
				this.lbErrorAutoLocation.Visible = true;
				this.lbErrorAutoLocation.Text = string.Format("Cannot resolve your ip: {0}", serverIp);
			}
			MsnWeatherService service = new MsnWeatherService();
			List<WeatherLocation> weatherLocations = ((IWeatherService) service).GetWeatherLocations(locationByIp);
			// With no match the error label is shown and the entry is added with an empty location
			// code.
			if (weatherLocations.Count == 0)
			{
				this.lbErrorAutoLocation.Visible = true;
				this.lbErrorAutoLocation.Text = string.Format("Cannot find your location: {0}", locationByIp);
			}
			List<ClockAndWeatherItem> list = new List<ClockAndWeatherItem>();
			if (this.Source.Count != 0)
			{
				list = this.Source;
			}
			// Uses the first search result's code. The entry is marked as autolocation, so the
			// grid shows it as resolved text instead of an editable name.
			list.Add((weatherLocations.Count > 0) ? new ClockAndWeatherItem(locationByIp, weatherLocations[0].WeatherLocationCode, true) : new ClockAndWeatherItem(locationByIp, string.Empty, true));
			this.Source = list;
			this.FillDataInTableLocations();
		}

		/// <summary>
		/// Removes the location whose code matches the clicked link's locationCode attribute, then
		/// rebuilds the grid.
		/// </summary>
		private void lblDelete_OnClick(object sender, EventArgs args)
		{
			LinkButton button = sender as LinkButton;
			if (button != null)
			{
				LinkButton button2 = button;
				List<ClockAndWeatherItem> list = new List<ClockAndWeatherItem>();
				if (this.Source.Count != 0)
				{
					list = this.Source;
				}
				foreach (ClockAndWeatherItem item in list)
				{
					if (item.LocationCode == button2.Attributes["locationCode"])
					{
						// Returning right after Remove also stops the foreach, which would throw
						// if it enumerated the changed list again.
						list.Remove(item);
						this.Source = list;
						this.FillDataInTableLocations();
						return;
					}
				}
				// Reached when no entry carries the link's code, or when Source is empty and the
				// fresh empty list was searched.
				throw new Exception("Not Found for: " + button2.Attributes["locationCode"]);
			}
			throw new Exception("Not LinkButton");
		}

		/// <summary>
		/// Appends a line naming the failing method and the exception message to the web part's
		/// ErrorMessage and sets HasError. Entries are concatenated with no separator, so repeated
		/// failures accumulate in one string.
		/// </summary>
		private void ShowErrorMsg(Exception exception, string methodName)
		{
			ClockAndWeatherWebPart webPart = this.rootControl;
			webPart.ErrorMessage = string.Concat(new string[] { webPart.ErrorMessage, "ToolPart Error :: Method Name - ", methodName, " [MESSAGE] - ", exception.Message });
			if (!this.rootControl.HasError)
			{
				this.rootControl.HasError = true;
			}
		}
	}
}
