using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;
using System.Xml.XPath;

namespace Prirador.SharePoint.ADConfigFeature
{
    /// <summary>
    /// Editor form for ADConfigWebPart settings. LoadFromWebPart copies a part's values into the
    /// controls, and the read-only properties turn the posted values back into typed settings with
    /// defaults. Page_Init attaches the profile-source handler that shows the specific-login panel
    /// only when "UseDefault" is not chosen, and LoadFromWebPart applies the same rule when it
    /// fills the form. Site-group choices come from the root web's site groups and are editable
    /// only by site collection administrators. The create-user options are enabled only when a
    /// particular site collection feature is active; otherwise their getters give false and an
    /// empty string.
    /// </summary>
    public class ToolpartTemplate : System.Web.UI.UserControl
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl divSpecificLogin;
        protected System.Web.UI.WebControls.RadioButtonList upSource;
        protected System.Web.UI.WebControls.TextBox tbDomainName;
        protected System.Web.UI.WebControls.TextBox tbAccountName;
        protected System.Web.UI.WebControls.TextBox tbPassword;
        protected System.Web.UI.WebControls.DropDownList ddlFieldsets;
        protected System.Web.UI.WebControls.CheckBoxList cblSiteGroups;
        protected System.Web.UI.WebControls.TextBox tbOrganizationUnitPath;
        protected System.Web.UI.WebControls.TextBox tbMaxULHeight;
        protected System.Web.UI.WebControls.CheckBox cbShowInactiveUsers;
        protected System.Web.UI.WebControls.TextBox tbSearchResultsCount;
        protected System.Web.UI.WebControls.CheckBox cbShowCreateUserLink;
        protected System.Web.UI.WebControls.TextBox tbCCPageUrl;

        /// <summary>
        /// Kept in view state so it survives postbacks; it reads false until the property has been
        /// assigned.
        /// </summary>
        public bool IsBound
        {
            get
            {
                return ((ViewState["IsBound"] != null) && ((bool)ViewState["IsBound"]));
            }
            set
            {
                ViewState["IsBound"] = true;
            }
        }

        public bool UseDefaultProfile
        {
            get
            {
                // "UseDefault" must match the value of an upSource item; LoadFromWebPart selects
                // that value or "UseSpecific".
                return (upSource.SelectedValue == "UseDefault");
            }
        }
        public string DomainName
        {
            get
            {
                return tbDomainName.Text;
            }
        }
        public string AccountName
        {
            get
            {
                return tbAccountName.Text;
            }
        }
        public string Password
        {
            get
            {
                return tbPassword.Text;
            }
        }
        public string CurrentFieldset
        {
            get
            {
                return ddlFieldsets.SelectedValue;
            }
        }
        public string OrganozationUnitPath
        {
            get
            {
                return tbOrganizationUnitPath.Text;
            }
        }
        /// <summary>
        /// Returns the values of the checked items, which LoadFromWebPart sets to group names, so
        /// the list holds names; it is empty when nothing is checked.
        /// </summary>
        public List<string> SiteGroups
        {
            get
            {
                List<string> retVal = new List<string>();
                foreach (ListItem item in cblSiteGroups.Items)
                {
                    if (item.Selected)
                        retVal.Add(item.Value);
                }
                return retVal;
            }
        }
        public int MaxUserListHeight
        {
            get
            {
                int retVal = 400;
                // Non-numeric, zero or negative text falls back to 400: "250" gives 250, while
                // "-5", "0" and "" give 400.
                if (Int32.TryParse(tbMaxULHeight.Text, out retVal) && retVal > 0)
                    return retVal;
                else
                    return 400;
            }
        }
        public int SearchResultsCount
        {
            get
            {
                // Blank or unparsable text gives -1: "20" gives 20, "abc" gives -1. Zero and
                // negative numbers parse and pass through unchanged, unlike MaxUserListHeight.
                int retVal = -1;
                if (!String.IsNullOrEmpty(tbSearchResultsCount.Text))
                    try
                    {
                        retVal = Int32.Parse(tbSearchResultsCount.Text);
                    }
                    catch { retVal = -1; }
                return retVal;
            }
        }
        public bool ShowInactiveUsers
        {
            get
            {
                return cbShowInactiveUsers.Checked;
            }
        }
        public bool ShowCreateUserLink
        {
            get
            {
                // Reads false whenever the box is disabled, which LoadFromWebPart does when the
                // feature is not activated.
                return cbShowCreateUserLink.Enabled && cbShowCreateUserLink.Checked;
            }
        }
        public string CCPageUrl
        {
            get
            {
                string retVal = "";
                // A disabled box gives an empty string whatever its text; otherwise the text is
                // trimmed.
                if (tbCCPageUrl.Enabled)
                    retVal = tbCCPageUrl.Text.Trim();
                return retVal;
            }
        }
        protected void ApplyLocalization()
        {
            cbShowInactiveUsers.Text = ADConfigResources.ShowInactiveUsers;
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            // Label text is reapplied on each load, postbacks included.
            ApplyLocalization();

        }

        protected void Page_Init(object sender, EventArgs e)
        {
            // Attached during Init so the handler is in place before ASP.NET raises postback
            // change events, which happen after Load.
            upSource.SelectedIndexChanged += new EventHandler(upSource_SelectedIndexChanged);
        }
        private void upSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (upSource.SelectedValue == "UseDefault")
            {
                divSpecificLogin.Visible = false;
            }
            else
            {
                divSpecificLogin.Visible = true;
            }
        }

        internal void LoadFromWebPart(ADConfigWebPart lcb)
        {
            // A null part leaves the form unchanged. The first two upSource items must exist,
            // since their texts are set by index.
            if (lcb != null)
            {
                upSource.Items[0].Text = ADConfigResources.UseDefault;
                upSource.Items[1].Text = ADConfigResources.UseSpecific;
                if (lcb.UseDefaultProfile)
                {
                    upSource.SelectedValue = "UseDefault";
                }
                else
                {
                    upSource.SelectedValue = "UseSpecific";
                }

                // Setting SelectedValue in code does not raise SelectedIndexChanged, so the panel
                // visibility is set here with the same rule as the handler.
                if (upSource.SelectedValue == "UseDefault")
                {
                    divSpecificLogin.Visible = false;
                }
                else
                {
                    divSpecificLogin.Visible = true;
                }

                tbDomainName.Text = lcb.DomainName;
                tbAccountName.Text = lcb.AccountName;
                // A password TextBox does not render its Text, so the stored password stays on the
                // server; ConfigEditorPart keeps it when the box comes back empty.
                tbPassword.Text = lcb.Password;
                // Zero or negative counts are shown blank, which SearchResultsCount reads back as
                // -1.
                if (lcb.SearchResultsCount > 0)
                    tbSearchResultsCount.Text = "" + lcb.SearchResultsCount;
                else tbSearchResultsCount.Text = "";

                // Groups come from the root web of the current site collection, with the name used
                // as both text and value.
                SPGroupCollection spgc = SPContext.Current.Site.RootWeb.SiteGroups;

                // Cleared first so repeated loads do not duplicate the items.
                this.cblSiteGroups.Items.Clear();
                foreach (SPGroup spg in spgc)
                {
                    this.cblSiteGroups.Items.Add(new ListItem(spg.Name, spg.Name));
                }
                List<string> selectedSPGroups = lcb.SiteGroups;
                // Saved group names that no longer exist in the site match no item and are
                // skipped.
                if (selectedSPGroups != null && selectedSPGroups.Count > 0)
                {
                    foreach (string groupName in selectedSPGroups)
                    {
                        ListItem groupItem = this.cblSiteGroups.Items.FindByValue(groupName);
                        if (groupItem != null)
                        {
                            groupItem.Selected = true;
                        }
                    }
                }

                // Only site collection administrators can change the group selection; for others
                // the list is shown disabled.
                if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin)
                {
                    cblSiteGroups.Enabled = false;
                }
                else
                {
                    cblSiteGroups.Enabled = true;
                }
                tbOrganizationUnitPath.Text = lcb.OrganizationUnitPath;
                this.tbMaxULHeight.Text = "" + lcb.MaxULHeight;
                this.cbShowInactiveUsers.Checked = lcb.ShowInactiveUsers;
                // The "FieldSetUid" column supplies both the text and the value. The saved field
                // set is selected only if it is still listed; otherwise the drop-down keeps its
                // default selection.
                DataTable dt = FieldDefinitionManager.GetFieldSetUids(true);
                this.ddlFieldsets.DataTextField = "FieldSetUid";
                this.ddlFieldsets.DataValueField = "FieldSetUid";
                this.ddlFieldsets.DataSource = dt;
                this.ddlFieldsets.DataBind();
                if (this.ddlFieldsets.Items.FindByValue(lcb.CurrentFieldset) != null)
                {
                    this.ddlFieldsets.SelectedValue = lcb.CurrentFieldset;
                }
                // The create-user options depend on this feature being active in the site
                // collection. When it is not, both controls are disabled and cleared, so
                // ShowCreateUserLink reads false and CCPageUrl reads "".
                if (LicenseHelper.HasFeatureActivated(new Guid("B5C9E460-E4F6-463e-84D5-840200E56054")))
                {
                    cbShowCreateUserLink.Enabled = tbCCPageUrl.Enabled = true;
                    cbShowCreateUserLink.Checked = lcb.ShowCreateUserLink;
                    tbCCPageUrl.Text = lcb.CCPageUrl;
                }
                else
                {
                    cbShowCreateUserLink.Enabled = cbShowCreateUserLink.Checked = false;
                    tbCCPageUrl.Enabled = false;
                    tbCCPageUrl.Text = "";
                }
            }
        }

    }
}
