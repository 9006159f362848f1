/*
 * Provides the tool pane editor for the clock-and-weather web part. OnInit takes the selected web
 * part, and CreateChildControls builds four sections: location search, the location grid,
 * date/orientation options and theme options. It then copies the part's saved settings into those
 * controls. The location list lives in ViewState through _source, so add and delete clicks can
 * edit it and rebuild the grid across postbacks. ApplyChanges writes the controls and the grid's
 * checkbox states back to the part and calls Refresh. Exceptions in the lifecycle methods are
 * caught and appended to the part's error text.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.Caching;

namespace Prirador.ClockAndWeather.WebPart
{
    public class ClockAndWeatherToolPart : ToolPart
    {
        #region Variables
        /// <summary>
        /// Set in OnInit from the tool pane's selected web part. Every settings read, settings
        /// write and error report in this class goes through it.
        /// </summary>
        private ClockAndWeatherWebPart clockWeatherPart;
        
        /// <summary>
        /// Each item's value is the integer of a ClockAndWeatherDateAndTime member as a string, and
        /// that value is saved as the part's DateTimeFormat.
        /// </summary>
        private DropDownList ddlDateTimeFormat;

        private TextBox tbSearch;
        private Button btnSearch;
        /// <summary>
        /// Holds search results with location codes as values; the value "0" marks the placeholder
        /// entry.
        /// </summary>
        private DropDownList ddResult;
        private Button btnAdd;
        /// <summary>
        /// Rebuilt by BindGrid from _source each time; SaveData reads the checkbox states back out
        /// of its rows.
        /// </summary>
        private Table grdLocations;

        private CheckBox cbWeather;
        private DropDownList ddAlign;
        private CheckBox cbShowCountry;


        private DropDownList ddTheme;
        private CheckBox cbDigital;
        private CheckBox cbThemeOfTheWeek;
        private CheckBox cbShowSeconds;
        private CheckBox cbCustomTheme;
        /// <summary>
        /// A multiline box that is hidden with display:none instead of Visible=false, so it still
        /// renders and its text still posts back.
        /// </summary>
        private TextBox taCustomStyle;

        /// <summary>
        /// The working location list kept in ViewState between postbacks. The first read fills the
        /// key from the part's LocationList; later reads return whatever ViewState holds, so
        /// unsaved adds and deletes survive until ApplyChanges.
        /// </summary>
        private List<ClockAndWeatherItem> _source
        {
            get
            {
                // Only seeds when the key is absent, so a list stored by a handler is never
                // replaced by the part's saved list on later reads.
                if (ViewState["_source"] == null)
                    ViewState["_source"] = clockWeatherPart.LocationList;
                return (List<ClockAndWeatherItem>)ViewState["_source"];
            }
            set
            {
                ViewState["_source"] = value;
            }
        }

        #endregion
        /// <summary>
        /// The cast fails if the selected part is some other type; that exception is recorded
        /// through SetErrorMessage rather than thrown.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            try
            {
                //get the reference to the current web part
                clockWeatherPart = (ClockAndWeatherWebPart)ParentToolPane.SelectedWebPart;
            }
            catch (Exception ex)
            {
                SetErrorMessage(ex, "OnInit");
            }
        }

        /// <summary>
        /// The order matters: CreateThemeClock reads cbWeather, which CreateOthersSection creates,
        /// and RestoreToolPartData must run last because it sets values on controls from all four
        /// sections.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                CreateSearchSection();
                CreateGridSection();
                CreateOthersSection();
                CreateThemeClock();
                RestoreToolPartData();
            }
            catch (Exception ex)
            {
                SetErrorMessage(ex, "CreateChildControls");
            }
        }


        /// <summary>
        /// SaveData runs before base.ApplyChanges; if SaveData throws, the base call is skipped and
        /// the message is recorded.
        /// </summary>
        public override void ApplyChanges()
        {
            try
            {
                SaveData();
                base.ApplyChanges();
            }
            catch (Exception ex)
            {
                SetErrorMessage(ex, "ApplyChanges");
            }

        }

        /// <summary>
        /// Builds a two-row table: a search box with its Search button, then the result dropdown
        /// with its Add button.
        /// </summary>
        private void CreateSearchSection()
        {
            HtmlGenericControl divS = new HtmlGenericControl("div");
            divS.Attributes.Add("class", "cawBlockPart");
            divS.ID = "divSearch";

            HtmlTable tbl = new HtmlTable();
            Label lblSearch = new Label();
            lblSearch.ID = "lblSearch";
            lblSearch.Text = "Search weather location:";

            HtmlTableRow row1 = new HtmlTableRow();
            HtmlTableCell cell1 = new HtmlTableCell();
            cell1.Width = "100%";
            HtmlTableCell cell2 = new HtmlTableCell();

            tbSearch = new TextBox();
            tbSearch.ID = "tbSearch";
            btnSearch = new Button();
            btnSearch.ID = "btnSearch";
            btnSearch.Text = "Search";
            btnSearch.Click += new EventHandler(btnSearch_Click);
            cell1.Controls.Add(tbSearch);
            cell2.Controls.Add(btnSearch);

            row1.Cells.Add(cell1);
            row1.Cells.Add(cell2);

            tbl.Rows.Add(row1);

            HtmlTableRow row2 = new HtmlTableRow();

            HtmlTableCell cell3 = new HtmlTableCell();
            cell3.Width = "100%";
            HtmlTableCell cell4 = new HtmlTableCell();

            ddResult = new DropDownList();
            ddResult.ID = "ddResult";
            // "0" is the no-selection marker that btnAdd_Click checks for; btnSearch_Click
            // replaces this item when a search finds matches.
            ddResult.Items.Add(new ListItem("None", "0"));
            btnAdd = new Button();
            btnAdd.ID = "btnAdd";
            btnAdd.Text = "Add";
            btnAdd.Click += new EventHandler(btnAdd_Click);
            cell3.Controls.Add(ddResult);
            cell4.Controls.Add(btnAdd);

            row2.Cells.Add(cell3);
            row2.Cells.Add(cell4);

            tbl.Rows.Add(row2);

            divS.Controls.Add(lblSearch);
            divS.Controls.Add(tbl);
            this.Controls.Add(divS);
        }

        /// <summary>
        /// Fills the grid right away from _source, which reads the part's LocationList on first
        /// use, so clockWeatherPart must already be set.
        /// </summary>
        private void CreateGridSection()
        {
            HtmlGenericControl divL = new HtmlGenericControl("div");
            divL.Attributes.Add("class", "cawBlockPart");

            grdLocations = new Table();
            grdLocations.ID = "grdLocations";

            divL.Controls.Add(grdLocations);

            BindGrid();

            this.Controls.Add(divL);
        }

        /// <summary>
        /// Builds the date/time format list, the orientation choice and the weather and country
        /// checkboxes.
        /// </summary>
        private void CreateOthersSection()
        {
            HtmlGenericControl divO = new HtmlGenericControl("div");
            divO.ID = "divOther";
            divO.Attributes.Add("class", "cawBlockPart");
            HtmlTable tbl = new HtmlTable();
            tbl.ID = "tbl";
            HtmlTableRow row1 = new HtmlTableRow();
            HtmlTableCell cell1 = new HtmlTableCell();
            cell1.ColSpan = 2;
            Label lbl1 = new Label();
            lbl1.ID = "lblDateAndTime";
            lbl1.Text = "Date and Time Formats:";


            cell1.Controls.Add(lbl1);

            row1.Cells.Add(cell1);

            tbl.Rows.Add(row1);

            HtmlTableRow row2 = new HtmlTableRow();
            HtmlTableCell cell2 = new HtmlTableCell();
            cell2.ColSpan = 2;
            ddlDateTimeFormat = new DropDownList();
            ddlDateTimeFormat.ID = "ddlDateTimeFormat";
            // Needs clockWeatherPart, since every item's text is produced by the part's
            // LocalizeDateAndTime.
            PopulateDateTimeFormatDropDown();


            cell2.Controls.Add(ddlDateTimeFormat);

            row2.Cells.Add(cell2);

            tbl.Rows.Add(row2);

            HtmlTableRow row3 = new HtmlTableRow();
            HtmlTableCell cell3 = new HtmlTableCell();
            HtmlTableCell cell4 = new HtmlTableCell();
            HtmlGenericControl lbl2 = new HtmlGenericControl("div");
            lbl2.ID = "lblAlign";
            lbl2.InnerText = "Orientation: ";
            ddAlign = new DropDownList();
            ddAlign.ID = "ddAlign";
            ddAlign.Items.Clear();
            // Item values are enum names so SaveData can Enum.Parse them and RestoreToolPartData
            // can match them against Align.ToString().
            ddAlign.Items.Add(new ListItem(ClockAndWeatherAlign.Horizontal.ToString(), ClockAndWeatherAlign.Horizontal.ToString()));
            ddAlign.Items.Add(new ListItem(ClockAndWeatherAlign.Vertical.ToString(), ClockAndWeatherAlign.Vertical.ToString()));


            cell3.Controls.Add(lbl2);

            cell4.Controls.Add(ddAlign);

            row3.Cells.Add(cell3);
            row3.Cells.Add(cell4);

            tbl.Rows.Add(row3);

            HtmlTableRow row4 = new HtmlTableRow();
            HtmlTableCell cell5 = new HtmlTableCell();
            cell5.ColSpan = 2;
            cbWeather = new CheckBox();
            cbWeather.ID = "cbWeather";
            cbWeather.Text = "Show Weather";
            // Posts back at once so cbWeather_CheckedChanged can enable or disable the theme
            // controls on the server.
            cbWeather.AutoPostBack = true;
            cbWeather.CheckedChanged += new EventHandler(cbWeather_CheckedChanged);

            cell5.Controls.Add(cbWeather);

            row4.Cells.Add(cell5);

            tbl.Rows.Add(row4);

            HtmlTableRow row5 = new HtmlTableRow();
            HtmlTableCell cell6 = new HtmlTableCell();
            cell6.ColSpan = 2;
            cbShowCountry = new CheckBox();
            cbShowCountry.ID = "cbShowCountry";
            cbShowCountry.Text = "Show Country/Province";

            cell6.Controls.Add(cbShowCountry);

            row5.Cells.Add(cell6);

            tbl.Rows.Add(row5);


            divO.Controls.Add(tbl);
            this.Controls.Add(divO);
        }

        /// <summary>
        /// Builds the theme dropdown, the digital, theme-of-the-week, seconds and custom-theme
        /// checkboxes, and the custom style box.
        /// </summary>
        private void CreateThemeClock()
        {
            HtmlGenericControl divT = new HtmlGenericControl("div");
            divT.ID = "divTheme";
            divT.Attributes.Add("class", "cawBlockPart");

            HtmlTable tbl = new HtmlTable();


            HtmlTableRow row1 = new HtmlTableRow();
            HtmlTableCell cell1 = new HtmlTableCell();
            HtmlTableCell cell2 = new HtmlTableCell();
            Label lbl1 = new Label();
            lbl1.Text = "Select theme:";

            cell1.Controls.Add(lbl1);


            ddTheme = new DropDownList();
            ddTheme.ID = "ddTheme";
            // Left empty here; RestoreToolPartData or cbDigital_CheckedChanged fills it with
            // analog or digital theme names.
            ddTheme.Items.Clear();

            cell2.Controls.Add(ddTheme);

            row1.Cells.Add(cell1);
            row1.Cells.Add(cell2);

            tbl.Rows.Add(row1);

            HtmlTableRow row2 = new HtmlTableRow();
            HtmlTableCell cell3 = new HtmlTableCell();
            cell3.ColSpan = 2;
            cbDigital = new CheckBox();
            cbDigital.ID = "cbDigital";
            cbDigital.Text = "Digital clock";
            cbDigital.CheckedChanged += new EventHandler(cbDigital_CheckedChanged);
            cbDigital.AutoPostBack = true;
            // cbWeather was only just created, so it is still unchecked and this evaluates to
            // true; RestoreToolPartData recomputes ddTheme, cbShowSeconds and cbCustomTheme from
            // the saved mode, but not cbDigital.
            cbDigital.Enabled = !cbWeather.Checked;

            cell3.Controls.Add(cbDigital);

            row2.Cells.Add(cell3);

            tbl.Rows.Add(row2);

            HtmlTableRow row3 = new HtmlTableRow();
            HtmlTableCell cell4 = new HtmlTableCell();
            cell4.ColSpan = 2;
            cbThemeOfTheWeek = new CheckBox();
            cbThemeOfTheWeek.ID = "cbThemeOfTheWeek";
            cbThemeOfTheWeek.Text = "Choose Theme of the Week";
            cbThemeOfTheWeek.AutoPostBack = true;
            cbThemeOfTheWeek.CheckedChanged += new EventHandler(cbThemeOfTheWeek_CheckedChanged);
            // This flag decides more than display: SaveData applies a theme's CSS classes only
            // while ddTheme is enabled.
            ddTheme.Enabled = !cbWeather.Checked && !cbThemeOfTheWeek.Checked;


            cell4.Controls.Add(cbThemeOfTheWeek);

            row3.Cells.Add(cell4);

            tbl.Rows.Add(row3);



            HtmlTableRow row4 = new HtmlTableRow();
            HtmlTableCell cell5 = new HtmlTableCell();
            cell5.ColSpan = 2;
            cbShowSeconds = new CheckBox();
            cbShowSeconds.ID = "cbShowSeconds";
            cbShowSeconds.Text = "Show seconds for digital clock";
            // Seconds can only be chosen when the digital clock is both checked and enabled.
            cbShowSeconds.Enabled = cbDigital.Checked && cbDigital.Enabled;

            cell5.Controls.Add(cbShowSeconds);

            row4.Cells.Add(cell5);

            tbl.Rows.Add(row4);


            HtmlTableRow row6 = new HtmlTableRow();
            HtmlTableCell cell7 = new HtmlTableCell();
            cell7.ColSpan = 2;
            cbCustomTheme = new CheckBox();
            cbCustomTheme.ID = "cbCustomTheme";
            cbCustomTheme.Text = "Custom Theme";
            cbCustomTheme.Enabled = !cbWeather.Checked;
            cbCustomTheme.AutoPostBack = true;
            cbCustomTheme.CheckedChanged += new EventHandler(cbCustomTheme_CheckedChanged);

            cell7.Controls.Add(cbCustomTheme);

            row6.Cells.Add(cell7);

            tbl.Rows.Add(row6);

            HtmlTableRow row7 = new HtmlTableRow();
            HtmlTableCell cell8 = new HtmlTableCell();
            cell8.ColSpan = 2;
            taCustomStyle = new TextBox();
            taCustomStyle.ID = "taCustomStyle";
            taCustomStyle.TextMode = TextBoxMode.MultiLine;
            taCustomStyle.Columns = 22;
            taCustomStyle.Rows = 5;
            // Hidden at first; cbCustomTheme_CheckedChanged and RestoreToolPartData show it by
            // removing this style.
            taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");

            cell8.Controls.Add(taCustomStyle);

            row7.Cells.Add(cell8);

            tbl.Rows.Add(row7);

            divT.Controls.Add(tbl);
            this.Controls.Add(divT);
        }

        /// <summary>
        /// Lists the fixed analog themes. Each Name is both the dropdown text and its value, and
        /// SaveData finds the CSS classes by matching that name.
        /// </summary>
        private List<ThemeInfo> GenerateThemeCollection()
        {
            List<ThemeInfo> list = new List<ThemeInfo>();
            list.Add(new ThemeInfo("Classic Blue", "theme1Container", "theme1Hour", "theme1Min", "theme1Sec"));
            list.Add(new ThemeInfo("Classic Green", "theme2Container", "theme2Hour", "theme2Min", "theme2Sec"));
            list.Add(new ThemeInfo("Classic Red", "theme3Container", "theme3Hour", "theme3Min", "theme3Sec"));
            return list;
        }

        /// <summary>
        /// Lists the fixed digital themes, matched by name the same way; each has only a container
        /// class and a text class.
        /// </summary>
        private List<ThemeDigitalInfo> GenerateDigitalThemeCollection()
        {
            List<ThemeDigitalInfo> list = new List<ThemeDigitalInfo>();
            list.Add(new ThemeDigitalInfo("Digital Blue", "themeDigital1Container", "themeDigital1Text"));
            list.Add(new ThemeDigitalInfo("Digital Green", "themeDigital2Container", "themeDigital2Text"));
            list.Add(new ThemeDigitalInfo("Digital Red", "themeDigital3Container", "themeDigital3Text"));
            return list;
        }

        /// <summary>
        /// Each item's text is the current time formatted by the part with a .NET format string, so
        /// the list shows a live preview of every format. The standard specifiers run from short
        /// date "d" to long time "T", and the three custom patterns use "h:mm tt" for a 12-hour
        /// clock with an AM/PM marker.
        /// </summary>
        private void PopulateDateTimeFormatDropDown()
        {
            DateTime dt = DateTime.Now;

            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "d"), ((int)ClockAndWeatherDateAndTime.ShortDate).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "D"), ((int)ClockAndWeatherDateAndTime.LongDate).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "f"), ((int)ClockAndWeatherDateAndTime.LongDateShortTime).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "F"), ((int)ClockAndWeatherDateAndTime.FullDateTime).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "g"), ((int)ClockAndWeatherDateAndTime.ShortDateShortTime).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "G"), ((int)ClockAndWeatherDateAndTime.ShortDateLongTime).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "t"), ((int)ClockAndWeatherDateAndTime.ShortTime).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "T"), ((int)ClockAndWeatherDateAndTime.LongTime).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "dd/MM/yy h:mm tt"), ((int)ClockAndWeatherDateAndTime.Custom1).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "MM/dd/yy h:mm tt"), ((int)ClockAndWeatherDateAndTime.Custom2).ToString()));
            ddlDateTimeFormat.Items.Add(new ListItem(clockWeatherPart.LocalizeDateAndTime(dt, "ddd, MMM. d, yy h:mm tt"), ((int)ClockAndWeatherDateAndTime.Custom3).ToString()));
        }

        /// <summary>
        /// Clears and rebuilds the grid. It adds a header row (C, F, Name, blank), a placeholder
        /// row, and one row per _source item with a Celsius checkbox, a Fahrenheit checkbox, the
        /// name and a Delete link. SaveData relies on this cell order and on rows following _source
        /// order.
        /// </summary>
        private void BindGrid()
        {
            grdLocations.Rows.Clear();
            grdLocations.Style.Add(HtmlTextWriterStyle.Width, "230px");

            TableRow head = new TableRow();
            head.ID = "header";
            TableCell cellC = new TableCell();
            TableCell cellF = new TableCell();
            TableCell cell1 = new TableCell();
            TableCell cell2 = new TableCell();

            cellC.ID = "cellC";
            cellF.ID = "cellF";
            cell1.ID = "cellValue";

            cellC.Text = "C";
            cellF.Text = "F";
            cell1.Text = "Name";

            head.CssClass = "cawHeader";
            head.Cells.Add(cellC);
            head.Cells.Add(cellF);
            head.Cells.Add(cell1);
            head.Cells.Add(cell2);
            grdLocations.Rows.Add(head);

            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            cell.ColumnSpan = 3;
            cell.Text = "No location selected";
            row.Cells.Add(cell);

            grdLocations.Rows.Add(row);

            // The placeholder row is still added when locations exist, but it only renders when
            // the list is empty.
            row.Visible = (_source.Count == 0);

            foreach (ClockAndWeatherItem item in _source)
            {
                TableRow r2 = new TableRow();
                r2.CssClass = "cawRow";
                TableCell cc = new TableCell();
                CheckBox ccheck = new CheckBox();
                // Child IDs are built from the location code with colons removed; a code like
                // "ab:12" gives "cbCelsius_ab12". btnAdd_Click rejects duplicate codes, which
                // keeps these IDs distinct.
                ccheck.ID = string.Format("cbCelsius_{0}", item.LocationCode.Replace(":", ""));
                ccheck.Checked = item.IsCelsius;
                cc.Controls.Add(ccheck);
                // Added through Controls rather than Cells, but a TableRow's Cells collection uses
                // the same child list, so SaveData's Cells[0] and Cells[1] find these cells.
                r2.Controls.Add(cc);

                TableCell cs = new TableCell();
                CheckBox scheck = new CheckBox();
                scheck.ID = string.Format("cbFahrenheit_{0}", item.LocationCode.Replace(":", ""));
                scheck.Checked = item.IsFahrenheit;
                cs.Controls.Add(scheck);
                r2.Controls.Add(cs);

                TableCell c1 = new TableCell();
                c1.Text = item.LocationName;
                r2.Cells.Add(c1);

                LinkButton lblButton = new LinkButton();
                lblButton.Text = "Delete";
                lblButton.ID = string.Format("lblDelete_{0}", item.LocationCode.Replace(":", ""));
                // The browser confirm runs first; returning false cancels the postback, so the
                // server handler never fires.
                lblButton.OnClientClick = "return confirm('Delete?');";
                // The unmodified code is kept as an attribute because the ID drops colons;
                // lblDelete_Click matches on this attribute.
                lblButton.Attributes.Add("locationCode", item.LocationCode);
                lblButton.Click += new EventHandler(lblDelete_Click);
                TableCell c2 = new TableCell();
                c2.Controls.Add(lblButton);
                r2.Cells.Add(c2);

                grdLocations.Rows.Add(r2);
            }
        }

        /// <summary>
        /// Only toggles the style box's visibility; whether a custom theme is used is read from the
        /// checkbox in SaveData.
        /// </summary>
        private void cbCustomTheme_CheckedChanged(object sender, EventArgs e)
        {
            if (cbCustomTheme.Checked)
                taCustomStyle.Style.Remove(HtmlTextWriterStyle.Display);
            else
                taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");
        }

        /// <summary>
        /// Refills the theme list for the new clock type and writes the first theme's name to the
        /// part right away. The dropdown falls back to its first item when none is selected, so
        /// switching to digital sets ThemeName to "Digital Blue".
        /// </summary>
        private void cbDigital_CheckedChanged(object sender, EventArgs e)
        {
            ddTheme.Items.Clear();
            if (cbDigital.Checked)
            {
                foreach (ThemeDigitalInfo theme in GenerateDigitalThemeCollection())
                    ddTheme.Items.Add(new ListItem(theme.Name, theme.Name));
            }
            else
            {
                foreach (ThemeInfo theme in GenerateThemeCollection())
                    ddTheme.Items.Add(new ListItem(theme.Name, theme.Name));
            }
            clockWeatherPart.ThemeName = ddTheme.SelectedValue;

            // Custom themes are offered only for the analog clock, so turning digital on disables
            // the option and hides the style box.
            cbCustomTheme.Enabled = !cbDigital.Checked;
            if (!cbCustomTheme.Enabled)
                taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");
        }

        /// <summary>
        /// Only the theme dropdown depends on this box. With it checked, SaveData skips the CSS
        /// lookup and keeps the part's previous classes.
        /// </summary>
        private void cbThemeOfTheWeek_CheckedChanged(object sender, EventArgs e)
        {
            ddTheme.Enabled = !cbThemeOfTheWeek.Checked;
        }

        /// <summary>
        /// Weather mode disables every theme control. Unchecking it enables all of them again,
        /// including cbShowSeconds whatever the digital box's state.
        /// </summary>
        private void cbWeather_CheckedChanged(object sender, EventArgs e)
        {
            ddTheme.Enabled = !cbWeather.Checked;
            cbDigital.Enabled = !cbWeather.Checked;
            cbThemeOfTheWeek.Enabled = !cbWeather.Checked;
            cbShowSeconds.Enabled = !cbWeather.Checked;
            cbCustomTheme.Enabled = !cbWeather.Checked;
        }

        /// <summary>
        /// Removes the location whose code matches the clicked link's attribute, stores the list
        /// back in ViewState and rebuilds the grid.
        /// </summary>
        private void lblDelete_Click(object sender, EventArgs e)
        {
            if (sender is LinkButton)
            {
                LinkButton lbTemp = (LinkButton)sender;

                List<ClockAndWeatherItem> temp = new List<ClockAndWeatherItem>();
                if (_source.Count > 0)
                {
                    // When the list has items, temp is the same list object as _source, so the
                    // removal edits the ViewState list directly.
                    temp = _source;
                }
                foreach (ClockAndWeatherItem item in temp)
                {
                    if (item.LocationCode == lbTemp.Attributes["locationCode"])
                    {
                        // Returning right after Remove is required: continuing the foreach over a
                        // changed List would throw on the next step.
                        temp.Remove(item);
                        _source = temp;
                        BindGrid();
                        return;
                    }
                }
                // Reached when no item has the code, which includes an empty list, since temp is
                // then a fresh empty list.
                throw new Exception("Not Found for: " + lbTemp.Attributes["locationCode"]);
            }
            else
                throw new Exception("Not LinkButton");
        }


        /// <summary>
        /// Queries the weather service with the raw search text. Only a non-empty result replaces
        /// the dropdown items; a null or empty result leaves the earlier ones in place.
        /// </summary>
        private void btnSearch_Click(object sender, EventArgs e)
        {
            IWeatherService ws = new MsnWeatherService();

            List<WeatherLocation> temp = ws.GetWeatherLocations(tbSearch.Text);
            if (temp != null && temp.Count > 0)
            {
                ddResult.Items.Clear();
                // Puts the "0" marker back at the top so btnAdd_Click ignores the placeholder
                // choice.
                ddResult.Items.Add(new ListItem("Please select", "0"));
                foreach (WeatherLocation item in temp)
                {
                    ddResult.Items.Add(new ListItem(item.WeatherLoctaionFullName, item.WeatherLocationCode));
                }
            }
        }

        /// <summary>
        /// Adds the chosen search result to the working list unless the placeholder is selected or
        /// the code is already listed, then rebuilds the grid.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (ddResult.SelectedValue != "0")
            {
                List<ClockAndWeatherItem> temp = new List<ClockAndWeatherItem>();
                if (_source.Count > 0)
                {
                    temp = _source;
                }
                foreach (ClockAndWeatherItem item in temp)
                {
                    // A duplicate is dropped silently, which keeps the control IDs in BindGrid
                    // unique.
                    if (item.LocationCode == ddResult.SelectedValue)
                        return;
                }
                // The display name is the dropdown text and the code is its value.
                temp.Add(new ClockAndWeatherItem(ddResult.SelectedItem.Text, ddResult.SelectedValue));
                _source = temp;
                BindGrid();
            }
        }

        /// <summary>
        /// Copies every control value onto the web part, then the Celsius/Fahrenheit checkbox
        /// states from the grid, then the theme's CSS classes, and finally calls Refresh.
        /// </summary>
        private void SaveData()
        {
            string code = string.Empty;
            string name = string.Empty;
            clockWeatherPart.DateTimeFormat = ddlDateTimeFormat.SelectedValue;
            // Works because ddAlign's values are the exact enum names.
            clockWeatherPart.Align = (ClockAndWeatherAlign)Enum.Parse(typeof(ClockAndWeatherAlign), ddAlign.SelectedValue);


            if (cbWeather.Checked)
                clockWeatherPart.Mode = ClockAndWeatherMode.Weather;
            else
                clockWeatherPart.Mode = ClockAndWeatherMode.Clock;

            clockWeatherPart.ShowCountry = cbShowCountry.Checked;
            clockWeatherPart.DigitalMode = cbDigital.Checked;
            clockWeatherPart.ThemeOfTheWeek = cbThemeOfTheWeek.Checked;
            clockWeatherPart.ShowSeconds = cbShowSeconds.Checked;
            clockWeatherPart.CustomTheme = cbCustomTheme.Checked;
            // The style text is only overwritten while the custom theme is checked, so unchecking
            // it leaves the previously saved text on the part.
            if (cbCustomTheme.Checked)
                clockWeatherPart.CustomThemeValue = taCustomStyle.Text;

            // i indexes _source in step with the grid's "cawRow" rows. The header and placeholder
            // rows lack that class and are skipped, so with two locations the rows header,
            // placeholder, first, second map to indexes 0 and 1.
            int i = 0;
            foreach (TableRow row in grdLocations.Rows)
            {
                if (row.CssClass == "cawRow")
                {
                    foreach (Control c in row.Cells[0].Controls)
                    {
                        if (c is CheckBox)
                        {
                            _source[i].IsCelsius = ((CheckBox)c).Checked;
                        }
                    }
                    foreach (Control c in row.Cells[1].Controls)
                    {
                        if (c is CheckBox)
                        {
                            _source[i].IsFahrenheit = ((CheckBox)c).Checked;
                        }
                    }
                    i++;
                }
            }

            // Saves the working list, including the checkbox changes just copied in, back to the
            // part.
            clockWeatherPart.LocationList = _source;

            // When the dropdown is disabled (weather mode or theme of the week), the part keeps
            // its previous CSS classes and theme name.
            if (ddTheme.Enabled)
            {
                if (!cbDigital.Checked)
                {
                    foreach (ThemeInfo theme in GenerateThemeCollection())
                    {
                        // If no theme name matches, none of the CSS properties change.
                        if (theme.Name == ddTheme.SelectedValue)
                        {
                            clockWeatherPart.CssClassContainer = theme.CssClassContainer;
                            clockWeatherPart.CssClassHours = theme.CssClassHours;
                            clockWeatherPart.CssClassMinutes = theme.CssClassMinutes;
                            clockWeatherPart.CssClassSeconds = theme.CssClassSeconds;
                            clockWeatherPart.ThemeName = theme.Name;
                        }
                    }
                }
                else
                {
                    foreach (ThemeDigitalInfo theme in GenerateDigitalThemeCollection())
                    {
                        if (theme.Name == ddTheme.SelectedValue)
                        {
                            clockWeatherPart.CssClassDigitalContainer = theme.CssClassContainer;
                            clockWeatherPart.CssClassDigitalText = theme.CssClassText;
                            clockWeatherPart.ThemeName = theme.Name;
                        }
                    }
                }
            }
            // Runs after every property above is set, so the part refreshes with the full new
            // configuration.
            clockWeatherPart.Refresh();
        }

        /// <summary>
        /// Copies the part's saved settings into the controls. Checkboxes are set before the
        /// enabled flags that depend on them, and the theme list is filled only after cbDigital is
        /// restored.
        /// </summary>
        private void RestoreToolPartData()
        {
            // Rebuilds the grid a second time; CreateGridSection already bound it, and _source now
            // holds whatever ViewState had.
            BindGrid();
            cbDigital.Checked = clockWeatherPart.DigitalMode;
            cbWeather.Checked = (ClockAndWeatherMode.Weather == clockWeatherPart.Mode);
            cbShowCountry.Checked = clockWeatherPart.ShowCountry;
            // This overrides the rule set in CreateThemeClock and looks only at weather mode, not
            // at ThemeOfTheWeek.
            ddTheme.Enabled = !cbWeather.Checked;
            cbThemeOfTheWeek.Checked = clockWeatherPart.ThemeOfTheWeek;

            cbShowSeconds.Checked = clockWeatherPart.ShowSeconds;
            cbShowSeconds.Enabled = cbDigital.Checked && cbDigital.Enabled;
            cbCustomTheme.Checked = clockWeatherPart.CustomTheme;
            cbCustomTheme.Enabled = !cbWeather.Checked;
            taCustomStyle.Text = clockWeatherPart.CustomThemeValue;
            // The style box is shown only when the custom theme is both allowed (not weather mode)
            // and checked.
            if (cbCustomTheme.Enabled && cbCustomTheme.Checked)
                taCustomStyle.Style.Remove(HtmlTextWriterStyle.Display);
            else
                taCustomStyle.Style.Add(HtmlTextWriterStyle.Display, "none");

            // Selects the item whose value equals the saved format. If none matches, nothing is
            // selected and the list shows its first item.
            foreach (ListItem item in ddlDateTimeFormat.Items)
            {
                item.Selected = item.Value == clockWeatherPart.DateTimeFormat;
            }

            foreach (ListItem item in ddAlign.Items)
            {
                item.Selected = item.Value == clockWeatherPart.Align.ToString();
            }

            // ddTheme is still empty here, since CreateThemeClock cleared it, so adding without
            // clearing gives a single list.
            if (cbDigital.Checked)
            {
                foreach (ThemeDigitalInfo theme in GenerateDigitalThemeCollection())
                    ddTheme.Items.Add(new ListItem(theme.Name, theme.Name));
            }
            else
            {
                foreach (ThemeInfo theme in GenerateThemeCollection())
                    ddTheme.Items.Add(new ListItem(theme.Name, theme.Name));
            }

            // Selects the saved theme by name; a name from the other clock type matches nothing.
            foreach (ListItem item in ddTheme.Items)
            {
                item.Selected = item.Value == clockWeatherPart.ThemeName;
            }


        }

        /// <summary>
        /// Appends the method name and message directly after any earlier error text, with no
        /// separator, and sets isError so the part knows an error occurred.
        /// </summary>
        private void SetErrorMessage(Exception ex, string methodName)
        {
            //Concat all the error messages
            clockWeatherPart.errMessage = clockWeatherPart.errMessage + "ToolPart Error :: Method Name - " + methodName + " [MESSAGE] - " + ex.Message;

            if (!clockWeatherPart.isError)
            {
                clockWeatherPart.isError = true;
            }
        }
    }
}
