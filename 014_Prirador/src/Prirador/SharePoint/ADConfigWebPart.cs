/*
 * Web part that shows directory users from settings stored per user through personalization.
 * CreateChildControls loads a WebPartControl and passes it those settings, and RefreshWebPart
 * pushes them again after ConfigEditorPart applies edits. OnInit sets the license helper's
 * localization and builds the search settings from URLs under the current web, which must happen
 * before the child control receives them. CreateDirectorySearcher builds an LDAP searcher from one
 * of two sources: the default login info that ActiveDirectoryConfigSetup loads, or the part's own
 * domain and credentials.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Web;
using System.Security.Authentication;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using Prirador.SharePoint.ADConfigFeature;
using System.Web.Hosting;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint
{   
    [CLSCompliant(false)]
	public class ADConfigWebPart : BaseWebPart
	{
        /// <summary>
        /// Fallback that the Localization getter returns only when reading the user's or site's
        /// language settings throws. The setter writes here.
        /// </summary>
        string[] localization = new string[] { "1033.English" };
        [Personalizable(true)]
        [WebBrowsable(false)]
        [WebPartStorage(Storage.Shared)]
        public string[] Localization
        {
            get 
            {
                try
                {
                    List<string> locblist = new List<string>();
                   
                    SPLanguageCollection langs = SPContext.Current.Web.CurrentUser.LanguageSettings.PreferredDisplayLanguages;
                    // Only the first preferred language decides the branch. With no list, or a
                    // first LCID below 1000, the site's regional locale becomes the single entry.
                    if (langs == null || langs.Count == 0 || langs[0].LCID < 1000)// if it is custorm language, take default culture
                    {
                        uint cultureID = SPContext.Current.RegionalSettings.LocaleId;
                        string name = (new CultureInfo((int)cultureID)).DisplayName.Split(' ').First();
                        string loc = String.Format("{0}.{1}", cultureID, name);
                        return new string[] { loc };
                    }
                    else
                    {
                        foreach (SPLanguage lang in langs)
                        {
                            // Later languages below 1000 are skipped, so the result can be shorter
                            // than the preference list. Because the first language passed the
                            // check above, the array is never empty here.
                            if (lang.LCID >= 1000)
                            {
                                string name = (new CultureInfo(lang.LCID)).DisplayName.Split(' ').First();
                                string loc = String.Format("{0}.{1}", lang.LCID, name);
                                locblist.Add(loc); 
                            }
                        } 
                    }
                   
                    return locblist.ToArray();
                }
                catch
                {
                    // Any failure, such as no current context or no signed-in user, lands here.
                    return localization; // default value
                }
            }
            set 
            {
                localization = value;
            }
        }

        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public bool UseDefaultProfile { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string DomainName { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string AccountName { get; set; }

        // Sensitive: the directory account's password is left out when the part is exported.
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User, true)]
        public string Password { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public List<string> SiteGroups { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string OrganizationUnitPath { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string CurrentFieldset { get; set; }

        /// <summary>
        /// 400 applies until a user saves another value, and it is copied into the user control's
        /// MaxULHeight.
        /// </summary>
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public int MaxULHeight { get; set; } = 400;

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool ShowInactiveUsers { get; set; }

        /// <summary>
        /// OnInit rebuilds this on every request, so any personalized value is replaced by one tied
        /// to the current web, raw URL and storage key.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public SearchSettings UsersSearchSettings { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
		public int SearchResultsCount { get; set; } = -1;

        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public bool ShowCreateUserLink { get; set; }

        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string CCPageUrl { get; set; } = "";


		public ADConfigWebPart()
		{
            this.ID = "PriradorADConfig";          
        }

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);           
            // The localization list is handed to the license helper before any child controls are
            // created.
            LicenseHelper.SetCurrentLocalization(this.Localization);
            this.UsersSearchSettings = new SearchSettings(SPContext.Current.Web.ID, HttpContext.Current.Request.RawUrl, this.WebPartStorageKey, SPContext.Current.Web.Url + "/_vti_bin/ADConfigFeature/SearchUsersService.asmx",
                SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/user.png",
                SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/user-inactive.png",
                SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou.png",
                SPContext.Current.Web.Url + "/_layouts/15/images/ADConfigFeature/ou-grey.png");
        }       

        public override ToolPart[] GetToolParts()
		{
            // The array index sets the pane order: the settings editor first, the about part
            // second, and the standard web part properties last.
            ToolPart[] toolparts = new ToolPart[3];
            WebPartToolPart wptp = new WebPartToolPart();
            toolparts[2] = wptp;
            toolparts[0] = new ConfigEditorPart(this.ID);
            toolparts[1] = new AboutToolPart();
			return toolparts;
		}
    
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);          
        }

        public WebPartControl userControl;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // A true result from CheckLicense returns here without loading the user control, which
            // leaves userControl null. RefreshWebPart tests for that case.
            if (LicenseHelper.CheckLicense(this, true))
                return;                 
            
            var ctrlref = "~/_controltemplates/15/ADConfigFeature/WebPartControl.ascx";
            // The direct cast throws InvalidCastException if the template's control is not a
            // WebPartControl.
            userControl = (WebPartControl)Page.LoadControl(ctrlref);
            userControl.ID = "__adConfigWP";            
            userControl.AccountName = AccountName;
            userControl.DomainName = DomainName;
            userControl.Password = Password;
            userControl.UseDefaultProfile = UseDefaultProfile;
            userControl.SiteGroups = SiteGroups;
            userControl.OrganizationUnitPath = OrganizationUnitPath;
            userControl.CurrentFieldset = CurrentFieldset;
            userControl.MaxULHeight = MaxULHeight;
            userControl.ShowInactiveUsers = ShowInactiveUsers;
            userControl.UsersSearchSettings = UsersSearchSettings;
            userControl.ShowCreateUserLink = ShowCreateUserLink;
            userControl.CCPageUrl = CCPageUrl;
            Controls.Add(userControl);            
        }

        /// <summary>
        /// ConfigEditorPart.ApplyChanges calls this to push new settings into an already built
        /// control and bind it again.
        /// </summary>
        public void RefreshWebPart()
        {
            LicenseHelper.SetCurrentLocalization(this.Localization);
            // EnsureChildControls builds the control first if needed, but the license path can
            // still leave it null.
            this.EnsureChildControls();
            if (this.userControl == null)
                return;
            this.userControl.AccountName = AccountName;
            this.userControl.DomainName = DomainName;
            this.userControl.Password = Password;
            this.userControl.UseDefaultProfile = UseDefaultProfile;
            this.userControl.SiteGroups = SiteGroups;
            this.userControl.OrganizationUnitPath = OrganizationUnitPath;
            this.userControl.CurrentFieldset = CurrentFieldset;
            // Clearing CurrentUser and IsBound and hiding the tabs panel resets the control's view
            // state before BindUsers runs with the new settings.
            this.userControl.CurrentUser = String.Empty;
            this.userControl.IsBound = false;
            this.userControl.MaxULHeight = MaxULHeight;
            this.userControl.DisplayTabsPanel(false);
            this.userControl.ShowInactiveUsers = ShowInactiveUsers;
            this.userControl.UsersSearchSettings = UsersSearchSettings;
            this.userControl.ShowCreateUserLink = ShowCreateUserLink;
            this.userControl.CCPageUrl = CCPageUrl;
            this.userControl.BindUsers();
        }        

        /// <summary>
        /// Returns null in two cases: the default profile is chosen but LoadDefaultLoginInfo gave
        /// nothing, or building the entry throws. Callers must handle null.
        /// </summary>
        internal DirectorySearcher CreateDirectorySearcher(String strFilter)
        {           
            // Default login info is loaded on each call, whether or not UseDefaultProfile is set.
            DefaultLoginInfo di = ActiveDirectoryConfigSetup.LoadDefaultLoginInfo();
            DirectoryEntry directoryEntry = null;
            try
            {
                if (UseDefaultProfile)
                {
                    if (di != null)
                    {
                        directoryEntry = new DirectoryEntry("LDAP://" + di.DomainName, di.AccountName, di.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    directoryEntry = new DirectoryEntry("LDAP://" + DomainName, AccountName, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                }

                try
                {
                    // FindOne runs a test search with the filter, and a bind or search error
                    // thrown here lands in the inner catch.
                    var t = new DirectorySearcher(directoryEntry, strFilter);
                    t.FindOne();
                }
                catch
                {
                    // After a failed test, a new DirectoryEntry is built from the same source and
                    // credentials. It is used for the returned searcher without a second test.
                    if (UseDefaultProfile)
                    {
                        if (di != null)
                        {
                            directoryEntry = new DirectoryEntry("LDAP://" + di.DomainName, di.AccountName, di.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        directoryEntry = new DirectoryEntry("LDAP://" + DomainName, AccountName, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                }

            }
            catch (Exception ex)
            {                
                // Errors outside the test search are traced and turn into a null result.
                TraceHelper.TraceMessage(ex.ToString());
                return null;
            }

            // The returned searcher starts at the entry with the given filter. Properties to load,
            // scope and paging stay at their defaults for the caller to set.
            return new DirectorySearcher(directoryEntry, strFilter);
        }
	}
}
