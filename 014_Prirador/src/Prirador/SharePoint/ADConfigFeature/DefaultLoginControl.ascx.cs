/*
 * Lets a user view, save or clear a domain, account and password kept as one JSON-serialized
 * DefaultLoginInfo in an item of the settings list on the site collection's root web. Page_Init
 * wires the two buttons. Page_Load fills the text boxes through BindData only on the control's
 * first load. Each click handler writes the item and then calls BindData again, so the boxes show
 * what was stored. The item is found by matching its Title against
 * ADConfigResources.DefaultLoginInfoKey, and the password is never written back into the page.
 */
namespace Prirador.SharePoint.ADConfigFeature
{
    using System;
    using System.Drawing;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System.Web.UI.WebControls;
    using System.Security.Principal;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Workflow;
    using System.Web.Script.Serialization;

    public partial class DefaultLoginControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Kept in ViewState so it survives postbacks; it reads false until a value has been
        /// stored, which makes Page_Load bind only on the first request.
        /// </summary>
        public bool IsBound
        {
            get
            {
                return (this.ViewState["IsBound"] != null && (bool)this.ViewState["IsBound"]);
            }
            set
            {
                this.ViewState["IsBound"] = true;
            }
        }

        protected void ApplyLocalization()
        {
            this.btnClearSettings.Text = ADConfigResources.Clear;
            this.btnDefaultLoginInfoSave.Text = ADConfigResources.Save;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            this.tbAccountName.Attributes.Add("size", "40");
            this.tbDomainName.Attributes.Add("size", "40");
            this.tbPassword.Attributes.Add("size", "40");
            // Hidden on every load; a click handler, which ASP.NET raises after Page_Load in the
            // same request, makes it visible again.
            this.lbMessage.Visible = false;
            if (!this.IsBound)
            {
                this.BindData();
                this.IsBound = true;
            }
            this.ApplyLocalization();
        }

        protected void Page_Init(object sender, EventArgs e)
        {
            this.btnDefaultLoginInfoSave.Click += new EventHandler(this.btnDefaultLoginInfoSave_Click);
            this.btnClearSettings.Click += new EventHandler(this.btnClearSettings_Click);
        }

        private void btnClearSettings_Click(object sender, EventArgs e)
        {
            // Clearing is a save of three empty strings, so the settings item stays but holds
            // empty values; the result of SaveDefaultLoginInfo picks the green or red message.
            if (ActiveDirectoryConfigSetup.SaveDefaultLoginInfo(new DefaultLoginInfo("", "", "")))
            {
                lbMessage.ForeColor = Color.Green;
                lbMessage.Text = ADConfigResources.SettingsSaveSuccessMessage;
                lbMessage.Visible = true;
                BindData();
            }
            else
            {
                lbMessage.ForeColor = Color.Red;
                lbMessage.Text = ADConfigResources.SettingsSaveErrorMessage;
                lbMessage.Visible = true;
            }
        }

        private void btnDefaultLoginInfoSave_Click(object sender, EventArgs e)
        {
            var web = SPContext.Current.Site.RootWeb;
            var settingsList = ActiveDirectoryConfigSetup.GetOrCreateSettingsList(web);
            // Lets the item update below go through without SharePoint's request security
            // validation.
            web.AllowUnsafeUpdates = true;
            if (settingsList != null)
            {
                var query = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + ADConfigResources.DefaultLoginInfoKey + "</Value></Eq></Where>";
                SPQuery q = new SPQuery();
                q.Query = query;
                SPListItemCollection items = settingsList.GetItems(q);
                SPListItem settingslistitem = null;
                // Reuses the first matching item when one exists; otherwise a new item is created
                // with its key field set, so a later save finds and updates this same item.
                if (items != null && items.Count > 0)
                {
                    settingslistitem = items[0];
                }
                else
                {
                    settingslistitem = settingsList.Items.Add();
                    settingslistitem[ADConfigResources.SettingsKeyField] = ADConfigResources.DefaultLoginInfoKey;
                }
                if (settingslistitem != null)
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    string password = tbPassword.Text;
                    // A blank password box keeps the earlier password, read back from the stored
                    // JSON, so domain or account can change without retyping it; on a new item the
                    // value field is null and an empty password is saved.
                    if (string.IsNullOrEmpty(password) && settingslistitem[ADConfigResources.SettingsValueField] != null)
                    {
                        password = js.Deserialize<DefaultLoginInfo>(settingslistitem[ADConfigResources.SettingsValueField].ToString()).Password;
                    }
                    DefaultLoginInfo settings = new DefaultLoginInfo(tbDomainName.Text, tbAccountName.Text, password);
                    settingslistitem[ADConfigResources.SettingsValueField] = js.Serialize(settings);
                    settingslistitem.Update();
                    lbMessage.ForeColor = Color.Green;
                    lbMessage.Text = ADConfigResources.SettingsSaveSuccessMessage;
                    lbMessage.Visible = true;
                    BindData();
                }
                else
                {
                    lbMessage.ForeColor = Color.Red;
                    lbMessage.Text = ADConfigResources.SettingsSaveErrorMessage;
                    lbMessage.Visible = true;
                }
            }
        }

        private void BindData()
        {
            var web = SPContext.Current.Site.RootWeb;
            var settingsList = ActiveDirectoryConfigSetup.GetOrCreateSettingsList(web);
            if (settingsList != null)
            {
                var query = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + ADConfigResources.DefaultLoginInfoKey + "</Value></Eq></Where>";
                SPQuery q = new SPQuery();
                q.Query = query;
                SPListItemCollection items = settingsList.GetItems(q);
                if (items != null && items.Count > 0)
                {
                    // The stored JSON is turned back into a DefaultLoginInfo to fill the two
                    // visible boxes.
                    var v = items[0][ADConfigResources.SettingsValueField].ToString();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    DefaultLoginInfo settings = js.Deserialize<DefaultLoginInfo>(v);
                    tbDomainName.Text = settings.DomainName;
                    tbAccountName.Text = settings.AccountName;
                    // Both the value attribute and the text are cleared, so the stored password
                    // never reaches the browser.
                    tbPassword.Attributes.Remove("value");
                    tbPassword.Text = string.Empty;
                }
            }
        }
    }
}
