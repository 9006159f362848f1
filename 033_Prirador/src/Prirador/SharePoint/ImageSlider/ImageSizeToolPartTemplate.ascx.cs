/*
 * Edits the image size, resize mode and background color for the slider, and converts them between
 * the shared property dictionary and the form controls. LoadProperties keeps the dictionary;
 * BindValues reads it into the width and height boxes, the color picker and one of three resize
 * radio buttons. Properties returns the current width and height text, the chosen ReSizeEnum value
 * and the picker's RGB string.
 */
using System;
using System.Collections.Generic;
using Prirador.SharePoint.ImageSlider.Utils.Helpers;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.SharePoint.ImageSlider.Helpers;
namespace Prirador.SharePoint.ImageSlider
{
    public class ImageSizeToolPartTemplate : ImageSliderToolPartTemplateBase
    {
        protected ColorPicker selectColorBackground1;
        protected Label lblImageHeight;
        protected TextBox tbxImageHeight;
        protected Label lblImageWidth;
        protected TextBox tbxImageWidth;
        protected Label lblImageReSize;
        protected RadioButton rbtnReSize;
        protected RadioButton rbtnCrop;
        protected RadioButton rbtnFit;
        protected Label lblImageCaptionCSS;
        protected HtmlInputText color1;

        private IDictionary<string, object> _props;

        protected override void CreateChildControls()
        {
            
        }
        protected override void OnLoad(EventArgs e)
        {
           
        }
        public override void BindValues()
        {
            try
            {
                // The color goes back to the picker through ParseArgbFromRgbString, which is the
                // reverse of the GetRgbString value written in getProperties.
                var colorid = ColorHelpers.ParseArgbFromRgbString(GetPropertyValue("BgColor"));
                selectColorBackground1.SetColor(colorid);
                tbxImageWidth.Text = GetPropertyValue("ImageWidth");
                tbxImageHeight.Text = GetPropertyValue("ImageHeight");
                // ReSize is stored as an enum value, so its name parses back here. If the key is
                // missing, Enum.Parse gets an empty string and throws. The catch below then skips
                // the radio buttons, but the color and size values already set remain.
                ReSizeEnum reSize = (ReSizeEnum)Enum.Parse(typeof(ReSizeEnum), GetPropertyValue("ReSize"));
                rbtnReSize.Checked = false;
                rbtnFit.Checked = false;
                rbtnCrop.Checked = false;
                switch (reSize)
                {
                    case ReSizeEnum.ReSize:
                        rbtnReSize.Checked = true;
                        break;
                    case ReSizeEnum.Crop:
                        rbtnCrop.Checked = true;
                        break;
                    case ReSizeEnum.Fit:
                        rbtnFit.Checked = true;
                        break;
                }
            }
            catch (Exception) { }
        }

        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
        }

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
            var props = new Dictionary<string, object>
                            {
                                {"ImageHeight", tbxImageHeight.Text},
                                {"ImageWidth", tbxImageWidth.Text}
                            };
            // Defaults to ReSize when no button is checked. Crop is tested first, so it wins if
            // more than one button is checked.
            ReSizeEnum re = ReSizeEnum.ReSize;
            if (rbtnCrop.Checked) re = ReSizeEnum.Crop;
            else if (rbtnReSize.Checked) re = ReSizeEnum.ReSize;
            else if (rbtnFit.Checked) re = ReSizeEnum.Fit;

            props.Add("ReSize", re);
            // Width and height are stored as raw text with no numeric check.
            props.Add("BgColor", selectColorBackground1.GetRgbString());
            return props;
        }
    }
}
