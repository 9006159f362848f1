/*
 * Runs a list settings page for per-list thumbnail size, jQuery and enable options. OnInit wires
 * the Save and Cancel buttons and sets the advanced section texts. OnLoad runs the base page's
 * license check and stops if it fails; otherwise, on the first request only, it fills the controls
 * from SettingsStore or from built-in defaults. Save copies the controls into a new
 * GallerySettings keyed by the current web and list and stores it under the current site. Both
 * Save and Cancel then return to the list's edit page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Prirador.ImageGallery.License;

namespace Prirador.ImageGallery.Layouts.Prirador.ImageGallery
{
    public class ImageGallerySettings : LicensePageBase
	{
        #region Controls

        protected PlaceHolder phLicense;
        protected UserControl ifsShowThumbnails;
        protected FormattedString FormattedString1;
        protected CheckBox cbShowThumbnails;
        protected Label lblWidth;
        protected TextBox tbxThumbWidth;
        protected Label lblHeight;
        protected TextBox tbxThumbHeight;
        protected InputFormSection ifsAddvancedSettings;
        protected InputFormControl ifcAddJquery;
        protected CheckBox cbAddJquery;
        protected InputFormControl ifcIsEnable;
        protected CheckBox cbIsEnable;
        protected Button btnSave;
        protected Button btnCancel;

        #endregion

        #region Properties

        /// <summary>
        /// Builds the list edit page URL under the current web and URL-encodes the incoming List
        /// query value; Save and Cancel both redirect here.
        /// </summary>
        public override string PageToRedirectOnCancel
        {
            get
            {
                string url = SPUtility.ConcatUrls(SPContext.Current.Web.Url, "/_layouts/15/listedit.aspx?List=" + SPHttpUtility.UrlKeyValueEncode(Request.QueryString.Get("List")));
                return url;
            }
        }

        #endregion

        #region Event Handlers

        private void wireEvents()
        {
            this.btnSave.Click += new EventHandler(OnSaveClicked);
            this.btnCancel.Click += new EventHandler(OnCancelClicked);
        }

        #endregion

        #region Methods

        protected override void OnInit(EventArgs e)
        {
            // The handlers are attached during init so they are in place when postback click
            // events are raised later in the page cycle.
            wireEvents();
            loadTexts();
        }

        private void loadTexts()
        {
            this.ifsAddvancedSettings.Title = "Advanced settings";
            this.ifsAddvancedSettings.Description = "You can to prevent loading Jquery library on the page and you can disable " +
                                                     "all functionality of Prirador Thumbnail View for this library.";
            this.cbAddJquery.Text = "Add Jquery";
            this.cbIsEnable.Text = "Enable";
        }

        protected override void OnLoad(EventArgs e)
        {
            // A failed check returns before any settings are read, so the form controls keep their
            // markup values.
            var licensedSucessfully = CheckLicense(phLicense);
            if (!licensedSucessfully) return;

            // Controls are filled only on the first request; on postback the posted values must
            // survive so that OnSaveClicked reads what the user typed.
            if (!this.Page.IsPostBack)
            {
                var settings = SettingsStore.LoadSettings(SPContext.Current.Site.ID, SPContext.Current.Web.ID, SPContext.Current.ListId);
                // When nothing is stored for this list yet, thumbnails start off, jQuery is added,
                // the feature is enabled, and both sizes are taken from defaultThumbWidthValue
                // (64).
                if (settings == null)
                {
                    settings = new GallerySettings(SPContext.Current.Web.ID, SPContext.Current.ListId);
                    settings.UseThumbnails = false;
                    settings.ThumbWidth = defaultThumbWidthValue;
                    settings.ThumbHeight = defaultThumbWidthValue;
                    settings.AddJquery = true;
                    settings.IsEnabled = true;
                }
                this.cbShowThumbnails.Checked = settings.UseThumbnails;
                this.tbxThumbHeight.Text = settings.ThumbHeight.ToString();
                this.tbxThumbWidth.Text = settings.ThumbWidth.ToString();
                this.cbAddJquery.Checked = settings.AddJquery;
                this.cbIsEnable.Checked = settings.IsEnabled;
            }
        }

        private void OnSaveClicked(object sender, EventArgs e)
        {
            int height;
            // Empty or non-numeric input falls back to 64 instead of failing; for example "abc"
            // saves 64.
            if (!int.TryParse(tbxThumbHeight.Text, out height))
                height = defaultThumbWidthValue;
            int width;
            if (!int.TryParse(tbxThumbWidth.Text, out width))
                width = defaultThumbWidthValue;
            var showImagesInThumbnails = cbShowThumbnails.Checked;
            var isAddJquery = cbAddJquery.Checked;
            var isEnable = cbIsEnable.Checked;

            // A fresh object is built rather than updating the loaded one, so every saved field
            // comes from the form; the store call gets the site id while the object carries the
            // web and list ids.
            var imageGallarySetings = new GallerySettings(SPContext.Current.Web.ID, SPContext.Current.ListId);
            imageGallarySetings.UseThumbnails = showImagesInThumbnails;
            imageGallarySetings.ThumbWidth = width;
            imageGallarySetings.ThumbHeight = height;
            imageGallarySetings.IsEnabled = isEnable;
            imageGallarySetings.AddJquery = isAddJquery;
            SettingsStore.SaveSettings(SPContext.Current.Site.ID, imageGallarySetings);

            RedirectToSettingsPage();
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            RedirectToSettingsPage();
        }

        private void RedirectToSettingsPage()
        {
            SPUtility.Redirect(PageToRedirectOnCancel, SPRedirectFlags.Default, HttpContext.Current);
        }

        #endregion

        /// <summary>
        /// Fallback size used both for first-time defaults and for size input that cannot be
        /// parsed.
        /// </summary>
        readonly int defaultThumbWidthValue = 64;
    }
}
