/*
 * Stores the settings of a hover-slide effect as a serializable EngineProperties subclass. It
 * includes a default stylesheet that places five absolutely positioned areas inside a 900 by 465
 * pixel container. CustomCss starts with that default, and its setter replaces null or empty
 * values with it. As a result, an XML round trip through the base helpers never leaves CustomCss
 * empty, even when the stored element is blank.
 */
namespace Prirador.SharePoint.ImageSlider.HoverSlideEffect
{
    using System;
    using Prirador.SharePoint.ImageSlider.EnginesProperties;

    [Serializable]
    public class HoverSlideEffectProperty : EngineProperties
    {
        /// <summary>
        /// The five areas tile the container exactly. In the top 330 pixels, area1 is 449 by 330
        /// and areas 2 and 3 are 451 by 165 each, stacked at left 449 (449+451=900, 165+165=330).
        /// In the bottom 135 pixels, areas 4 and 5 are 192 and 708 wide (192+708=900, 330+135=465).
        /// Only images with class hs_visible are displayed.
        /// </summary>
        internal const string DefaultCustomCss = @"
 .hs_container{
	position:relative;
	width:900px;
	height:465px;
	overflow:hidden;
	clear:both;
	cursor:pointer;
	-moz-box-shadow:1px 1px 3px #222;
	-webkit-box-shadow:1px 1px 3px #222;
	box-shadow:1px 1px 3px #222;
	background-color: White;
}
.hs_container .hs_area{
	position:absolute;
	overflow:hidden;
}
.hs_area img{
	position:absolute;
	top:0px;
	left:0px;
	display:none;
}
.hs_area img.hs_visible{
	display:block;
	z-index:9999;
}
.hs_area1{
	width:449px;
	height:330px;
	top:0px;
	left:0px;
}
.hs_area2{
	width:451px;
	height:165px;
	top:0px;
	left:449px;
}
.hs_area3{
	width:451px;
	height:165px;
	top:165px;
	left:449px;
}
.hs_area4{
	width:192px;
	height:135px;
	top:330px;
	left:0px;
}
.hs_area5{
	width: 708px;
	height: 135px;
	top: 330px;
	left: 192px;
}
";

        /// <summary>
        /// A complete attribute fragment with its quotes, matching the hs_visible rule above, which
        /// is the only img rule that sets display:block.
        /// </summary>
        public const string FirstItemClassName = "class=\"hs_visible\"";

        /// <summary>
        /// Has no default, so it stays null until it is set or deserialized.
        /// </summary>
        public string HoverSlideZoneFieldTitle { get; set; }

        private bool _useTableCss = true;
        public bool UseTableCss
        {
            get { return _useTableCss; }
            set { _useTableCss = value; }
        }

        private string _customCss = DefaultCustomCss;
        public string CustomCss
        {
            get { return _customCss; }
            set { _customCss = String.IsNullOrEmpty(value) ? DefaultCustomCss : value; }
        }

        /// <summary>
        /// Rows and columns both default to 1 and are not validated, so zero or negative values are
        /// stored as given.
        /// </summary>
        private int _hoverSliderRows = 1;
        public int HoverSlideRows
        {
            get { return _hoverSliderRows; }
            set { _hoverSliderRows = value; }
        }

        private int _hoverSliderCols = 1;
        public int HoverSlideCols
        {
            get { return _hoverSliderCols; }
            set { _hoverSliderCols = value; }
        }

        private bool _slideAllImage = true;
        public bool SlideAllImage
        {
            get { return _slideAllImage; }
            set { _slideAllImage = value; }
        }

        private int _animationSpeed = 800;
        public int AnimationSpeed
        {
            get { return _animationSpeed; }
            set { _animationSpeed = value; }
        }

        private int _slideInterval = 2500;
        public int SlideInterval
        {
            get { return _slideInterval; }
            set { _slideInterval = value; }
        }

        /// <summary>
        /// Defaults to 1 and is not checked against the five areas defined in the default CSS.
        /// </summary>
        private int _customCssZoneNumber = 1;
        public int CustomCssZoneNumber
        {
            get { return _customCssZoneNumber; }
            set { _customCssZoneNumber = value; }
        }

        /// <summary>
        /// Has no initializer, so it takes the enum's zero value until it is set.
        /// </summary>
        private HoverSlideTransitionTypeEnum _transitionType;
        public HoverSlideTransitionTypeEnum TransitionType
        {
            get { return _transitionType; }
            set { _transitionType = value; }
        }
    }
}
