/*
 * Edits the Nivo Slider engine's settings inside the engine tool part. LoadProperties decodes the
 * stored engine string into a NivoSliderProperty; BindValues copies it into the text boxes and
 * check boxes and rebuilds the transition list. Properties serializes the current control values
 * into a new property object under "EngineProperties". OnPreRender makes the hide-navigation
 * option usable only while the show-navigation option is checked.
 */
namespace Prirador.SharePoint.ImageSlider
{
    using System;
    using System.Collections.Generic;
    using System.Web.UI.WebControls;

    using Prirador.SharePoint.ImageSlider.EnginesProperties.NivoSlider;
    using Prirador.SharePoint.ImageSlider.Helpers;

    /// <summary>
    /// Class for editor Nivo Slider engine properties controls.
    /// </summary>
    public class NivoSliderSettings : ImageSliderToolPartTemplateBase
    {
        protected TextBox tbxInterval;
        protected TextBox tbxSlices;
        protected TextBox tbxAnimSpeed;
        protected TextBox tbxCaptionOpacity;
        protected CheckBox cbRandomImageSequence;
        protected CheckBox cbShowDirectionNav;
        protected CheckBox cbShowDirectionNavHide;
        protected CheckBox cbKeyboardNav;
        protected CheckBox cbPauseOnHover;
        protected CheckBox cbShowBullets;
        protected CheckBox cbShowShadow;
        protected DropDownList ddlTransitionType;
        protected DropDownList ddlDirectionImagePath;
        protected DropDownList ddlN;

        /// <summary>
        /// Gets or sets the Nivo Slider properties.
        /// </summary>
        private NivoSliderProperty NivoSliderProp { get; set; }

        /// <summary>
        /// Gets or sets the dictionary of properties for control.
        /// </summary>
        private IDictionary<string, object> _props { get; set; }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        public override IDictionary<string, object> Properties
        {
            get { return this.GetProperties(); }
        }

        protected override void CreateChildControls()
        {
           
        }

        /// <summary>
        /// Bind values to controls.
        /// </summary>
        public override void BindValues()
        {
            // Any exception, such as a null NivoSliderProp when LoadProperties never ran, is
            // swallowed, and the controls keep the values they had before the failure.
            try
            {
                this.tbxInterval.Text = NivoSliderProp.Interval.ToString();
                this.tbxSlices.Text = NivoSliderProp.Slices.ToString();
                this.tbxAnimSpeed.Text = NivoSliderProp.AnimSpeed.ToString();
                this.tbxCaptionOpacity.Text = NivoSliderProp.CaptionOpacity.ToString();

                this.cbRandomImageSequence.Checked = NivoSliderProp.RandomImageSequence;
                this.cbShowDirectionNav.Checked = NivoSliderProp.ShowDirectionNav;
                this.cbShowDirectionNavHide.Checked = NivoSliderProp.ShowDirectionNavHide;
                this.cbKeyboardNav.Checked = NivoSliderProp.KeyboardNav;
                this.cbPauseOnHover.Checked = NivoSliderProp.PauseOnHover;
                this.cbShowBullets.Checked = NivoSliderProp.ShowBullets;
                this.cbShowShadow.Checked = NivoSliderProp.ShowShadow;


                // The transition list is cleared and rebuilt on every bind, so items never pile up
                // over repeated binds.
                this.ddlTransitionType.Items.Clear();
                List<KeyValuePair<string, string>> sourceTransitionType = new List<KeyValuePair<string,string>>();

                // "Random" is always the first item. The loop below skips any enum member whose
                // string value is "Random" in any case, so it appears only once.
                ddlTransitionType.Items.Add(
                    new ListItem("Random", "Random"));
   
                foreach (string transitionName in Enum.GetNames(typeof(TransitionTypeEnum)))
                {
                    TransitionTypeEnum transitionType = (TransitionTypeEnum)Enum.Parse(typeof(TransitionTypeEnum), transitionName);
                    if (EnumUtils.stringValueOf(transitionType).Equals("Random", StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    // Each item uses the enum's string value as both its text and its value.
                    // GetProperties maps the value back with EnumUtils.enumValueOf.
                    sourceTransitionType.Add(new KeyValuePair<string, string>(
                        EnumUtils.stringValueOf(transitionType),
                        EnumUtils.stringValueOf(transitionType)
                        ));
                }
                Prirador.Helpers.DropDownBinder.PopulateDropDown(
                                            sourceTransitionType,
                                            ref ddlTransitionType);
                
                // The stored transition is selected by matching its string value against item
                // text. If nothing matches, the current default selection stays.
                TransitionTypeEnum selectedTransitionType = NivoSliderProp.TransitionType;
                ListItem selectedItem = ddlTransitionType.Items.FindByText(EnumUtils.stringValueOf(selectedTransitionType));
                if (selectedItem != null)
                {
                    this.ddlTransitionType.ClearSelection();
                    selectedItem.Selected = true;
                }

                // The arrow image path is matched against item values, not text.
                selectedItem = this.ddlDirectionImagePath.Items.FindByValue(NivoSliderProp.DirectionImagePath);
                if (selectedItem != null)
                {
                    this.ddlDirectionImagePath.ClearSelection();
                    selectedItem.Selected = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Load properties.
        /// </summary>
        /// <param name="props">Dictionary of properties.</param>
        public override void LoadProperties(IDictionary<string, object> props)
        {
            this._props = props;
            // Requires the "EngineName" key. The stored engine string is decoded only when it
            // names the Nivo Slider engine; otherwise an empty string is decoded.
            var engineProperties = _props["EngineName"].ToString().Equals(
                EnumUtils.stringValueOf(EngineTypeEnum.NivoSliderStyle)) ? _props["EngineProperties"].ToString()
                          : string.Empty;


            this.NivoSliderProp =
                EnginesProperties.EngineProperties.PropFromString<NivoSliderProperty>(engineProperties);
        }

        private Dictionary<string, object> GetProperties()
        {
            var props = new Dictionary<string, object>();
            var engineSettings = new NivoSliderProperty();
            // Relies on the drop-down values being the enum string values written by BindValues.
            engineSettings.TransitionType = (TransitionTypeEnum)EnumUtils.enumValueOf(this.ddlTransitionType.SelectedValue, typeof(TransitionTypeEnum));
            int interval;
            // An unparsable interval, slice count or animation speed is stored as 0, not as a
            // nonzero default.
            if (!Int32.TryParse(this.tbxInterval.Text, out interval))
                interval = 0;
            engineSettings.Interval = interval;
            engineSettings.RandomImageSequence = this.cbRandomImageSequence.Checked;

            int slices;
            if (!Int32.TryParse(this.tbxSlices.Text, out slices))
                slices = 0;
            engineSettings.Slices = slices;

            int animSpeed;
            if (!Int32.TryParse(this.tbxAnimSpeed.Text, out animSpeed))
                animSpeed = 0;
            engineSettings.AnimSpeed = animSpeed;

            engineSettings.ShowDirectionNav = this.cbShowDirectionNav.Checked;
            engineSettings.ShowDirectionNavHide = this.cbShowDirectionNavHide.Checked;
            engineSettings.KeyboardNav = this.cbKeyboardNav.Checked;
            engineSettings.PauseOnHover = this.cbPauseOnHover.Checked;

            double captionOpacity;
            // double.TryParse uses the current culture, the same culture ToString uses in
            // BindValues, so a value such as 0.8 round-trips in any single culture. Unparsable
            // text becomes 0.
            if (!double.TryParse(this.tbxCaptionOpacity.Text, out captionOpacity))
                captionOpacity = 0;
            engineSettings.CaptionOpacity = captionOpacity;

            engineSettings.ShowShadow = this.cbShowShadow.Checked;
            engineSettings.ShowBullets = this.cbShowBullets.Checked;

            engineSettings.DirectionImagePath = this.ddlDirectionImagePath.SelectedValue;


            // Returns only "EngineProperties"; the parent template adds the engine name.
            props.Add("EngineProperties", EnginesProperties.EngineProperties.PropToString(engineSettings));
            return props;
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Runs after postback handling, so the enabled state follows the latest value of the
            // show-navigation box.
            if (cbShowDirectionNav.Checked)
            {
                cbShowDirectionNavHide.Enabled = true;
            }
            else 
            {
                cbShowDirectionNavHide.Enabled = false;
            }
            base.OnPreRender(e);          
        }
    }
}
