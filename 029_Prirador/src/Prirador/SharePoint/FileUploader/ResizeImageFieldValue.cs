/*
 * Holds image resize settings as plain get/set properties with no validation, so any int value,
 * including negative or unexpected mode numbers, is stored as given. The constructor supplies
 * starting values that callers can overwrite in any order, because no property depends on another.
 */
namespace Prirador.SharePoint.FileUploader
{
   public class ResizeImageFieldValue
    {
        #region Contructor

        /// <summary>
        /// Sets a starting value for every property except ResizeMode0SmartCroppingEnable, which
        /// keeps the bool default of false.
        /// </summary>
        public ResizeImageFieldValue()
        {
            ResizeEnable = false;
            // ResizeMode starts at 1, but the values for the other mode-prefixed properties are
            // filled in too. A caller that changes only ResizeMode therefore gets these defaults
            // rather than zeros.
            ResizeMode = 1;
            ResizeMode0NewWidth = 800;
            ResizeMode0NewHeight = 600;
            ResizeMode1Percent = 50;
            ResizeMode2SideType = 0;
            ResizeMode2Pixels = 100;
        }

        #endregion Contructor

        #region Properties

        private bool resizeEnable;
        /// <summary>
        /// Setting ResizeEnable changes nothing else, so the mode values keep whatever they held.
        /// </summary>
        public bool ResizeEnable
        {
            get { return this.resizeEnable; }
            set { this.resizeEnable = value; }
        }

        private int resizeMode;
        public int ResizeMode
        {
            get { return this.resizeMode; }
            set { this.resizeMode = value; }
        }

        private int resizeMode0NewWidth;
        public int ResizeMode0NewWidth
        {
            get { return this.resizeMode0NewWidth; }
            set { this.resizeMode0NewWidth = value; }
        }

        private int resizeMode0NewHeight;
        public int ResizeMode0NewHeight
        {
            get { return this.resizeMode0NewHeight; }
            set { this.resizeMode0NewHeight = value; }
        }

        private bool resizeMode0SmartCroppingEnable;
        public bool ResizeMode0SmartCroppingEnable
        {
            get { return this.resizeMode0SmartCroppingEnable; }
            set { this.resizeMode0SmartCroppingEnable = value; }
        }

        private int resizeMode1Percent;
        public int ResizeMode1Percent
        {
            get { return this.resizeMode1Percent; }
            set { this.resizeMode1Percent = value; }
        }

        private int resizeMode2SideType;
        public int ResizeMode2SideType
        {
            get { return this.resizeMode2SideType; }
            set { this.resizeMode2SideType = value; }
        }

        private int resizeMode2Pixels;
        
        public int ResizeMode2Pixels
        {
            get { return this.resizeMode2Pixels; }
            set { this.resizeMode2Pixels = value; }
        }
        #endregion Properties
    }
}
