/*
 * Tool pane editor for the directory settings web part. CreateChildControls loads the
 * ToolPart.ascx template and fills it from the selected ADConfigWebPart. ApplyChanges copies the
 * edited values back onto that part, reloads the template from the part, and asks the part to
 * rebuild its display. The form and the rendered control then both show the settings as stored.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using System.DirectoryServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.Web.Hosting;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.ADConfigFeature
{
    internal class ConfigEditorPart : ToolPart
    {
        protected ToolpartTemplate templateControl;
        private RadioButtonList TypeOfSource;
        private TextBox Domain;
        private TextBox Username;
        private TextBox Password;
        private CheckBoxList SiteGroups;
        private TextBox OrganozationUnit;
        private DropDownList fieldsetDdl;
        ADConfigWebPart o_webpart;

        /// <summary>
        /// The editor's ID is the part's ID plus a suffix, e.g. "PriradorADConfig" gives
        /// "PriradorADConfig_EditorPart", so it stays distinct within the pane.
        /// </summary>
        public ConfigEditorPart(String webpart_id)
        {
            this.ID = webpart_id + "_EditorPart";
            this.Title = ADConfigResources.PriradorUserServicesSettings;
        }

        protected override void CreateChildControls()
        {
            o_webpart = (ADConfigWebPart)this.ParentToolPane.SelectedWebPart;
            // The as-cast gives null for a control of another type, in which case no editor is
            // added to the pane.
            this.templateControl = this.Page.LoadControl("/_controltemplates/15/ADConfigFeature/ToolPart.ascx") as ToolpartTemplate;
            if (templateControl != null)
            {
                // The IsBound flag limits the fill from the part to a template that is not yet
                // marked bound, so a bound template keeps the values it holds.
                if (!templateControl.IsBound)
                {
                    templateControl.LoadFromWebPart(o_webpart);
                    templateControl.IsBound = true;
                }
                this.Controls.Add(templateControl);
            }
        }

        public override void ApplyChanges()
        {
            // EnsureChildControls makes sure templateControl has been created by
            // CreateChildControls before its values are read.
            this.EnsureChildControls();
            SPUser user = SPContext.Current.Web.CurrentUser;      
            o_webpart = (ADConfigWebPart)this.ParentToolPane.SelectedWebPart;
            o_webpart.UseDefaultProfile = templateControl.UseDefaultProfile;
            o_webpart.DomainName = templateControl.DomainName;
            o_webpart.AccountName = templateControl.AccountName;
            // The page does not hold the stored password (a password box renders none): an empty box keeps it.
            o_webpart.Password = string.IsNullOrEmpty(templateControl.Password) ? o_webpart.Password : templateControl.Password;
            o_webpart.SiteGroups = templateControl.SiteGroups;
            o_webpart.OrganizationUnitPath = templateControl.OrganozationUnitPath;
            o_webpart.CurrentFieldset = templateControl.CurrentFieldset;
            o_webpart.MaxULHeight = templateControl.MaxUserListHeight;
            o_webpart.ShowInactiveUsers = templateControl.ShowInactiveUsers;
            o_webpart.SearchResultsCount = templateControl.SearchResultsCount;
            o_webpart.ShowCreateUserLink = templateControl.ShowCreateUserLink;
            o_webpart.CCPageUrl = templateControl.CCPageUrl;
            // Refilling the template from the part makes the form show the values now stored, and
            // RefreshWebPart then pushes them into the part's display control.
            templateControl.LoadFromWebPart(o_webpart);
            o_webpart.RefreshWebPart();
        }
    }
}
