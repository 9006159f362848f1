/*
 * Holds the settings of a carousel-style slider as a serializable property bag. The
 * EngineProperties base turns an instance into XML and back with XmlSerializer. Most members are
 * plain field-backed properties, and their defaults come from the field initializers. A new
 * instance, or one read back from an empty string, therefore starts with mouse wheel and auto
 * scroll on, speed 500, and 3 items both visible and scrolled.
 */
using System;

namespace Prirador.SharePoint.ImageSlider.EnginesProperties.CarouselStyle
{
    [Serializable]
    public class CarouselStyleProperty : EngineProperties
    {
        private bool _carouselMouseWheel = true;

        private bool _carouselAutoScroll = true;

        private int _carouselSpeed = 500;

        private int _carouselItemsVisibleNumb = 3;

        private int _carouselItemsScrollNumb = 3;

        /// <summary>
        /// Keeps the enum's zero value until the CarouselDirectionImageType setter runs, because it
        /// has no initializer.
        /// </summary>
        private EnumCarouselDirectionImageType _carouselDirectionImageType;

        private bool _startFromLastItem;

        private bool _carouselIsVertical;

        private bool _carouselIsCircular;

        /// <summary>
        /// Exposed as a string rather than the enum, so the serialized XML holds the member name
        /// and the setter decides how to treat unknown text.
        /// </summary>
        public string CarouselDirectionImageType
        {
            get 
            {
                return _carouselDirectionImageType.ToString();
            }
            set 
            {
                try
                {
                    // Enum.Parse is case-sensitive here and also accepts a numeric string, even
                    // one with no matching member.
                    this._carouselDirectionImageType = (EnumCarouselDirectionImageType)Enum.Parse(typeof(EnumCarouselDirectionImageType), value);
                }
                catch
                {
                    // Any failure to parse, including null, empty or an unknown name, falls back
                    // to Circle instead of throwing, so a bad stored value does not stop
                    // deserialization.
                    this._carouselDirectionImageType = EnumCarouselDirectionImageType.Circle;
                }
            }
        }

        public bool StartFromLastItem
        {
            get { return _startFromLastItem; }
            set { _startFromLastItem = value; }
        }
  
        public bool CarouselMouseWheel
        {
            get { return _carouselMouseWheel; }
            set { _carouselMouseWheel = value; }
        }

        public bool CarouselAutoScroll
        {
            get { return _carouselAutoScroll; }
            set {  _carouselAutoScroll = value; }
        }

        public int CarouselSpeed
        {
            get { return _carouselSpeed; }
            set { _carouselSpeed = value; }
        }

        public bool CarouselIsVertical
        {
            get { return _carouselIsVertical; }
            set { _carouselIsVertical = value; }
        }

        public bool CarouselIsCircular
        {
            get { return _carouselIsCircular; }
            set { _carouselIsCircular = value; }
        }

        public int CarouselItemsVisibleNumb
        {
            get { return _carouselItemsVisibleNumb; }
            set { _carouselItemsVisibleNumb = value; }
        }

        public int CarouselItemsScrollNumb
        {
            get 
            { 
                return _carouselItemsScrollNumb; 
            }
            set 
            { 
                _carouselItemsScrollNumb = value; 
            }
        }
    }
}
