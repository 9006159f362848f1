/*
 * Carries the settings of the Nivo-style slider engine as serializable field-backed properties,
 * which the EngineProperties helpers convert to and from XML. Each field initializer is the value
 * a new instance starts with, and so is each value after reading an empty string. XmlSerializer
 * builds the object first and then sets only the elements present in the stored XML. Any setting
 * missing from older XML therefore keeps the default shown here.
 */
namespace Prirador.SharePoint.ImageSlider.EnginesProperties.NivoSlider
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class NivoSliderProperty : EngineProperties
    {

        /// <summary>
        /// Defaults to the random member, and XmlSerializer writes the enum by member name.
        /// </summary>
        private TransitionTypeEnum _transitionType = TransitionTypeEnum.random;
        public TransitionTypeEnum TransitionType
        {
            get { return _transitionType; }
            set { _transitionType = value; }
        }

        /// <summary>
        /// Interval and AnimSpeed are plain ints with no range check; their defaults are 3000 and
        /// 500.
        /// </summary>
        private int _interval = 3000;
        public int Interval
        {
            get { return _interval; }
            set { _interval = value; }
        }


        private bool _showShadow = true;
        public bool ShowShadow
        {
            get { return _showShadow; }
            set { _showShadow = value; }
        }


        /// <summary>
        /// The default value is a stylesheet file name ending in .css, so the value is treated as a
        /// file reference, not an image path.
        /// </summary>
        private string _directionImagePath = "arrow_big-nivo-slider.css";
        public string DirectionImagePath
        {
            get { return _directionImagePath; }
            set { _directionImagePath = value; }
        }

        private bool _showBullets = true;
        public bool ShowBullets
        {
            get { return _showBullets; }
            set { _showBullets = value; }
        }

        /// <summary>
        /// Defaults to 0.8 and is not clamped, so values outside 0 to 1 are stored exactly as
        /// given.
        /// </summary>
        private double _captionOpacity = 0.8;
        public double CaptionOpacity
        {
            get { return _captionOpacity; }
            set { _captionOpacity = value; }
        }


        private bool _pauseOnHover = true;
        public bool PauseOnHover
        {
            get { return _pauseOnHover; }
            set { _pauseOnHover = value; }
        }


        private bool _keyboardNav = true;
        public bool KeyboardNav
        {
            get { return _keyboardNav; }
            set { _keyboardNav = value; }
        }

        private bool _directionNav = true;
        public bool ShowDirectionNav
        {
            get { return _directionNav; }
            set { _directionNav = value; }

        }

        private bool _directionNavHide = true;
        public bool ShowDirectionNavHide
        {
            get { return _directionNavHide; }
            set { _directionNavHide = value; }

        }

        private int _animSpeed = 500;
        public int AnimSpeed
        {
            get { return _animSpeed; }
            set { _animSpeed = value; }

        }

        /// <summary>
        /// Defaults to 15 and is not validated, so zero or negative counts pass through unchanged.
        /// </summary>
        private int _slices = 15;
        public int Slices
        {
            get { return _slices; }
            set { _slices = value; }
        }

        private bool _randomImageSequence = false;
        public bool RandomImageSequence
        {
            get { return _randomImageSequence; }
            set { _randomImageSequence = value; }
        }

    }
}
