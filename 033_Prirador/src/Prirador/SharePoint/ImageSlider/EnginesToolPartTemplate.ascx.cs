/*
 * Lets the user choose an image-slider engine and hosts one settings control per engine. On each
 * load, OnLoad fills the engine list if it is empty, selects the stored engine, and then creates
 * the Nivo, Yahoo, Carousel and hover-slide settings controls with predictable IDs. Every one of
 * them gets the shared property dictionary and is added to the panel, but only the selected one is
 * shown and bound. Properties rebuilds the dictionary from the chosen engine, looks up that
 * engine's control by the same ID scheme, merges its entries, and adds the jQuery flag.
 * LoadProperties must run before OnLoad, because both OnLoad and the child controls read the
 * stored dictionary.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.ImageSlider.Helpers;
using System.Collections;
using Prirador.SharePoint.ImageSlider.HoverSlideEffect;
using Prirador.SharePoint.ImageSlider.EnginesProperties;
using Prirador.SharePoint.ImageSlider.EnginesProperties.CarouselStyle;
namespace Prirador.SharePoint.ImageSlider
{
    public class EnginesToolPartTemplate : ImageSliderToolPartTemplateBase
    {
        protected DropDownList ddlEngineName;
        protected Label lblEngineName;
        protected Panel pnlTransOpt1;
        protected Label lblTransOpt;
        protected CheckBox cbAddJQuery;

        /// <summary>
        /// Set by LoadProperties and handed unchanged to every child settings control.
        /// </summary>
        IDictionary<string, object> _props;
        private void InitializeLabels()
        {
            lblEngineName.Text = ResourceHelper.GetLocalizedString("EngineName") + ":";
        }
        private void AddJavaScriptScripts()
        {
          }
        protected override void OnInit(EventArgs e)
        {
            InitializeLabels();
            AddJavaScriptScripts();
        }

        protected override void OnLoad(EventArgs e)
        {

            // The list is filled only while it is empty, so on a postback the items restored from
            // view state and the user's current choice are kept.
            if (ddlEngineName.Items.Count == 0)
            {
                foreach (EngineTypeEnum engineType in Enum.GetValues(typeof(EngineTypeEnum)))
                {
                    ddlEngineName.Items.Add(
                        new ListItem(EnumUtils.stringValueOf(engineType), engineType.ToString()));
                }
                // The stored engine is matched by item text, which is the enum's string value,
                // while item values are enum member names. If nothing matches, the first item
                // stays selected.
                ListItem item = ddlEngineName.Items.FindByText(GetPropertyValue("EngineName"));
                if (item != null)
                {
                    ddlEngineName.ClearSelection();
                    item.Selected = true;
                }
            }
            // Item values are enum names, so Enum.Parse turns the current selection back into the
            // engine type.
            var selectedEngine = (EngineTypeEnum)Enum.Parse(typeof(EngineTypeEnum), ddlEngineName.SelectedValue);
            var engines = new Dictionary<EngineTypeEnum, ImageSliderToolPartTemplateBase>();    


            // Every engine control is recreated on each request, and its ID (this control's ID +
            // "engineSettings" + enum name) stays the same. getProperties depends on that ID to
            // find the active engine.
            var engine = LoadControl(String.Format("/_CONTROLTEMPLATES/15/Prirador.SharePoint.ImageSlider/EnginesSettings/{0}", "NivoSliderSettings.ascx")) as ImageSliderToolPartTemplateBase;
            engine.ID = ID + "engineSettings" + EngineTypeEnum.NivoSliderStyle.ToString();
            engines.Add(EngineTypeEnum.NivoSliderStyle,engine);

            engine = LoadControl(String.Format("/_CONTROLTEMPLATES/15/Prirador.SharePoint.ImageSlider/EnginesSettings/{0}", "YahooStyleSettings.ascx")) as ImageSliderToolPartTemplateBase;
            engine.ID = ID + "engineSettings" + EngineTypeEnum.YahooStyle.ToString();
            engines.Add(EngineTypeEnum.YahooStyle, engine);

            engine = LoadControl(String.Format("/_CONTROLTEMPLATES/15/Prirador.SharePoint.ImageSlider/EnginesSettings/{0}",
                                               "CarouselStyleSettings.ascx")) as ImageSliderToolPartTemplateBase;


            engine.ID = ID + "engineSettings" + EngineTypeEnum.CarouselStyle.ToString();
            engines.Add(EngineTypeEnum.CarouselStyle, engine);

            engine = LoadControl(String.Format("/_CONTROLTEMPLATES/15/Prirador.SharePoint.ImageSlider/EnginesSettings/{0}", "EngineHoverSlideSettings.ascx")) as ImageSliderToolPartTemplateBase;
            engine.ID = ID + "engineSettings" + EngineTypeEnum.HoverSlideEffectStyle.ToString();
            engines.Add(EngineTypeEnum.HoverSlideEffectStyle, engine);
            

            // All controls are loaded and added to the panel, but only the selected engine is made
            // visible and has its values bound; the others stay hidden.
            foreach (KeyValuePair<EngineTypeEnum, ImageSliderToolPartTemplateBase> item in engines)
            {
                item.Value.LoadProperties(_props);
                pnlTransOpt1.Controls.Add(item.Value);
                if (item.Key == selectedEngine)
                {
                    item.Value.Visible = true;
                    item.Value.BindValues();
                }
                else
                {
                    item.Value.Visible = false;
                }
            }
        }

        public void LoadEngineSettingsControl()
        {
           
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
        }
        /// <summary>
        /// Returns an empty string for a missing key. An empty string makes the text lookup and the
        /// boolean parse fall back to their defaults.
        /// </summary>
        private string GetPropertyValue(string pm_szPropertyName)
        {
            if (_props.ContainsKey(pm_szPropertyName))
                return _props[pm_szPropertyName].ToString();
            return String.Empty;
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
            props.Add("EngineName", (EngineTypeEnum)Enum.Parse(typeof(EngineTypeEnum), ddlEngineName.SelectedValue));
            // Builds the same ID used in OnLoad; for example, the YahooStyle item gives ID +
            // "engineSettings" + "YahooStyle".
            string selectedControlId = ID + "engineSettings" + ddlEngineName.SelectedValue;
            var selectedControl = pnlTransOpt1.FindControl(selectedControlId) as ImageSliderToolPartTemplateBase;

            // The child's keys are merged with Add, so a child must not return "EngineName" or
            // "UseJQuery", or Add will throw on the duplicate key.
            foreach (var item in selectedControl.Properties)
            {
                props.Add(item.Key, item.Value);
            }

            props.Add("UseJQuery", cbAddJQuery.Checked);
            return props;
        }
        public override void BindValues()
        {
            bool useJQuery = true;
            // If the value is missing or is not a boolean, the box is checked, so jQuery is used
            // by default.
            cbAddJQuery.Checked = bool.TryParse(GetPropertyValue("UseJQuery"), out useJQuery) ? useJQuery : true;
        }
    }
}
