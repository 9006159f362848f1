/*
 * Builds the edit pane for the AD user create/clone web part. CreateChildControls loads a
 * ToolpartTemplate user control and fills its LocalProperties dictionary from the selected web
 * part's settings. ApplyChanges reads the edited values back from the template's Properties and
 * writes them onto the web part. Booleans travel as strings, so every flag written with ToString
 * must parse back with Boolean.Parse. The keys used in SetToolPartData and ApplyChanges must match
 * exactly, and every key ApplyChanges reads except AvailableSecurityGroups is read without a
 * presence check.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint;

namespace Prirador.SharePoint.ADUserCreateClone
{
    [System.CLSCompliant(false)]
    public class ADUserCCToolpart : ToolPart
    {
        /// <summary>
        /// Template control created in CreateChildControls; ApplyChanges calls EnsureChildControls
        /// so this is assigned before it is read.
        /// </summary>
        protected ToolpartTemplate toolPart;
        private ADUserCCWebPart _webPart;

        public ADUserCCToolpart(string tpId)
        {
            // The ID is derived from the caller's id, e.g. "wp1" gives "wp1_EditorPart".
            this.ID = tpId + "_EditorPart";
            this.Title = Localization.GetLocalizedString("ToolpartTitle");

        }
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The cast throws InvalidCastException if the tool pane's selected part is not an
            // ADUserCCWebPart.
            _webPart = (ADUserCCWebPart)ParentToolPane.SelectedWebPart;

            string ascxPath = @"/_controltemplates/15/PriradorADUserCC/ToolpartTemplate.ascx";
            // The as cast yields null if the loaded control is not a ToolpartTemplate, in which
            // case nothing is added to Controls.
            toolPart = this.Page.LoadControl(ascxPath) as ToolpartTemplate;
            if (toolPart != null)
            {
                toolPart.ID = "MainToolpart"; //must have unique ID

                //Getting all settings
                SetToolPartData(toolPart, _webPart);

                this.Controls.Add(toolPart);
            }
        }

        /// <summary>
        /// Copies each web part setting into a new dictionary keyed by setting name, with strings
        /// as they are and booleans as "True" or "False" via ToString. Because a fresh dictionary
        /// is built on each call, Add never meets a duplicate key left from an earlier call.
        /// </summary>
        private void SetToolPartData(ToolpartTemplate template, ADUserCCWebPart _webPart)
        {

            template.LocalProperties = new Dictionary<string, object >();
            template.LocalProperties.Add("DomainName", _webPart.DomainName);
            template.LocalProperties.Add("UserName", _webPart.UserName);
            template.LocalProperties.Add("Password", _webPart.Password);
            template.LocalProperties.Add("Localization", _webPart.Localization);
            template.LocalProperties.Add("AllowedSPUserGroups", _webPart.AllowedSPUserGroups);
            template.LocalProperties.Add("EnableUserAccount", _webPart.EnableUserAccount.ToString());
            template.LocalProperties.Add("PasswordChangeOnNextLogon", _webPart.PasswordChangeOnNextLogon.ToString());
            template.LocalProperties.Add("PasswordNeverExpires", _webPart.PasswordNeverExpires.ToString());
            template.LocalProperties.Add("AllowCloneUsers", _webPart.AllowCloneUsers.ToString());
            template.LocalProperties.Add("UsersForCloning", _webPart.UsersForCloning);
            template.LocalProperties.Add("AllowAddUserToADGroups", _webPart.AllowAddUserToADGroups.ToString());
            template.LocalProperties.Add("AvailableADUserGroups", _webPart.AvailableADUserGroups);
            template.LocalProperties.Add("AllowAddUserToSPGroups", _webPart.AllowAddUserToSPGroups.ToString());
            template.LocalProperties.Add("AvailableSPUserGroups", _webPart.AvailableSPUserGroups);
            template.LocalProperties.Add("ADFieldsForCloning", _webPart.ADFieldsForCloning);
            template.LocalProperties.Add("EditUserAfterCreate", _webPart.EditUserAfterCreate.ToString());
            template.LocalProperties.Add("CurrentFieldset", _webPart.CurrentFieldset);
            template.LocalProperties.Add("SendEmailAfterCreating", _webPart.SendEmailAfterCreating.ToString());
            template.LocalProperties.Add("EmailText", _webPart.EmailText);
            // The key is singular here although the property is plural; ApplyChanges reads the
            // same singular key.
            template.LocalProperties.Add("AllowAddUserToSecurityGroup", _webPart.AllowAddUserToSecurityGroups.ToString());  
            template.LocalProperties.Add("AvailableSecurityGroups", _webPart.AvailableSecurityGroups);
        }

        /// <summary>
        /// Apply all updates from the UI to the object model
        /// </summary>
        public override void ApplyChanges()
        {
            // Runs CreateChildControls if it has not run yet, so toolPart is set before its
            // Properties are read.
            EnsureChildControls();

            // Re-read from the tool pane rather than relying on the field set in
            // CreateChildControls.
            this._webPart = (ADUserCCWebPart)ParentToolPane.SelectedWebPart;

            this._webPart.DomainName = toolPart.Properties["DomainName"].ToString(); 

            this._webPart.UserName = toolPart.Properties["UserName"].ToString();

            this._webPart.Password = toolPart.Properties["Password"].ToString();

            this._webPart.Localization = toolPart.Properties["Localization"].ToString();

            this._webPart.AllowedSPUserGroups = toolPart.Properties["AllowedSPUserGroups"].ToString();

            // Boolean.Parse accepts "True" or "False" in any case and throws FormatException on
            // anything else, such as an empty string.
            this._webPart.EnableUserAccount = Boolean.Parse(toolPart.Properties["EnableUserAccount"].ToString());

            this._webPart.PasswordChangeOnNextLogon = Boolean.Parse(toolPart.Properties["PasswordChangeOnNextLogon"].ToString());

            this._webPart.PasswordNeverExpires = Boolean.Parse(toolPart.Properties["PasswordNeverExpires"].ToString());

            this._webPart.AllowCloneUsers = Boolean.Parse(toolPart.Properties["AllowCloneUsers"].ToString());

            this._webPart.UsersForCloning = toolPart.Properties["UsersForCloning"].ToString();

            this._webPart.AllowAddUserToADGroups = Boolean.Parse(toolPart.Properties["AllowAddUserToADGroups"].ToString());

            this._webPart.AvailableADUserGroups = toolPart.Properties["AvailableADUserGroups"].ToString();

            this._webPart.AllowAddUserToSPGroups = Boolean.Parse(toolPart.Properties["AllowAddUserToSPGroups"].ToString());

            this._webPart.AvailableSPUserGroups = toolPart.Properties["AvailableSPUserGroups"].ToString();

            this._webPart.ADFieldsForCloning = toolPart.Properties["ADFieldsForCloning"].ToString();

            this._webPart.EditUserAfterCreate = Boolean.Parse(toolPart.Properties["EditUserAfterCreate"].ToString());

            this._webPart.CurrentFieldset = toolPart.Properties["CurrentFieldset"].ToString();

            this._webPart.SendEmailAfterCreating = Boolean.Parse(toolPart.Properties["SendEmailAfterCreating"].ToString());

            this._webPart.EmailText = toolPart.Properties["EmailText"].ToString();

            this._webPart.AllowAddUserToSecurityGroups = Boolean.Parse(toolPart.Properties["AllowAddUserToSecurityGroup"].ToString());

            // Only this key is checked for presence; when it is absent, the web part's
            // AvailableSecurityGroups is set to null rather than left as it was.
            if (toolPart.Properties.ContainsKey("AvailableSecurityGroups"))
            {
                this._webPart.AvailableSecurityGroups = toolPart.Properties["AvailableSecurityGroups"].ToString();
            }
            else
            {
                this._webPart.AvailableSecurityGroups = null;
            }


                //Set all settings
                toolPart.LocalProperties = toolPart.Properties;

            // RefreshState runs only once all settings, including the copy back into
            // LocalProperties, are in place.
            this._webPart.RefreshState();

            base.ApplyChanges();

        }
    }
}
