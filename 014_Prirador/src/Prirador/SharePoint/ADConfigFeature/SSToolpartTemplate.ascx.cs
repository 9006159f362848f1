/*
 * A settings panel for an AdWebPart, where the user chooses between a default profile and a
 * specific login (domain, account, password) and picks a fieldset. LoadFromWebPart copies the web
 * part's saved values into the controls and binds the fieldset list, and the read-only properties
 * read the controls back. OnInit attaches the radio handler that shows or hides the login section,
 * and LoadFromWebPart applies the same visibility rule itself.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Data;

namespace Prirador.SharePoint.ADConfigFeature
{
    public class SSToolpartTemplate : System.Web.UI.UserControl
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl divSpecificLogin;
        protected System.Web.UI.WebControls.RadioButtonList upSource;
        protected System.Web.UI.WebControls.TextBox tbDomainName;
        protected System.Web.UI.WebControls.TextBox tbAccountName;
        protected System.Web.UI.WebControls.TextBox tbPassword;
        protected System.Web.UI.WebControls.DropDownList ddlFieldsets;

        /// <summary>
        /// Kept in ViewState so it survives postbacks; the getter returns false while nothing has
        /// been stored.
        /// </summary>
        public bool IsBound
        {
            get
            {
                if (this.ViewState["IsBound"] == null)
                    return false;
                else
                    return (bool)this.ViewState["IsBound"];
            }
            set
            {
                this.ViewState["IsBound"] = true;
            }
        }

        public bool UseDefaultProfile
        {
            // True only when the selected value is exactly "UseDefault"; with no selection this is
            // false.
            get { return upSource.SelectedValue == "UseDefault"; }
        }
        public string DomainName {
            get { return tbDomainName.Text; }
        }

        public string AccountName
        {
            get { return tbAccountName.Text; }
        }

        public string Password
        {
            get { return tbPassword.Text; }
        }

        public string CurrentFieldset
        {
            get { return ddlFieldsets.SelectedValue; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Attached during init so the handler is in place before postback change events are
            // raised.
            upSource.SelectedIndexChanged += new EventHandler(upSource_SelectedIndexChanged);
        }

        void upSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any value other than "UseDefault" counts as a specific login and shows the
            // credential section.
            if (upSource.SelectedValue == "UseDefault")
            {
                divSpecificLogin.Visible = false;
            }
            else
            {
                divSpecificLogin.Visible = true;
            }
        }

        internal void LoadFromWebPart(AdWebPart wp)
        {
            if (wp != null) 
            {
                // Needs at least two items in the list; with fewer, the indexer throws.
                upSource.Items[0].Text = ADConfigResources.UseDefault;
                upSource.Items[1].Text = ADConfigResources.UseSpecific;

                if (wp.UseDefaultProfile)
                {
                    upSource.SelectedValue = "UseDefault";
                }
                else
                {
                    upSource.SelectedValue = "UseSpecific";
                }

                // Repeated here because setting SelectedValue in code does not raise
                // SelectedIndexChanged.
                if (upSource.SelectedValue == "UseDefault")
                {
                    divSpecificLogin.Visible = false;
                }
                else
                {
                    divSpecificLogin.Visible = true;
                }

                tbDomainName.Text = wp.DomainName;
                tbAccountName.Text = wp.AccountName;
                tbPassword.Text = wp.Password;

                SPUser curUser = SPContext.Current.Web.CurrentUser;

                DataTable tbl = FieldDefinitionManager.GetFieldSetUids(true);

                // The FieldSetUid column supplies both the shown text and the value.
                ddlFieldsets.DataTextField = "FieldSetUid";
                ddlFieldsets.DataValueField = "FieldSetUid";
                ddlFieldsets.DataSource = tbl;
                ddlFieldsets.DataBind();

                // The saved fieldset is selected only if it is still among the bound items, since
                // assigning an absent value throws; otherwise the list keeps its default
                // selection.
                if (ddlFieldsets.Items.FindByValue(wp.CurrentFieldset) != null)
                {
                    ddlFieldsets.SelectedValue = wp.CurrentFieldset;
                }
            }
        }
    }
}
