/*
 * Defines a SharePoint web part that loads an ascx user control, copies its per-user directory
 * settings into it, and builds LDAP searchers for it. A shared base class supplies an ASP.NET AJAX
 * ScriptManager and a per-instance validation summary for reporting errors. OnInit sets the
 * license localization before CreateChildControls loads the control. RefreshWebPart repeats that
 * localization step and pushes the current property values into an already-created control.
 * CreateSearcher picks an account and password from either the stored default login or the part's
 * own properties. It binds to the user's current domain when that domain is known.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

#endregion

namespace Prirador.SharePoint.ADConfigFeature
{
    [CLSCompliant(false)]
	public class AdWebPart : BaseWebPart
	{
        public const string CurrentVersionPostfix = "";

        #region **********************   Parameters         ***********************

        [WebBrowsable(false)]
        [Personalizable(true)]
        [WebPartStorage(Storage.Shared)]
        public string[] Localization
        {
            get
            {
                try
                {
                    var list = new List<string>();
                    // Each entry becomes "LCID.FirstWordOfDisplayName"; for example, 1033 with
                    // display name "English (United States)" yields "1033.English".
                    var langs = SPContext.Current.Web.CurrentUser.LanguageSettings.PreferredDisplayLanguages;
                    // When the first preferred language has an LCID below 1000, or no preferences
                    // exist, the site's regional locale supplies the single entry instead.
                    if (langs == null || langs.Count == 0 || langs[0].LCID < 1000)
                    {
                        uint uiLCID = SPContext.Current.RegionalSettings.LocaleId;
                        var secondPart = new CultureInfo((int)uiLCID).DisplayName.Split(' ').First();
                        return new []{string.Format("{0}.{1}", uiLCID, secondPart)};
                    }
                    foreach (SPLanguage cult in langs)
                    {
                        // Languages with LCIDs below 1000 are skipped, so the returned array can
                        // be empty even when langs is not.
                        if (cult.LCID >= 1000)
                        {
                            var secondPart = new CultureInfo(cult.LCID).DisplayName.Split(' ').First();
                            list.Add(string.Format("{0}.{1}", cult.LCID, secondPart));
                        }
                    }
                    return list.ToArray();
                }
                catch (Exception)
                {
                    // The setter only writes this fallback array, and the getter returns it only
                    // when the lookup throws.
                    return defaultValue;
                }
            }
            set { defaultValue = value; }
        }

        private string[] defaultValue = new[] {"1033.English"};
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool UseDefaultProfile { get; set; }

        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string DomainName { get; set; }

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string AccountName { get; set; }

        // Sensitive: the directory account's password is left out when the part is exported.
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User, true)]
        public string Password { get; set; }

        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string CurrentFieldset { get; set; }

        internal string CurrentDomain
        {
            get
            {
                // The domain is derived once per view state and cached there, so a value assigned
                // through the setter overrides derivation.
                if (string.IsNullOrEmpty((string)ViewState["SSCurrentDomain"]))
                {
                    string loginname = SPContext.Current.Web.CurrentUser.LoginName;
                    if (loginname.IndexOf("|") >= 0)
					{
						string[] loginNameParts = loginname.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						if (loginNameParts != null && loginNameParts.Length > 1)
						{
							if (loginNameParts[1].IndexOf("\\") >= 0)
							{
								ViewState["SSCurrentDomain"] = loginNameParts[1].Substring(0, loginNameParts[1].IndexOf("\\"));
							}
							else return null;
						}
						else return null;
					}
                    else if (loginname.IndexOf("\\") >= 0)
                        ViewState["SSCurrentDomain"] = loginname.Substring(0, loginname.IndexOf("\\"));
                }
                return (string)ViewState["SSCurrentDomain"];
            }
            set { ViewState["SSCurrentDomain"] = value; }
        }

        #endregion

        public AdWebPart()
            : base()
        {
			this.ID = "ADSSWebPart";
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
			LicenseHelper.SetCurrentLocalization(Localization);
        }

        #region **********************   Tool parts         ***********************

        public override ToolPart[] GetToolParts()
        {
			// The custom settings tool part comes first, the about part second, and the standard
			// web part properties last.
			var parts = new ToolPart[3];
			var prop = new WebPartToolPart();
			parts[2] = prop;
			parts[0] = new ADSSToolpart(this.ID);
			parts[1] = new AboutToolPart();
			return parts;
        }

        #endregion
		
        #region **********************   UserControl       ***********************

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
			// When CheckLicense returns true, no user control is loaded and userControl stays
			// null, which RefreshWebPart checks for.
			if (LicenseHelper.CheckLicense(this, true)) return;
            string uc = "/_controltemplates/15/ADConfigFeature/SSWebPartControl.ascx";
            userControl = (SSWebPartControl)this.Page.LoadControl(uc);
            userControl.ID = "__adSSConfigWP";
            userControl.AccountName = this.AccountName;
            userControl.DomainName = this.DomainName;
            userControl.Password = this.Password;
            userControl.UseDefaultProfile = this.UseDefaultProfile;
            userControl.CurrentFieldset = this.CurrentFieldset;
            this.Controls.Add(userControl);
        }

		public void RefreshWebPart()
		{
			LicenseHelper.SetCurrentLocalization(Localization);
			// EnsureChildControls may run CreateChildControls here, so the copies below can
			// overwrite values it has just set.
			this.EnsureChildControls();
			if (userControl == null)
				return;
			userControl.AccountName = this.AccountName;
			userControl.DomainName = this.DomainName;
			userControl.Password = this.Password;
			userControl.UseDefaultProfile = this.UseDefaultProfile;
			userControl.CurrentFieldset = this.CurrentFieldset;
			userControl.IsBound = false;
		}
		
        public SSWebPartControl userControl;

        #endregion

        #region **********************     Tools      ***********************

        internal DirectorySearcher CreateSearcher(string filter)
        {
            var cred = ActiveDirectoryConfigSetup.LoadDefaultLoginInfo();
            // The stored default login is used only when UseDefaultProfile is set and a login was
            // found; otherwise the part's own AccountName is used.
            string accountname = (UseDefaultProfile && cred != null) ? cred.AccountName : AccountName;
            // When the user's domain differs from the configured DomainName, the account is
            // qualified with a domain. For example, DomainName "A", AccountName "svc" and current
            // domain "B" give "A\svc".
            if (!string.IsNullOrEmpty(CurrentDomain) && CurrentDomain != DomainName)
            {
                if (UseDefaultProfile && cred != null)
                {
                    accountname = cred.DomainName + "\\" + cred.AccountName;
                }
                else accountname = DomainName+ "\\" + AccountName;
            }
            DirectoryEntry direntry = null;
            try
            {
                // The bind path prefers the user's current domain and falls back to the configured
                // domain; with UseDefaultProfile but no stored login, the method returns null.
                if (UseDefaultProfile)
                {
                    if (cred != null)
                    {
                        if (!string.IsNullOrEmpty(CurrentDomain))
                            direntry = new DirectoryEntry("LDAP://" + CurrentDomain, accountname, cred.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        else
                            direntry = new DirectoryEntry("LDAP://" + cred.DomainName, accountname, cred.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                    else return null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(CurrentDomain))
                        direntry = new DirectoryEntry("LDAP://" + CurrentDomain, accountname, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    else
                        direntry = new DirectoryEntry("LDAP://" + DomainName, accountname, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                }
                // FindOne runs the filter once against the new entry, so bind or query errors show
                // up here before a searcher is returned.
                try
                {
                    DirectorySearcher testSearcher = new DirectorySearcher(direntry, filter);
                    testSearcher.FindOne();
                }
                catch
                {
                    if (UseDefaultProfile)
                    {
                        if (cred != null)
                        {
                            if (!string.IsNullOrEmpty(CurrentDomain))
                                direntry = new DirectoryEntry("LDAP://" + CurrentDomain, accountname, cred.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                            else
                                direntry = new DirectoryEntry("LDAP://" + cred.DomainName, accountname, cred.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        }
                        else return null;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(CurrentDomain))
                            direntry = new DirectoryEntry("LDAP://" + CurrentDomain, accountname, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        else
                            direntry = new DirectoryEntry("LDAP://" + DomainName, accountname, Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                }
            }
            catch (Exception ex)
            {
				// Any other failure is traced and reported to callers as a null searcher.
				TraceHelper.TraceMessage("VADSSWP: " + ex);
                return null;
            }
            return new DirectorySearcher(direntry, filter);
        }
        #endregion
    }

	[CLSCompliant(false)]
	public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart
	{
		private string validationID;
		private System.Web.UI.WebControls.ValidationSummary validationSummary;
		private ScriptManager ajaxManager;

		protected internal Guid WebPartStorageKey
		{
			get
			{
				return base.StorageKey;
			}
		}

		public ScriptManager AjaxManagerValue
		{
			get
			{
				return this.ajaxManager;
			}
			set
			{
				this.ajaxManager = value;
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// An existing page-level ScriptManager is reused, since a page can hold only one;
			// inside a WebPartPreview parent none is created.
			this.ajaxManager = ScriptManager.GetCurrent(this.Page);
			bool flag = this.Parent is WebPartPreview;

			if (this.ajaxManager == null && !flag)
			{
				this.ajaxManager = new ScriptManager();
				this.ajaxManager.EnablePartialRendering = true;
				this.ajaxManager.EnableScriptGlobalization = true;
				this.ajaxManager.EnableScriptLocalization = true;
				// The startup script saves the form's original action and sets a flag read by
				// SharePoint's form submit wrapper.
				ScriptManager.RegisterStartupScript(
					 this, typeof(AjaxBasePart), "UpdatePanelFixup", "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);

				if (Page.Form != null)
				{
					string postOnClickScript = Page.Form.Attributes["onsubmit"];
					// Dropping the leading "return" keeps the wrapper's return value from deciding
					// whether the form submits.
					if (!String.IsNullOrEmpty(postOnClickScript) && postOnClickScript == "return _spFormOnSubmitWrapper();")
					{
						Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
					}
					// Inserting at index 0 places the ScriptManager ahead of every other form
					// control, as ASP.NET AJAX requires.
					Page.Form.Controls.AddAt(0, this.ajaxManager);
				}
			}
		}


		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			// The Contains check prevents a second summary when CreateChildControls runs again on
			// the same instance.
			if (!this.Controls.Contains(this.validationSummary))
			{
				// A fresh GUID validation group per instance keeps this summary from listing
				// validators that belong to other parts on the page.
				this.validationID = Guid.NewGuid().ToString();
				this.validationSummary = new System.Web.UI.WebControls.ValidationSummary();
				this.validationSummary.ID = "_ErrorContainer";
				this.validationSummary.ValidationGroup = this.validationID;
				this.validationSummary.BorderStyle = System.Web.UI.WebControls.BorderStyle.Solid;
				this.validationSummary.BorderWidth = System.Web.UI.WebControls.Unit.Pixel(3);
				this.validationSummary.BorderColor = Color.Red;
				this.Controls.Add(this.validationSummary);
			}
		}

		public void RegisterError(string message)
		{
			if (this.Controls.Contains(this.validationSummary))
			{
				int val;
				// The counter lives in HttpContext.Items, so it is shared by every part in the
				// same request and restarts at each request; the first error gets ID "_Error_1".
				if (HttpContext.Current.Items["GetUniqueControlId"] != null)
				{
					val = (int)HttpContext.Current.Items["GetUniqueControlId"];
				}
				else
				{
					val = 0;
				}
				val++;
				HttpContext.Current.Items["GetUniqueControlId"] = val;

				CustomValidator error = new CustomValidator();
				error.ID = "_Error_" + val;
				error.ValidationGroup = this.validationID;
				// The validator is already invalid and renders nothing itself, so its message
				// appears only in this part's validation summary.
				error.Display = ValidatorDisplay.None;
				error.IsValid = false;
				error.ErrorMessage = message;

				this.Controls.Add(error);
			}
			else SPUtility.TransferToErrorPage("The CreateChildControls function of the AjaxBasePart has not been called.  You probably need to add \"base.CreateChildControls()\" to the top of your CreateChildControls override.");
		}
	}

	[CLSCompliant(false)]
	public class BaseWebPart : AjaxBasePart
	{
		private object license;

		/// <summary>
		/// Holds an opaque license object for derived parts; the class neither reads it nor checks
		/// it.
		/// </summary>
		protected internal object License
		{
			get
			{
				return this.license;
			}
			set
			{
				this.license = value;
			}
		}
	}
	
}
