/*
 * A SharePoint web part for creating or cloning directory users. It keeps its settings as per-user
 * personalized properties and copies them into a string-keyed Properties dictionary on the user
 * control _cc, which it loads from the control templates folder. When a certain feature is
 * activated, it also loads a second control _ss from a separately loaded assembly and sets that
 * control's properties through reflection. Both controls are added to the part, and _ss starts
 * hidden. OnPreRender swaps the two controls when _cc reports ShowEditControl, and two view-state
 * flags carry that mode and a bind-once marker across postbacks. RefreshState rebuilds the
 * dictionary from the current property values and rebinds _cc.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.HtmlControls;
using LocalizationResources = Prirador.SharePoint.ADUserCreateClone.Localization;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// Each personalizable property is stored separately for each user, and WebBrowsable(false)
    /// keeps it out of the generic property grid. The tool parts returned by GetToolParts are where
    /// the part is configured.
    /// </summary>
    [Guid("52D25380-54E7-476d-BAC7-E01C54B95CE7")]
    [CLSCompliant(false)]
    public class ADUserCCWebPart : BaseWebPart
    {
        public const string CurrentVersionPostfix = "";

        /// <summary>
        /// Stays null when the license check in CreateChildControls returns true, and also when the
        /// loaded control is not a WebPartUserControl. RefreshState tests it for null before use.
        /// </summary>
        private WebPartUserControl _cc;
        /// <summary>
        /// Set only when the feature check in CreateChildControls passes. It is set back to null
        /// when the feature assembly fails to load, so OnPreRender leaves it alone.
        /// </summary>
        private Control _ss;

        /// <summary>
        /// Used as the default until a user's personalized value replaces it. OnInit and
        /// RefreshState pass it to SetCurrentLocalization before any localized strings are read.
        /// </summary>
        private string _localization = "1033.English";
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string Localization { get { return _localization; } set { _localization = value; } }

        #region WebPart Properties
        /// <summary>
        /// Together with DomainName and Password, this account is handed to _cc through the
        /// dictionary and to _ss through its AccountName, DomainName and Password properties.
        /// </summary>
        private string _userName;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _domainName;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string DomainName
        {
            get { return _domainName; }
            set { _domainName = value; }
        }

        private string _password;
        // Sensitive: the directory account's password is left out when the part is exported.
        [Personalizable(PersonalizationScope.User, true)]
        [WebBrowsable(false)]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Like the other group and field list strings below, this value is passed to _cc unparsed.
        /// Any splitting of the string happens in code that reads the dictionary.
        /// </summary>
        private string _allowedSPUserGroups = string.Empty;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]             
        public string AllowedSPUserGroups
        {
            get { return _allowedSPUserGroups; }
            set { _allowedSPUserGroups = value; }
        }

        private Boolean _enableUserAccount;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public Boolean EnableUserAccount
        {
            get { return _enableUserAccount; }
            set { _enableUserAccount = value; }
        }

        private Boolean _passwordChangeOnNextLogon;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public Boolean PasswordChangeOnNextLogon
        {
            get { return _passwordChangeOnNextLogon; }
            set { _passwordChangeOnNextLogon = value; }
        }

        private Boolean _passwordNeverExpires;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public Boolean PasswordNeverExpires
        {
            get { return _passwordNeverExpires; }
            set { _passwordNeverExpires = value; }
        }

        private Boolean _allowCloneUsers;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public Boolean AllowCloneUsers
        {
            get { return _allowCloneUsers; }
            set { _allowCloneUsers = value; }
        }

        private string _usersForCloning = string.Empty;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string UsersForCloning
        {
            get { return _usersForCloning; }
            set { _usersForCloning = value; }
        }

        private bool _allowAddUserToADGroups;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public bool AllowAddUserToADGroups
        {
            get { return _allowAddUserToADGroups; }
            set { _allowAddUserToADGroups = value; }
        }

        private string _availableADUserGroups = string.Empty;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string AvailableADUserGroups
        {
            get { return _availableADUserGroups; }
            set { _availableADUserGroups = value; }
        }

        private bool _allowAddUserToSPGroups;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)] 
        public bool AllowAddUserToSPGroups
        {
            get { return _allowAddUserToSPGroups; }
            set { _allowAddUserToSPGroups = value; }
        }

        private string _availableSPUserGroups = string.Empty;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string AvailableSPUserGroups
        {
            get { return _availableSPUserGroups; }
            set { _availableSPUserGroups = value; }
        }

        private bool _allowAddUserToSecurityGroups;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public bool AllowAddUserToSecurityGroups
        {
            get { return _allowAddUserToSecurityGroups; }
            set { _allowAddUserToSecurityGroups = value; }
        }

        private string _availableSecurityGroups = string.Empty;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string AvailableSecurityGroups
        {
            get { return _availableSecurityGroups; }
            set { _availableSecurityGroups = value; }
        }

        private string _adFieldsForCloning = string.Empty;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        public string ADFieldsForCloning
        {
            get { return _adFieldsForCloning; }
            set { _adFieldsForCloning = value; }
        }

        private Boolean _editUserAfterCreate;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public Boolean EditUserAfterCreate
        {
            get { return _editUserAfterCreate; }
            set { _editUserAfterCreate = value; }
        }

        /// <summary>
        /// Sent both to _cc and to the CurrentFieldset property of _ss, so both controls get the
        /// same value.
        /// </summary>
        private string _currentFieldset = "";
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string CurrentFieldset
        {
            get { return _currentFieldset; }
            set { _currentFieldset = value; }
        }

        /// <summary>
        /// Kept in view state, so it lasts across postbacks of the same page but is not
        /// personalized. A missing entry reads as false. OnPreRender sets it to true, and the Close
        /// buttons set it back to false.
        /// </summary>
        public Boolean ShowEditControl
        {
            get { return ViewState["CCWebPartShowEditControl"]!=null && (Boolean)ViewState["CCWebPartShowEditControl"]; }
            set { ViewState["CCWebPartShowEditControl"] = value; }
        }

        /// <summary>
        /// Makes BindFilledControl run only once while the editor stays open. A Close click clears
        /// it, so the next time the editor opens it is bound again.
        /// </summary>
        private Boolean SSBound
        {
            get { return ViewState["CCSSBound"] != null && (Boolean)ViewState["CCSSBound"]; }
            set { ViewState["CCSSBound"] = value; }
        }



        private Boolean _sendEmailAfterCreating;
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public Boolean SendEmailAfterCreating
        {
            get { return _sendEmailAfterCreating; }
            set { _sendEmailAfterCreating = value; }
        }

        private string _emailText = "";
        [Personalizable(PersonalizationScope.User)]
        [WebBrowsable(false)]
        public string EmailText
        {
            get { return _emailText; }
            set { _emailText = value; }
        }
        #endregion

        /// <summary>
        /// GetToolParts passes this fixed ID to ADUserCCToolpart.
        /// </summary>
        public ADUserCCWebPart()
        {
            this.ID = "PriradorADUserCC";
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // This runs after base.OnInit, so the localization matching the user's personalized
            // value is active before CreateChildControls and the tool parts ask for localized
            // text.
            LocalizationResources.SetCurrentLocalization(Localization);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // When CheckLicense returns true, nothing is loaded and _cc and _ss stay null. The
            // later null checks on both fields depend on this early return.
            if (LocalizationResources.CheckLicense(this, true))
                return;

            var baseUrl = "/_controltemplates/15/PriradorADUserCC/WebpartUserControl.ascx";

            // The as cast gives null if the control loaded from the template is some other type.
            _cc = this.Page.LoadControl(baseUrl) as WebPartUserControl;
            _cc.ID = "__adUserCreateCloneWP";
            if (_cc != null)
            {
                // A new dictionary is built each time because Add throws on a duplicate key. Note
                // that the value of AllowAddUserToSecurityGroups goes under the singular key
                // "AllowAddUserToSecurityGroup", so code reading the dictionary must use that
                // spelling.
                _cc.Properties = new Dictionary<string, object>();
                _cc.Properties.Add("DomainName", DomainName);
                _cc.Properties.Add("UserName", UserName);
                _cc.Properties.Add("Password", Password);
                _cc.Properties.Add("AllowedSPUserGroups", AllowedSPUserGroups);
                _cc.Properties.Add("EnableUserAccount", EnableUserAccount);
                _cc.Properties.Add("PasswordChangeOnNextLogon", PasswordChangeOnNextLogon);
                _cc.Properties.Add("PasswordNeverExpires", PasswordNeverExpires);
                _cc.Properties.Add("AllowCloneUsers", AllowCloneUsers);
                _cc.Properties.Add("UsersForCloning", UsersForCloning);
                _cc.Properties.Add("AllowAddUserToADGroups", AllowAddUserToADGroups);
                _cc.Properties.Add("AvailableADUserGroups", AvailableADUserGroups);
                _cc.Properties.Add("AllowAddUserToSPGroups", AllowAddUserToSPGroups);
                _cc.Properties.Add("AvailableSPUserGroups", AvailableSPUserGroups);
                _cc.Properties.Add("ADFieldsForCloning", ADFieldsForCloning);
                _cc.Properties.Add("EditUserAfterCreate", EditUserAfterCreate);
                _cc.Properties.Add("CurrentFieldset", CurrentFieldset);
                _cc.Properties.Add("SendEmailAfterCreating", SendEmailAfterCreating);
                _cc.Properties.Add("EmailText", EmailText);
                _cc.Properties.Add("AllowAddUserToSecurityGroup", AllowAddUserToSecurityGroups);
                _cc.Properties.Add("AvailableSecurityGroups", AvailableSecurityGroups);
                // _cc is added before _ss, which sets their order in the part's Controls
                // collection.
                Controls.Add(_cc);

                // If the feature is not active, _ss stays null, and OnPreRender skips the editor
                // logic because it tests _ss first.
                if (LocalizationResources.IsFeatureActivated(new Guid("E99D3F32-E468-4127-B281-A4A10646FA5F")))
                {
                    // The control is loaded before its assembly is checked. The first elevated
                    // block only tests whether that assembly can be loaded. If loading throws, _ss
                    // is cleared and the error logged, and the check that follows returns before
                    // anything is added.
                    _ss = this.Page.LoadControl("/_controltemplates/15/ADConfigFeature/SSWebPartControl.ascx");

                    SPSecurity.RunWithElevatedPrivileges(
                        delegate()
                        {
                            try
                            {
                                Assembly.Load("Prirador.SharePoint.ADConfigFeature, Version=15.0.0.0, Culture=neutral, PublicKeyToken=8bcefbbaee488ca4");
                            }
                            catch (Exception x)
                            {
                                _ss = null;
                                ErrorLog.LogError(x.ToString());
                            }

                        }
                    );
                    if (_ss == null)
                        return;

                    // The assembly is loaded again inside this second elevated block, and the
                    // properties of _ss are then set by name through reflection. If a property is
                    // missing, GetProperty returns null and the CanWrite check throws. The catch
                    // below logs the error, and every later step, Controls.Add included, is
                    // skipped.
                    SPSecurity.RunWithElevatedPrivileges(
                        delegate()
                        {
                            try
                            {
                                Assembly.Load("Prirador.SharePoint.ADConfigFeature, Version=15.0.0.0, Culture=neutral, PublicKeyToken=8bcefbbaee488ca4");

                                Type cmType = _ss.GetType();
                                // UseDefaultProfile is set to false, so _ss relies on the domain,
                                // account and password passed to it here.
                                PropertyInfo pinfo = cmType.GetProperty("UseDefaultProfile");
                                if (pinfo.CanWrite)
                                    pinfo.SetValue(_ss, false, null);

                                pinfo = cmType.GetProperty("DomainName");
                                if (pinfo.CanWrite)
                                    pinfo.SetValue(_ss, DomainName, null);

                                pinfo = cmType.GetProperty("AccountName");
                                if (pinfo.CanWrite)
                                    pinfo.SetValue(_ss, UserName, null);

                                pinfo = cmType.GetProperty("Password");
                                if (pinfo.CanWrite)
                                    pinfo.SetValue(_ss, Password, null);

                                pinfo = cmType.GetProperty("CurrentFieldset");
                                if (pinfo.CanWrite)
                                    pinfo.SetValue(_ss, CurrentFieldset, null);

                                // CurrentUser is set only when _cc already holds a non-empty
                                // CreatedUserLogin. At this point that is whatever _cc holds while
                                // child controls are being created.
                                pinfo = cmType.GetProperty("CurrentUser");
                                if (pinfo.CanWrite && !string.IsNullOrEmpty(_cc.CreatedUserLogin))
                                    pinfo.SetValue(_ss, _cc.CreatedUserLogin, null);

                                Controls.Add(_ss);

                                // Both Close buttons get the same handler. It hides _ss, shows _cc
                                // again and clears ShowEditControl and SSBound, so the next
                                // opening of the editor binds it again. The handlers are attached
                                // on every request, because child controls are rebuilt on each
                                // request.
                                Button b = _ss.FindControl("btnCancel") as Button;
                                if (b != null)
                                {
                                    b.Text = LocalizationResources.GetLocalizedString("Close");
                                    b.Click +=
                                        delegate(object sender, EventArgs e)
                                        {
                                            if (_ss != null)
                                            {
                                                _ss.Visible = false;
                                                _cc.Visible = true;
                                                ShowEditControl = false;
                                                SSBound = false;
                                            }
                                        };
                                }

                                Button b2 = _ss.FindControl("btnCancel2") as Button;
                                if (b2 != null)
                                {
                                    b2.Text = LocalizationResources.GetLocalizedString("Close");
                                    b2.Click +=
                                         delegate(object sender, EventArgs e)
                                         {
                                             if (_ss != null)
                                             {
                                                 _ss.Visible = false;
                                                 _cc.Visible = true;
                                                 ShowEditControl = false;
                                                 SSBound = false;
                                             }
                                         };

                                }
                                // _ss always starts hidden. Only OnPreRender makes it visible.
                                _ss.Visible = false;
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.LogError(ex.ToString());
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// OnPreRender runs after postback event handlers, so the values pushed to _ss here are the
        /// current ones, including a CreatedUserLogin that may differ from its value during
        /// CreateChildControls.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {

            // All three conditions must hold: _ss was loaded, _cc asks for the editor, and the
            // feature is still active. Because _ss is tested first, _cc is never touched when _ss
            // is null. This matters when the license check left both fields null.
            if (_ss != null && _cc.ShowEditControl && LocalizationResources.IsFeatureActivated(new Guid("E99D3F32-E468-4127-B281-A4A10646FA5F")))
            {
                try
                {
                    Type cmType = _ss.GetType();
                    PropertyInfo pinfo = cmType.GetProperty("UseDefaultProfile");
                    if (pinfo.CanWrite)
                        pinfo.SetValue(_ss, false, null);

                    pinfo = cmType.GetProperty("DomainName");
                    if (pinfo.CanWrite)
                        pinfo.SetValue(_ss, DomainName, null);

                    pinfo = cmType.GetProperty("AccountName");
                    if (pinfo.CanWrite)
                        pinfo.SetValue(_ss, UserName, null);

                    pinfo = cmType.GetProperty("Password");
                    if (pinfo.CanWrite)
                        pinfo.SetValue(_ss, Password, null);

                    pinfo = cmType.GetProperty("CurrentFieldset");
                    if (pinfo.CanWrite)
                        pinfo.SetValue(_ss, CurrentFieldset, null);

                    pinfo = cmType.GetProperty("CurrentUser");
                    if (pinfo.CanWrite && !string.IsNullOrEmpty(_cc.CreatedUserLogin))
                        pinfo.SetValue(_ss, _cc.CreatedUserLogin, null);


                    Button b = _ss.FindControl("btnCancel") as Button;
                    if (b != null)
                    {
                        b.Text = LocalizationResources.GetLocalizedString("Close");
                    }

                    Button b2 = _ss.FindControl("btnCancel2") as Button;
                    if (b2 != null)
                    {
                        b2.Text = LocalizationResources.GetLocalizedString("Close");
                    }


                    // Only one of the two controls is visible at a time. ShowEditControl records
                    // that the editor is open.
                    _ss.Visible = true;
                    _cc.Visible = false;
                    ShowEditControl = true;
                    
                    // Example: on the first render with the editor open, SSBound is false, so
                    // BindFilledControl runs and SSBound becomes true. On later postbacks the call
                    // is skipped until a Close click resets the flag. If the method is missing,
                    // Invoke is called on null and the error is caught and logged.
                    if (!SSBound)
                    {
                        MethodInfo minfo = cmType.GetMethod("BindFilledControl");
                        minfo.Invoke(_ss, null);
                        SSBound = true;
                    }
                }
                catch (Exception x)
                {
                    ErrorLog.LogError(x.ToString());
                }
            }
            // The base method is called whether or not the editor branch ran or threw, so the
            // normal pre-render processing always happens.
            base.OnPreRender(e);
        }

        /// <summary>
        /// ToolParts
        /// </summary>
        public override ToolPart[] GetToolParts()
        {
            // The tool parts come in a fixed order: the part's own settings tool part with a
            // localized title, then AboutToolPart, then WebPartToolPart.
            ToolPart[] toolparts = new ToolPart[3];

            toolparts[0] = new ADUserCCToolpart(this.ID);
            toolparts[0].Title = LocalizationResources.GetLocalizedString("ToolpartTitle");
            toolparts[1] = new AboutToolPart();
            toolparts[2] = new WebPartToolPart();

            return toolparts;
        }

        /// <summary>
        /// Refresh web part state
        /// </summary>
        public void RefreshState()
        {
            // The localization is set again before EnsureChildControls, because that call may run
            // CreateChildControls, which reads localized strings.
            LocalizationResources.SetCurrentLocalization(Localization);
            EnsureChildControls();

            // _cc is null when the license check returned early. In that case nothing is
            // refreshed.
            if (_cc != null)
            {
                // This copies the same keys as CreateChildControls, including the singular
                // security group key. Any key added in one method has to be added in the other.
                _cc.Properties = new Dictionary<string, object>();
                _cc.Properties.Add("DomainName", DomainName);
                _cc.Properties.Add("UserName", UserName);
                _cc.Properties.Add("Password", Password);
                _cc.Properties.Add("AllowedSPUserGroups", AllowedSPUserGroups);
                _cc.Properties.Add("EnableUserAccount", EnableUserAccount);
                _cc.Properties.Add("PasswordChangeOnNextLogon", PasswordChangeOnNextLogon);
                _cc.Properties.Add("PasswordNeverExpires", PasswordNeverExpires);
                _cc.Properties.Add("AllowCloneUsers", AllowCloneUsers);
                _cc.Properties.Add("UsersForCloning", UsersForCloning);
                _cc.Properties.Add("AllowAddUserToADGroups", AllowAddUserToADGroups);
                _cc.Properties.Add("AvailableADUserGroups", AvailableADUserGroups);
                _cc.Properties.Add("AllowAddUserToSPGroups", AllowAddUserToSPGroups);
                _cc.Properties.Add("AvailableSPUserGroups", AvailableSPUserGroups);
                _cc.Properties.Add("ADFieldsForCloning", ADFieldsForCloning);
                _cc.Properties.Add("EditUserAfterCreate", EditUserAfterCreate);
                _cc.Properties.Add("CurrentFieldset", CurrentFieldset);
                _cc.Properties.Add("SendEmailAfterCreating", SendEmailAfterCreating);
                _cc.Properties.Add("EmailText", EmailText);
                _cc.Properties.Add("AllowAddUserToSecurityGroup", AllowAddUserToSecurityGroups);
                _cc.Properties.Add("AvailableSecurityGroups", AvailableSecurityGroups);
                // IsBound is cleared before BindControls so that _cc binds again from the new
                // dictionary.
                _cc.IsBound = false;
                _cc.BindControls();
            }
        }
    }
}
