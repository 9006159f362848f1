/*
 * Edits a single contact record of name, organization and e-mail on an admin page. On the first
 * load, the stored record is read through Management and HTML-decoded into the text boxes. On
 * Save, the text is HTML-encoded and saved through Management, and the response ends with a script
 * that reloads the parent window. Control texts and the Click handler are set up in OnInit, so
 * they exist on every request, postbacks included.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.CA.WLM.Model;
using Prirador.CA.WLM.Helpers;

namespace Prirador.CA.WLM
{
    public class ContactInfoPage : LayoutsPageBase
    {
        protected Label lblTitle;
        protected Label lblName;
        protected TextBox txbName;
        protected Label lblOrg;
        protected TextBox txbOrg;
        protected Label lblEmail;
        protected TextBox txbEmail;
        protected Button btnSave;
        protected RequiredFieldValidator valNameEmpty;
        protected RequiredFieldValidator valEmailEmpty;
        protected RegularExpressionValidator regexEmailValid;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The handler must be attached on every request, postbacks included, or the Save click
            // raised after Load would find no listener.
            RegisterEvents();
            RegisterControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Prefill only on the first GET; on a postback this would overwrite what the user just
            // typed before btnSave_Click reads it.
            if (!IsPostBack)
            {
                var ci = Management.GetAdditionalSettings();
                if (ci != null)
                {
                    // btnSave_Click stores the values HTML-encoded, so decoding here shows the
                    // user the text they entered.
                    this.txbEmail.Text = SPHttpUtility.HtmlDecode(ci.EMail);
                    this.txbName.Text = SPHttpUtility.HtmlDecode(ci.Name);
                    this.txbOrg.Text = SPHttpUtility.HtmlDecode(ci.Organization);
                }
            }
        }

        private void RegisterControls()
        {
            this.lblTitle.Text = "Please enter primary contact info of the person responsible for PriradorSoftware products usage.";
            this.lblName.Text = "Name";
            this.lblOrg.Text = "Organization";
            this.lblEmail.Text = "E-mail";
            this.btnSave.Text = "Save";
        }

        private void RegisterEvents()
        {
            this.btnSave.Click += new EventHandler(btnSave_Click);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            var contactInfo = new ContactInfoModel()
            {
                Name = SPHttpUtility.HtmlEncode(this.txbName.Text),
                Organization = SPHttpUtility.HtmlEncode(this.txbOrg.Text),
                EMail = SPHttpUtility.HtmlEncode(this.txbEmail.Text)
            };

            Management.SaveContactInfoAsAdditionalSettings(contactInfo);

            this.GoBack();
        }

        private void GoBack()
        {
            // Ends the request with a bare script instead of rendering the page; the parent
            // reloads, and Response.End stops further output from this page.
            this.Context.Response.Write("<script type='text/javascript'>parent.location.reload();</script>");
            this.Context.Response.Flush();
            this.Context.Response.End();
        }
    }
}
