namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// SettingsListItemAdvanced
    /// </summary>
    public class SettingsListItemAdvanced
    {
        /// <summary>
        /// ReplaceInvalidChars
        /// </summary>
        public bool ReplaceInvalidChars { get; set; }

        /// <summary>
        /// DefaultValues
        /// </summary>
        public string DefaultValues { get; set; }

        /// <summary>
        /// MaxFileSize
        /// </summary>
        public int MaxFileSize { get; set; }

        /// <summary>
        /// MaxUploadLimit
        /// </summary>
        public int MaxUploadLimit { get; set; }

        /// <summary>
        /// AllowedTypes
        /// </summary>
        public string AllowedTypes { get; set; }

        /// <summary>
        /// Height
        /// </summary>
        public string Height { get; set; }

        /// <summary>
        /// Comment
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// DisplayResizeControl
        /// </summary>
        public bool DisplayResizeControl { get; set; }

        /// <summary>
        /// ResizeEnable
        /// </summary>
        public bool ResizeEnable { get; set; }

        /// <summary>
        /// ResizeMode
        /// </summary>
        public int ResizeMode { get; set; }

        /// <summary>
        /// ResizeMode0NewWidth
        /// </summary>
        public int ResizeMode0NewWidth { get; set; }

        /// <summary>
        /// ResizeMode0NewHeight
        /// </summary>
        public int ResizeMode0NewHeight { get; set; }

        /// <summary>
        /// ResizeMode0SmartCroppingEnable
        /// </summary>
        public bool ResizeMode0SmartCroppingEnable { get; set; }

        /// <summary>
        /// ResizeMode1Percent
        /// </summary>
        public int ResizeMode1Percent { get; set; }

        /// <summary>
        /// ResizeMode2SideType
        /// </summary>
        public int ResizeMode2SideType { get; set; }

        /// <summary>
        /// ResizeMode2Pixels
        /// </summary>
        public int ResizeMode2Pixels { get; set; }

        /// <summary>
        /// DisplayUnzipControl
        /// </summary>
        public bool DisplayUnzipControl { get; set; }

        /// <summary>
        /// UnzipArchive
        /// </summary>
        public bool UnzipArchive { get; set; }

        /// <summary>
        /// UnzipOverwrite
        /// </summary>
        public bool UnzipOverwrite { get; set; }

        /// <summary>
        /// UnzipDeleteArchive
        /// </summary>
        public bool UnzipDeleteArchive { get; set; }

        /// <summary>
        /// UnzipKeepDateTime
        /// </summary>
        public bool UnzipKeepDateTime { get; set; }

        /// <summary>
        /// AdditionalErrorMessage
        /// </summary>
        public string AdditionalErrorMessage { get; set; }

        /// <summary>
        /// ShowSetAllFilesProperties
        /// </summary>
        public bool ShowSetAllFilesProperties { get; set; }

        /// <summary>
        /// ShowOverwriteOption
        /// </summary>
        public bool ShowOverwriteOption { get; set; }

        /// <summary>
        /// Initializes a new instance of the SettingsListItemAdvanced class.
        /// </summary>
        public SettingsListItemAdvanced()
        {
            // MaxFileSize, MaxUploadLimit, AllowedTypes, DefaultValues, Height and Comment are not
            // set here, so they start at 0 or null; callers reading them must handle those values.
            ReplaceInvalidChars = true;

            // The resize control is shown but resizing starts off, so the values below take effect
            // only once ResizeEnable is set to true.
            DisplayResizeControl = true;
            ResizeEnable = false;
            // ResizeMode picks one group of the ResizeModeN settings; the default of 1 pairs with
            // ResizeMode1Percent, and the other groups keep their defaults unused until the mode
            // changes.
            ResizeMode = 1;
            ResizeMode0NewWidth = 800;
            ResizeMode0NewHeight = 600;
            ResizeMode1Percent = 50;
            // Each mode group keeps its own default so that switching modes never leaves a group
            // at 0.
            ResizeMode2SideType = 0;
            ResizeMode2Pixels = 100;

            // The unzip control is hidden and unpacking is off, so the unzip options below stay
            // inactive unless UnzipArchive is turned on.
            DisplayUnzipControl = false;
            UnzipArchive = false;
            UnzipOverwrite = true;
            UnzipDeleteArchive = true;
            UnzipKeepDateTime = true;

            // Empty rather than null, so the message can be appended to other text without a null
            // check.
            AdditionalErrorMessage = string.Empty;
            ShowSetAllFilesProperties = true;
            ShowOverwriteOption = true;
        }
    }
}
