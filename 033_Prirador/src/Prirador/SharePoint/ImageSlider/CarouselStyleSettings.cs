/*
 * Edits the settings of the carousel slider engine in a tool part. LoadProperties takes the stored
 * property bag and, when the bag names the carousel engine, deserializes the carousel settings
 * from its serialized engine string. BindValues then copies those settings into the checkboxes,
 * drop-down and text boxes. Reading Properties goes the other way: it builds a fresh settings
 * object from the controls' current state and serializes it into a single dictionary entry.
 * LoadProperties has to run before BindValues, because the settings object starts out null.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.ImageSlider.EnginesProperties;
using Prirador.SharePoint.ImageSlider.EnginesProperties.CarouselStyle;
using Prirador.SharePoint.ImageSlider.Helpers;

namespace Prirador.SharePoint.ImageSlider
{
    public class CarouselStyleSettings : ImageSliderToolPartTemplateBase
    {
        protected Label lblDirectionImagePath;
        protected DropDownList ddlDirectionImagePath;

        //Mouse Wheel Switch
        protected CheckBox cbMouseWheel;

        protected CheckBox cbStartFromLastItem;

        //Auto Scroll Switch
        protected CheckBox cbAutoScroll;

        //Animation Speed
        protected Label lblAnimSpeed;
        protected TextBox tbxAnimSpeed;

        //Child configurations
        protected CheckBox cbIsVertical;
        protected CheckBox cbIsCircular;

        //Visible Items  Child Switch
        protected Label lblVisibleItemsNumb;
        protected TextBox tbxVisibleItemsNumb;

        //Scroll Items Child Switch
        protected Label lblScrollItemsNumb;
        protected TextBox tbxScrollItemsNumb;

        /// <summary>
        /// Holds the settings deserialized by LoadProperties; GetProps never reads it and builds a
        /// new object from the controls instead.
        /// </summary>
        private CarouselStyleProperty _carouselStyleProperty;
        private CarouselStyleProperty CarouselStyleProperty
        {
            get { return _carouselStyleProperty; }
            set { _carouselStyleProperty = value; }
        }

        #region Init
        /// <summary>
        /// Only these three controls get localized text here; the other labels and checkboxes are
        /// not set by this method.
        /// </summary>
        private void InitControlsText()
        {
            cbIsCircular.Text = ResourceHelper.GetLocalizedString("Engine_Carousel_CircularBahavior");
            lblScrollItemsNumb.Text = ResourceHelper.GetLocalizedString("Engine_Carousel_ScrollMore");
            cbStartFromLastItem.Text = ResourceHelper.GetLocalizedString("Engine_Carousel_StartFromLastItem");
        }
        protected override void OnInit(EventArgs e)
        {
            InitControlsText();
        }
        #endregion
        #region Base members overriding
        /// <summary>
        /// Any exception, such as a null settings object when LoadProperties has not run, ends the
        /// copy at that statement, so the controls after it keep whatever they showed before.
        /// </summary>
        public override void BindValues()
        {
            try
            {
                // The direction drop-down changes only when a matching item exists; an unknown
                // stored value leaves its current selection untouched.
                var ddlItem = ddlDirectionImagePath.Items.FindByValue(CarouselStyleProperty.CarouselDirectionImageType);
                if (ddlItem != null)
                {
                    ddlDirectionImagePath.ClearSelection();
                    ddlItem.Selected = true;
                }
                cbMouseWheel.Checked = CarouselStyleProperty.CarouselMouseWheel;
                cbAutoScroll.Checked = CarouselStyleProperty.CarouselAutoScroll;
                cbStartFromLastItem.Checked = CarouselStyleProperty.StartFromLastItem;
                tbxAnimSpeed.Text = CarouselStyleProperty.CarouselSpeed.ToString();
                cbIsVertical.Checked = CarouselStyleProperty.CarouselIsVertical;
                cbIsCircular.Checked = CarouselStyleProperty.CarouselIsCircular;
                tbxVisibleItemsNumb.Text = CarouselStyleProperty.CarouselItemsVisibleNumb.ToString();
                tbxScrollItemsNumb.Text = CarouselStyleProperty.CarouselItemsScrollNumb.ToString();
            }
            catch (Exception)
            {
                return;
            }
        }
        private IDictionary<string, object> _props;
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
            // When the bag names another engine, that engine's serialized settings are not read as
            // carousel settings and an empty string is passed instead.
            var carProp = _props["EngineName"].ToString().Equals(EnumUtils.stringValueOf(EngineTypeEnum.CarouselStyle)) ? _props["EngineProperties"].ToString() : string.Empty;
            CarouselStyleProperty = EngineProperties.PropFromString<CarouselStyleProperty>(carProp);
        }

        public override IDictionary<string, object> Properties
        {
            get { return GetProps(); }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Returns a dictionary with the single key EngineProperties holding the serialized
        /// settings; each numeric text box that fails to parse as an integer falls back to a
        /// default instead of failing.
        /// </summary>
        private IDictionary<string, object> GetProps()
        {
            var result = new Dictionary<string, object>();
            var props = new CarouselStyleProperty();
            props.CarouselDirectionImageType = ddlDirectionImagePath.SelectedValue;
            props.CarouselMouseWheel = cbMouseWheel.Checked;
            props.CarouselAutoScroll = cbAutoScroll.Checked;
            props.StartFromLastItem = cbStartFromLastItem.Checked;
            int result2;
            if (!int.TryParse(tbxAnimSpeed.Text, out result2))
            {
                // Example: a speed box holding "fast" or left empty stores 500, while "750" stores
                // 750; negative numbers parse and pass through unchanged.
                result2 = 500;
            }
            props.CarouselSpeed = result2;
            props.CarouselIsVertical = cbIsVertical.Checked;
            props.CarouselIsCircular = cbIsCircular.Checked;
            int resultNumVisItems;
            if (!int.TryParse(tbxVisibleItemsNumb.Text, out resultNumVisItems))
            {
                resultNumVisItems = 3;
            }
            props.CarouselItemsVisibleNumb = resultNumVisItems;
            // The visible-count variable is reused here for the scroll count after its value has
            // already been stored; non-numeric input gives 1.
            if (!int.TryParse(tbxScrollItemsNumb.Text, out resultNumVisItems))
            {
                resultNumVisItems = 1;
            }
            props.CarouselItemsScrollNumb = resultNumVisItems;

            result.Add("EngineProperties", EngineProperties.PropToString(props));
            return result;
        }
        #endregion
    }
}
