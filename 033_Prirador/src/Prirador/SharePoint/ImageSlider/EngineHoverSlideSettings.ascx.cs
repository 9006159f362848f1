/*
 * Edits the settings of the hover-slide engine inside the engine tool part and converts them
 * between the shared property dictionary and the form controls. LoadProperties runs first: it
 * keeps the dictionary and decodes the stored engine string into a HoverSlideEffectProperty.
 * BindValues then copies that object into the text boxes, lists and the hidden CSS field. Reading
 * Properties goes the other way: it builds a new property object from the current control values,
 * fills in defaults for unparsable numbers, and returns it serialized under "EngineProperties".
 * The CSS style drop-down switches between a table-style panel and a custom-CSS panel, and the
 * custom CSS text is edited in a client-side modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.ImageSlider.Helpers;
using Prirador.SharePoint.ImageSlider.Utils.Helpers;
using Prirador.SharePoint.ImageSlider.HoverSlideEffect;
using Prirador.SharePoint.ImageSlider.EnginesProperties;
namespace Prirador.SharePoint.ImageSlider
{
    public class EngineHoverSlideSettings : ImageSliderToolPartTemplateBase
    {
        protected Label lblFieldName;
        protected Label lblInterval;
        protected Label lblAnimSpeed;
        protected Label lblRows;
        protected Label lblCols;
        protected Label lblSlideAllImage;
        protected Label lblCssStyle;
        protected Label lblCustomCssZoneNumber;
        protected Label lblTransitionType;
        protected DropDownList ddlCssStyle;
        protected DropDownList ddlTransitionType;
        protected Panel pnlCssTableStyle;
        protected Panel pnlCssCustom;
        protected Button btnCustomCss;
        protected RadioButtonList rblSlideImages1;
        protected TextBox tbxFieldName;
        protected TextBox tbxInterval;
        protected TextBox tbxAnimSpeed;
        protected TextBox tbxRows;
        protected TextBox tbxCols;
        protected TextBox tbxCustomCssZoneNumber;
        protected HiddenField hfCustomCss;

        /// <summary>
        /// Holds the decoded settings set by LoadProperties; it stays null until then, and
        /// BindValues checks for that.
        /// </summary>
        private HoverSlideEffectProperty HoverSlideEffectProp { get; set; }
        private IDictionary<string, object> _props { get; set; }

        private void InitializeLabels()
        {
            lblFieldName.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_FieldName");
            lblInterval.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_Interval");
            lblAnimSpeed.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_AnimSpeed");
            lblCols.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_Columns");
            lblRows.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_Rows");
            lblSlideAllImage.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_SlideType");
            lblCustomCssZoneNumber.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_CustomCssZoneNumber");
            lblTransitionType.Text = ResourceHelper.GetLocalizedString("Engine_HoverStyle_TransitionType");

        }
        private void SetEventHandlers()
        {
            ddlCssStyle.SelectedIndexChanged += OndllCssStyleSelectedIndexChanged;
        }
        /// <summary>
        /// Index 0 of the CSS style list means table CSS and index 1 means custom CSS, so exactly
        /// one panel is shown for either selection.
        /// </summary>
        private void OndllCssStyleSelectedIndexChanged(object sender, EventArgs e)
        {
            pnlCssTableStyle.Visible = ddlCssStyle.SelectedIndex == 0;
            pnlCssCustom.Visible = ddlCssStyle.SelectedIndex == 1;
        }
        /// <summary>
        /// Labels and the selection-changed handler are set up here, so they exist before any
        /// postback events are raised.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeLabels();
            SetEventHandlers();
        }
        protected override void OnLoad(EventArgs e)
        {
            // The same client ID fills both placeholders: the hidden field's current CSS goes into
            // the dialog as its argument, and the dialog's return value is written back into that
            // field. The trailing "return false" stops the button from posting back.
            string showModalScript = string.Format("getElementById('{0}').value = showModalDialog('/_layouts/15/Prirador.SharePoint.ImageSlider/CssEditor.htm',getElementById('{0}').value ); return false;", hfCustomCss.ClientID);
            btnCustomCss.OnClientClick = showModalScript;
        }
        public override void BindValues()
        {
            // With no decoded settings there is nothing to show, so the controls keep whatever
            // values they already have.
            if (HoverSlideEffectProp == null) return;
            tbxFieldName.Text = HoverSlideEffectProp.HoverSlideZoneFieldTitle;
            tbxCols.Text = HoverSlideEffectProp.HoverSlideCols.ToString();
            tbxRows.Text = HoverSlideEffectProp.HoverSlideRows.ToString();
            tbxAnimSpeed.Text = HoverSlideEffectProp.AnimationSpeed.ToString();
            tbxInterval.Text = HoverSlideEffectProp.SlideInterval.ToString();
            tbxCustomCssZoneNumber.Text = HoverSlideEffectProp.CustomCssZoneNumber.ToString();

            // Keeps the drop-down index and the panel visibility in the same mapping as the
            // selection handler (true goes to index 0, the table panel).
            ddlCssStyle.SelectedIndex = HoverSlideEffectProp.UseTableCss ? 0 : 1;
            pnlCssTableStyle.Visible = HoverSlideEffectProp.UseTableCss;
            pnlCssCustom.Visible = !HoverSlideEffectProp.UseTableCss;
            hfCustomCss.Value = HoverSlideEffectProp.CustomCss;
            
            ColorHelpers.SelectListItemByValue(ddlTransitionType, HoverSlideEffectProp.TransitionType.ToString());
            // The flag is written in lowercase ("true"/"false"); bool.TryParse in getProperties
            // ignores case, so the stored value reads back correctly.
            ColorHelpers.SelectListItemByValue(rblSlideImages1, HoverSlideEffectProp.SlideAllImage.ToString().ToLower());
           
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
            // The "EngineName" key must be present. "EngineProperties" is read only when the
            // stored engine name matches the hover-slide engine's string value; for any other
            // engine, an empty string is decoded.
            string engineProperties = _props["EngineName"].ToString().Equals(
                EnumUtils.stringValueOf(EngineTypeEnum.HoverSlideEffectStyle)) ? _props["EngineProperties"].ToString()
                          : string.Empty;

            HoverSlideEffectProp = EngineProperties.PropFromString<HoverSlideEffectProperty>(engineProperties);
        }
        private object SafeGetParam(string key)
        {
            if (_props.ContainsKey(key))
                return _props[key];
            return null;
        }

        public override IDictionary<string, object> Properties
        {
            get
            {
                return getProperties();

            }
        }
        private Dictionary<string, object> getProperties()
        {
            var props = new Dictionary<string, object>();
            // Always starts from a new property object, so every value comes from the controls and
            // none is carried over from the loaded settings.
            var engineSettings = new HoverSlideEffectProperty();
            engineSettings.HoverSlideZoneFieldTitle = tbxFieldName.Text;
            int rows;
            // Text that does not parse falls back to a default: rows and columns to 1, animation
            // speed to 800 and interval to 2500. For example, an empty rows box gives
            // HoverSlideRows = 1.
            if (!Int32.TryParse(tbxRows.Text, out rows))
                rows = 1;
            engineSettings.HoverSlideRows = rows;

            int cols;
            if (!Int32.TryParse(tbxCols.Text, out cols))
                cols = 1;
            engineSettings.HoverSlideCols = cols;

            int animSpeed;
            if (!Int32.TryParse(tbxAnimSpeed.Text, out animSpeed))
                animSpeed = 800;
            engineSettings.AnimationSpeed = animSpeed;

            int interval;
            if (!Int32.TryParse(tbxInterval.Text, out interval))
                interval = 2500;
            engineSettings.SlideInterval = interval;

            bool slideAllImage = true;
            // bool.TryParse sets its output to false when parsing fails, so an empty or unknown
            // selection stores false even though the variable starts as true.
            bool.TryParse(rblSlideImages1.SelectedValue, out slideAllImage);
            engineSettings.SlideAllImage = slideAllImage;

            // Reads the same index mapping that BindValues writes: index 0 means table CSS.
            engineSettings.UseTableCss = ddlCssStyle.SelectedIndex == 0;
            engineSettings.CustomCss = hfCustomCss.Value;
            int customCssZoneNumber;
            // An empty or non-numeric zone number is stored as 1.
            if(!Int32.TryParse(tbxCustomCssZoneNumber.Text,out customCssZoneNumber))

                customCssZoneNumber = 1;

            engineSettings.CustomCssZoneNumber = customCssZoneNumber;

            // Enum.Parse throws if the selected value is empty or is not a member name, so the
            // transition list values must be HoverSlideTransitionTypeEnum names.
            engineSettings.TransitionType =
                (HoverSlideTransitionTypeEnum)Enum.Parse(typeof(HoverSlideTransitionTypeEnum), ddlTransitionType.SelectedValue);
            

            // Returns only the "EngineProperties" key; the parent template adds the engine name
            // and the other shared entries.
            props.Add("EngineProperties", EngineProperties.PropToString(engineSettings));
            return props;
        }
    }
}
