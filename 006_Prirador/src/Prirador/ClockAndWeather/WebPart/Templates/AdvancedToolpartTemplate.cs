/*
 * Backs the advanced tool part editor of the clock web part. On the first request it fills the
 * editor controls from the web part's settings, keeps the chosen values in ViewState across
 * postbacks and exposes them through public properties. CreateChildControls takes the web part
 * from the parent AdvancedToolpart. While IsFirstLoad is true, OnLoad then copies the colors,
 * forecast, image height, work day times and flags into ViewState and the controls. Change
 * handlers update ViewState during postbacks, and OnPreRender copies the picker and checkbox
 * states back. The time properties read their text boxes directly and clamp the values to valid
 * clock ranges.
 */
namespace Prirador.ClockAndWeather.WebPart.Templates

{
    using System;
    using System.Globalization;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;

    public class AdvancedToolpartTemplate : LicenseControlBase
    {
        /// <summary>
        /// Apart from clockWebPart, this class never assigns these control fields, yet OnLoad and
        /// OnPreRender use them without null checks. They must therefore refer to live controls
        /// before those methods run.
        /// </summary>
        protected ColorPicker selectColorBackground;
        protected ColorPicker selectColorText;
        protected ColorPicker selectColorNonWorking;
        protected DropDownList ddForecast;
        protected CheckBox cbEnableBackground;
        protected Panel clockPanel;
        protected CheckBox cbAddJQuery;
        /// <summary>
        /// Set in CreateChildControls from the parent tool part and read on the first load to seed
        /// every setting.
        /// </summary>
        protected ClockAndWeatherWebPart clockWebPart;
        protected TextBox tbPickerStartHour;
        protected TextBox tbPickerStartMin;
        protected TextBox tbPickerEndHour;
        protected TextBox tbPickerEndMin;
        protected TextBox tbImageHeight;

        public bool IsFirstLoad
        {
            get
            {
                // A missing entry means OnLoad has not yet completed, so the request counts as the
                // first load. OnLoad stores false at its end.
                if (ViewState["_IsFirstLoad"] == null)
                {
                    return true;
                }

                // The stored bool is turned into text and parsed back, so a stored true reads as
                // true.
                return Convert.ToBoolean(ViewState["_IsFirstLoad"].ToString(), CultureInfo.InvariantCulture);
            }

            set
            {
                ViewState["_IsFirstLoad"] = value;
            }
        }

        public string BackgroundColor
        {
            get
            {
                // An empty string means no color has been stored yet. The same pattern applies to
                // TextColor and NonWorkingBGColor below.
                if (ViewState["BackgroundColor"] != null)
                {
                    return ViewState["BackgroundColor"].ToString();
                }

                return string.Empty;
            }

            set
            {
                ViewState["BackgroundColor"] = value;
            }
        }

        public string TextColor
        {
            get
            {
                if (ViewState["TextColor"] != null)
                {
                    return ViewState["TextColor"].ToString();
                }

                return string.Empty;
            }

            set
            {
                ViewState["TextColor"] = value;
            }
        }

        public string NonWorkingBGColor
        {
            get
            {
                if (ViewState["NonWorkingBGColor"] != null)
                {
                    return ViewState["NonWorkingBGColor"].ToString();
                }

                return string.Empty;
            }

            set
            {
                ViewState["NonWorkingBGColor"] = value;
            }
        }

        public string Forecast
        {
            get
            {
                if (ViewState["Forecast"] != null)
                {
                    return ViewState["Forecast"].ToString();
                }

                // Day1 is the default and matches the value of the first dropdown item that OnLoad
                // adds.
                return "Day1";
            }

            set
            {
                ViewState["Forecast"] = value;
            }
        }

        public int ImageHeight
        {
            get
            {
                // The height text box is read here, as ApplyChanges runs before OnPreRender.
                int imageHeight;
                // Typed text wins over ViewState. For text 120 the result is 120, while empty or
                // non-numeric text such as 12px falls through to the stored value and then to 64.
                if (tbImageHeight != null && int.TryParse(tbImageHeight.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out imageHeight))
                {
                    return imageHeight;
                }

                if (ViewState["ImageHeight"] != null)
                {
                    // ViewState holds an int under this key, so the string round trip returns the
                    // same number.
                    return Convert.ToInt32(ViewState["ImageHeight"].ToString(), CultureInfo.InvariantCulture);
                }

                return 64;
            }

            set
            {
                // Only ViewState is written, and the text box keeps its text, so the getter still
                // prefers that text whenever it parses.
                ViewState["ImageHeight"] = value;
            }
        }

        public int StartMin
        {
            get
            {
                try
                {
                    // Convert.ToInt32 throws on empty, non-numeric or too-large text, and the
                    // catch turns each of these into 0. A null Text gives 0 without throwing.
                    int startMinute = Convert.ToInt32(tbPickerStartMin.Text, CultureInfo.InvariantCulture);
                    // Out-of-range numbers are clamped, not rejected: 75 becomes 59 and -3 becomes
                    // 0.
                    if (startMinute < 0)
                    {
                        startMinute = 0;
                    }

                    if (startMinute > 59)
                    {
                        startMinute = 59;
                    }

                    return startMinute;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public int StartHour
        {
            get
            {
                try
                {
                    // Uses the same parsing and fallback as StartMin, but clamps hours to 0
                    // through 23, so 25 becomes 23.
                    int startHour = Convert.ToInt32(tbPickerStartHour.Text, CultureInfo.InvariantCulture);
                    if (startHour < 0)
                    {
                        startHour = 0;
                    }

                    if (startHour > 23)
                    {
                        startHour = 23;
                    }

                    return startHour;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public int EndMin
        {
            get
            {
                try
                {
                    // Works like StartMin, but for the end of the work day.
                    int endMinute = Convert.ToInt32(tbPickerEndMin.Text, CultureInfo.InvariantCulture);
                    if (endMinute < 0)
                    {
                        endMinute = 0;
                    }

                    if (endMinute > 59)
                    {
                        endMinute = 59;
                    }

                    return endMinute;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public int EndHour
        {
            get
            {
                try
                {
                    // Works like StartHour. Nothing checks that the end is after the start, so a
                    // range of 17:00 to 08:00 passes through unchanged.
                    int endHour = Convert.ToInt32(tbPickerEndHour.Text, CultureInfo.InvariantCulture);
                    if (endHour < 0)
                    {
                        endHour = 0;
                    }

                    if (endHour > 23)
                    {
                        endHour = 23;
                    }

                    return endHour;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public bool EnableNonWorking
        {
            get
            {
                // A missing entry means false. The stored object is unboxed directly, so only a
                // bool may be stored under this key.
                return ViewState["EnableNonWorking"] != null && (bool)ViewState["EnableNonWorking"];
            }

            set
            {
                ViewState["EnableNonWorking"] = value;
            }
        }

        public bool AddJQuery
        {
            get
            {
                // Unlike EnableNonWorking, a missing entry means true, so the flag reads true
                // until OnPreRender stores an unchecked box.
                return ViewState["AddJQuery"] == null || (bool)ViewState["AddJQuery"];
            }

            set
            {
                ViewState["AddJQuery"] = value;
            }
        }


        /// <summary>
        /// Creates the child controls and takes the web part from the parent tool part.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The cast requires this control to sit directly inside an AdvancedToolpart, and any
            // other parent throws InvalidCastException here.
            clockWebPart = ((AdvancedToolpart)Parent).clockWebPart;
        }

        /// <summary>
        /// Triggers after all child controls are created.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnLoad(EventArgs e)
        {
            // The control must load child controls to raise control events after loading values from post data.
            EnsureChildControls();
            base.OnLoad(e);

            // Seeding happens only once. On postbacks the controls and ViewState already hold the
            // user's edits, and copying from the web part again would overwrite them.
            if (IsFirstLoad)
            {
                TextColor = this.clockWebPart.ColorText;
                BackgroundColor = this.clockWebPart.ColorBackground;
                NonWorkingBGColor = this.clockWebPart.ColorNonWorkingBG;
                Forecast = this.clockWebPart.Forecast;
                ImageHeight = this.clockWebPart.ImageHeight;
                // Hours are written unpadded and minutes are padded to two digits, so a start of
                // 8:05 shows as 8 and 05. The time getters parse both back.
                tbPickerStartHour.Text = clockWebPart.WorkDayStart.Hours.ToString();                
                tbPickerStartMin.Text = clockWebPart.WorkDayStart.Minutes.ToString("00");
                tbPickerEndHour.Text = clockWebPart.WorkDayEnd.Hours.ToString();
                tbPickerEndMin.Text = clockWebPart.WorkDayEnd.Minutes.ToString("00");
                tbImageHeight.Text = clockWebPart.ImageHeight.ToString();
                EnableNonWorking = this.clockWebPart.EnableNonWorking;

                // The pickers are set from the ViewState strings just stored, after conversion by
                // WebPartHelper.ToColorValue.
                selectColorText.SelectedColor = WebPartHelper.ToColorValue(this.TextColor);
                selectColorBackground.SelectedColor = WebPartHelper.ToColorValue(this.BackgroundColor);
                selectColorNonWorking.SelectedColor = WebPartHelper.ToColorValue(this.NonWorkingBGColor);
                selectColorNonWorking.IsEnabled = EnableNonWorking;
                cbEnableBackground.Checked = EnableNonWorking;
                cbAddJQuery.Checked = this.clockWebPart.AddJQuery;

                // Items are added only on the first load, and later requests rely on the dropdown
                // restoring them from its own view state. Adding them on every request would
                // duplicate them.
                ddForecast.Items.Add(new ListItem("One day", "Day1"));
                ddForecast.Items.Add(new ListItem("Three-days", "Day3"));
                ddForecast.Items.Add(new ListItem("Five-days", "Day5"));

                // Selects the item whose value equals Forecast. A stored value not in the list
                // leaves no item selected, and the dropdown then shows its first item.
                foreach (ListItem item in ddForecast.Items)
                {
                    item.Selected = this.Forecast == item.Value;
                }
            }

            // This check runs on every request after the first-load block, so it overrides the
            // enabled state that block gave the non-working picker.
            if (WebPartHelper.IsFAL(this))
            {
                ddForecast.Enabled = false;
                selectColorText.IsEnabled = false;
                selectColorBackground.IsEnabled = false;
                selectColorNonWorking.IsEnabled = false;
                cbEnableBackground.Enabled = false;
            }
            // The panel is hidden under the same condition that disables the controls above.
            clockPanel.Visible = !WebPartHelper.IsFAL(this);

            // Handlers are attached on every request because event subscriptions are not kept
            // between requests. They must be in place before change events are raised after load.
            ddForecast.SelectedIndexChanged += new EventHandler(DdForecastSelectedIndexChanged);
            cbEnableBackground.CheckedChanged += new EventHandler(CbEnableBackgroundCheckedChanged);
            // Cleared at the end so that every later postback skips the seeding block above.
            IsFirstLoad = false;
        }

       private void DdForecastSelectedIndexChanged (object sender, EventArgs e)
        {
            // OnPreRender does not copy the dropdown, so this handler is the only place where a
            // changed forecast reaches ViewState.
            Forecast = ddForecast.SelectedValue;
        }

        private void CbEnableBackgroundCheckedChanged(object sender, EventArgs e)
        {
            // Enables or disables the color picker for the 'non-working' hours background
            EnableNonWorking = cbEnableBackground.Checked;
            // Keeps the picker's enabled state in step with the checkbox within the same postback.
            selectColorNonWorking.IsEnabled = EnableNonWorking;
        }

        /// <summary>
        /// Triggers before the control is rendered.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreRender(EventArgs e)
        {
            // Stores the text, background and 'non-working hours' background colors and the option flags
            TextColor = selectColorText.SelectedColor;     
            // These assignments run on every request, so the stored values end up matching the
            // controls. EnableNonWorking follows the checkbox even on requests where its change
            // handler did not fire.
            BackgroundColor = selectColorBackground.SelectedColor;
            NonWorkingBGColor = selectColorNonWorking.SelectedColor;
            EnableNonWorking = cbEnableBackground.Checked;
            // AddJQuery has no change handler, so this is the only place its stored value follows
            // the checkbox.
            AddJQuery = cbAddJQuery.Checked;
        }
    }
}
