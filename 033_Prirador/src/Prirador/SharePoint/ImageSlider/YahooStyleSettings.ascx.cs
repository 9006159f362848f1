/*
 * Edits the single interval setting of the Yahoo-style engine. LoadProperties decodes the stored
 * engine string into a YahooStyleProperty, BindValues shows its interval, and Properties
 * serializes the text box value back under "EngineProperties".
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Prirador.SharePoint.ImageSlider.Helpers;
using Prirador.SharePoint.ImageSlider.EnginesProperties.YahooStyle;
using Prirador.SharePoint.ImageSlider.EnginesProperties;

namespace Prirador.SharePoint.ImageSlider
{
    public class YahooStyleSettings : ImageSliderToolPartTemplateBase
    {
        protected Label lblInterval;
        protected TextBox tbxInterval;

        private YahooStyleProperty YahooProp { get; set; }
        private IDictionary<string, object> _props { get; set; }

        private void InitializeLabels()
        {
            lblInterval.Text = ResourceHelper.GetLocalizedString("Interval") + ":";
        }

        protected override void OnInit(EventArgs e)
        {
            InitializeLabels();
        }
        protected override void CreateChildControls()
        {
           
        }
        public override void BindValues()
        {
            // An exception, such as a null YahooProp when LoadProperties has not run, is swallowed
            // and the box keeps its previous text.
            try
            {
                
                tbxInterval.Text = YahooProp.Interval.ToString();
            }
            catch (Exception)
            {
            }
        }
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
            // The "EngineName" key must exist. The engine string is decoded only when the stored
            // name equals the Yahoo style's string value; otherwise an empty string is decoded.
            string engineProperties = _props["EngineName"].ToString().Equals(
                EnumUtils.stringValueOf(EngineTypeEnum.YahooStyle)) ? _props["EngineProperties"].ToString()
                          : string.Empty;
            YahooProp = EngineProperties.PropFromString<YahooStyleProperty>(engineProperties);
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
            var engineSettings = new YahooStyleProperty();
            int interval;
            // Non-numeric or empty interval text is stored as 0.
            if (!Int32.TryParse(tbxInterval.Text, out interval))
                interval = 0;
            engineSettings.Interval = interval;
            props.Add("EngineProperties", EngineProperties.PropToString(engineSettings));
            return props;
        }
    }
}
