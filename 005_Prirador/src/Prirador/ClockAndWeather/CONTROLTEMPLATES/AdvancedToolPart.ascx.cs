/*
 * Edits a clock-and-weather web part's settings through a user control and keeps each setting in
 * ViewState so it survives postbacks. On the first load, OnLoad copies every value from
 * ClockWebPart into ViewState and the child controls, then fills the forecast list. On every load
 * it applies the license check and wires the change handlers. OnPreRender reads the color pickers
 * and check boxes back into ViewState, so the properties hold what the page last showed. The hour
 * and minute properties read their text boxes directly, and ImageHeight tries its box first, so
 * callers read them after the posted values have been loaded.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace Prirador.ClockAndWeather.CONTROLTEMPLATES
{
    public class AdvancedToolpartControl : System.Web.UI.UserControl
	{
	    /// <summary>
	    /// True until OnLoad has finished once. The flag is stored as a bool and read back through
	    /// its "True"/"False" text, so later postbacks skip the copy from the web part.
	    /// </summary>
	    public bool IsFirstLoad
	    {
	        get { return ViewState["_IsFirstLoad"] == null ? true : Convert.ToBoolean(ViewState["_IsFirstLoad"].ToString(), CultureInfo.InvariantCulture); }
	        set { ViewState["_IsFirstLoad"] = value; }
	    }

	    public string BackgroundColor
		{
			get { return ViewState["BackgroundColor"]!=null? ViewState["BackgroundColor"].ToString(): string.Empty; }
			set { ViewState["BackgroundColor"] = value; }
		}
		public string TextColor
		{
			get { return ViewState["TextColor"] != null ? ViewState["TextColor"].ToString() : string.Empty; }
			set { ViewState["TextColor"] = value; }
		}
		public string NonWorkingBGColor
		{
			get { return ViewState["NonWorkingBGColor"] != null ? ViewState["NonWorkingBGColor"].ToString() : string.Empty; }
			set { ViewState["NonWorkingBGColor"] = value; }
		}

		/// <summary>
		/// Holds one of the item values that OnLoad adds to the forecast list, or "Day1" while
		/// nothing is stored.
		/// </summary>
		public string Forecast
		{
            get { return ViewState["Forecast"] != null ? ViewState["Forecast"].ToString() : "Day1"; }
            set { ViewState["Forecast"] = value; }
		}

		public int ImageHeight
		{
            // Reads the height text box. When its text is not an integer, falls back to the stored
            // value, or 64 when nothing is stored. A stored value that is not an integer makes
            // Convert.ToInt32 throw here.
            get
            {
                int height;
                if (tbImageHeight != null && int.TryParse(tbImageHeight.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out height))
                {
                    return height;
                }
                return ViewState["ImageHeight"] != null ? Convert.ToInt32(ViewState["ImageHeight"].ToString(), CultureInfo.InvariantCulture) : 64;
            }
            // The stored value matters only when the text box is missing or its text is not an
            // integer, because the getter checks the box first.
            set { ViewState["ImageHeight"] = value; }
		}

        /// <summary>
        /// Parses the start-minute box and clamps it to 0..59, so "75" gives 59 and "-4" gives 0.
        /// Text that does not parse as an integer, such as "ab", gives 0.
        /// </summary>
        public int StartMin
        {
            get
            {
                try
                {
                    var result = Convert.ToInt32(tbPickerStartMin.Text, CultureInfo.InvariantCulture);
                    if (result < 0)
                    {
                        result = 0;
                    }
                    if (result > 59)
                    {
                        result = 59;
                    }
                    return result;
                }
                catch (Exception)
                {
                    return 0;
                }
            }

        }

        /// <summary>
        /// Same parsing and clamping as StartMin, applied to the end-minute box.
        /// </summary>
        public int EndMin
        {
            get
            {
                try
                {
                    var result = Convert.ToInt32(tbPickerEndMin.Text, CultureInfo.InvariantCulture);
                    if (result < 0)
                    {
                        result = 0;
                    }
                    if (result > 59)
                    {
                        result = 59;
                    }
                    return result;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Clamps the end-hour box to 0..23, so "24" gives 23. Unparsable text gives 0.
        /// </summary>
        public int EndHour
        {
            get
            {
                try
                {
                    var result = Convert.ToInt32(tbPickerEndHour.Text, CultureInfo.InvariantCulture);
                    if (result < 0)
                    {
                        result = 0;
                    }
                    if (result > 23)
                    {
                        result = 23;
                    }
                    return result;
                }
                catch (Exception)
                {
                    return 0;
                }
            }

        }

        /// <summary>
        /// Set from the web part on the first load and from cbEnableBackground after that; false
        /// until set.
        /// </summary>
        public bool EnableNonWorking
        {
            get { return ViewState["EnableNonWorking"] != null ? (bool)ViewState["EnableNonWorking"] : false; }
            set { ViewState["EnableNonWorking"] = value; }
        }

        // Joined from 006's AdvancedToolpartTemplate.
        public bool AddJQuery
        {
            // Unlike the other flags, this one reads as true while nothing is stored.
            get { return ViewState["AddJQuery"] == null || (bool)ViewState["AddJQuery"]; }
            set { ViewState["AddJQuery"] = value; }
        }

        /// <summary>
        /// Same rule as EndHour, for the start-hour box: "7" gives 7 and "30" gives 23.
        /// </summary>
        public int StartHour
        {
            get
            {
                try
                {
                    var result = Convert.ToInt32(tbPickerStartHour.Text, CultureInfo.InvariantCulture);
                    if (result < 0)
                    {
                        result = 0;
                    }
                    if (result > 23)
                    {
                        result = 23;
                    }
                    return result;
                }
                catch (Exception)
                {
                    return 0;
                }
            }

        }
		protected override void OnLoad(EventArgs e)
		{
            // The child controls must exist before the first-load block writes to the text boxes
            // and pickers.
            EnsureChildControls();
			base.OnLoad(e);

            // ClockWebPart must be assigned before this point, because the first-load block reads
            // all its defaults from it.
            if(IsFirstLoad)
            {
                TextColor = ClockWebPart.ColorText;
                BackgroundColor = ClockWebPart.ColorBackground;
                NonWorkingBGColor = ClockWebPart.ColorNonWorkingBG;
                Forecast = ClockWebPart.Forecast;
                ImageHeight = ClockWebPart.ImageHeight;
                tbPickerStartHour.Text = ClockWebPart.WorkDayStart.Hours.ToString(CultureInfo.InvariantCulture);
                // Minutes are padded to two digits, so 5 is shown as "05". The minute getters
                // parse this back to 5.
                tbPickerStartMin.Text = ClockWebPart.WorkDayStart.Minutes.ToString("00");
                tbPickerEndHour.Text = ClockWebPart.WorkDayEnd.Hours.ToString(CultureInfo.InvariantCulture);
                tbPickerEndMin.Text = ClockWebPart.WorkDayEnd.Minutes.ToString("00");
                tbImageHeight.Text = ClockWebPart.ImageHeight.ToString(CultureInfo.InvariantCulture);
                EnableNonWorking = ClockWebPart.EnableNonWorking;
                ((ColorPicker)selectColorText).SetColorFields(WebPart.WebPartHelpers.RgbToArgb(TextColor));
                ((ColorPicker)selectColorBackground).SetColorFields(WebPart.WebPartHelpers.RgbToArgb(BackgroundColor));
                ((ColorPicker)selectColorNonWorking).SetColorFields(WebPart.WebPartHelpers.RgbToArgb(NonWorkingBGColor));
                ((ColorPicker)selectColorNonWorking).IsEnabled = EnableNonWorking;
                cbEnableBackground.Checked = EnableNonWorking;
                cbAddJQuery.Checked = ClockWebPart.AddJQuery;
                // The items are added only once; on postbacks the DropDownList restores them from
                // its own view state, so adding them again would duplicate them.
                ddForecast.Items.Add(new ListItem("One day", "Day1"));
                ddForecast.Items.Add(new ListItem("Three-days", "Day3"));
                ddForecast.Items.Add(new ListItem("Five-days", "Day5"));

                // Selects the item whose value equals the stored Forecast. A value that matches no
                // item leaves nothing selected.
                foreach (ListItem item in ddForecast.Items)
                {
                    item.Selected = Forecast == item.Value;
                }
            }

            // Runs on every load, so the controls stay disabled and the panel stays hidden on
            // postbacks too.
            var isUnlicensed = WebPart.WebPartHelpers.IsUnlicensed();
            if (isUnlicensed)
            {
                ddForecast.Enabled = false;
                ((ColorPicker)selectColorText).IsEnabled = false;
                ((ColorPicker)selectColorBackground).IsEnabled = false;
                ((ColorPicker)selectColorNonWorking).IsEnabled = false;
                cbEnableBackground.Enabled = false;
            }

            clockPanel.Visible = !isUnlicensed;

            // Handlers are attached on every load because delegates are not kept across postbacks.
            // Change events are raised after Load, so they reach these handlers.
            ddForecast.SelectedIndexChanged += delegate
            {
                Forecast = ddForecast.SelectedValue;
            };

            cbEnableBackground.CheckedChanged += delegate
            {
                EnableNonWorking = cbEnableBackground.Checked;
                ((ColorPicker)selectColorNonWorking).IsEnabled = EnableNonWorking;
            };

            // Cleared last, so the first-load block runs only while this control's view state has
            // no flag.
            IsFirstLoad = false;
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Copies the pickers' colors into ViewState after postback events have run. The casts
            // require these controls to be ColorPicker instances.
            TextColor = ((ColorPicker)selectColorText).GetRgbColor();
            BackgroundColor = ((ColorPicker)selectColorBackground).GetRgbColor();
            NonWorkingBGColor = ((ColorPicker)selectColorNonWorking).GetRgbColor();
            EnableNonWorking = cbEnableBackground.Checked;
            AddJQuery = cbAddJQuery.Checked;
        }

        /// <summary>
        /// Bound from the markup by control ID.
        /// </summary>
        protected UpdatePanel UpdatePanel1;
        protected UserControl selectColorBackground;
        protected Label Label1;
        protected UserControl selectColorText;
        protected Label Label2;
        protected DropDownList ddForecast;
        protected Label Label3;
        protected TextBox tbImageHeight;
        protected CheckBox cbEnableBackground;
        protected Label Label4;
        protected UserControl selectColorNonWorking;
        protected Panel clockPanel;
        protected Label Label5;
        protected TextBox tbPickerStartHour;
        protected TextBox tbPickerStartMin;
        protected Label Label6;
        protected TextBox tbPickerEndHour;
        protected TextBox tbPickerEndMin;
        protected CheckBox cbAddJQuery;
        /// <summary>
        /// The web part whose settings are edited. It supplies every default on the first load.
        /// </summary>
        public ClockAndWeatherWebPart ClockWebPart;
	}
}
