/*
 * Resolves text typed into a SharePoint entity editor to Exchange mailboxes. Connection settings
 * are kept as a serialized string in CustomProperty and read back through DataSource, and the
 * browse button opens ExchangeUserPickerDialog, whose query control reads the same string from the
 * dialog. ValidateEntity hands each typed key to ExchangeHelper.ResolveName and resolves it only
 * on a single match, after which the key holds the mailbox address that SelectedValue returns.
 * OnPreRender registers the client scripts that fill the browser-side editor with entity XML built
 * by BuildEntitiesXml and that wire up the dialog.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using WebControl = Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.Exchange
{
    [System.CLSCompliant(false)]
    public class ExchangeUserEntityEditor : EntityEditorWithPicker
    {
        /// <summary>
        /// Each read deserializes CustomProperty again and gives null while it is null or empty.
        /// Because the source is a string, changing the returned object alters nothing until it is
        /// assigned back through the setter, which serializes it again.
        /// </summary>
        public Prirador.SharePoint.MiniCalendar.DataSourceSetting DataSource
        {
            get
            {
                if (!string.IsNullOrEmpty(this.CustomProperty))
                {
                    return Prirador.SharePoint.MiniCalendar.DataSourceSetting.Deserialize(this.CustomProperty);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                this.CustomProperty = value.Serialize();
            }
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Set after base initialization and before OnPreRender, where
            // PickerDialog.PickerActivateScript builds this control's browse-dialog script.
            this.PickerDialogType = typeof(ExchangeUserPickerDialog);
        }

        public String SelectedValue
        {
            get
            {
                // Only the first resolved entity counts. Once ValidateEntity has resolved it, its
                // Key is the mailbox address; with nothing resolved the result is an empty string.
                if (this.ResolvedEntities.Count > 0)
                {
                    return ((PickerEntity)this.ResolvedEntities[0]).Key;  // Email
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                // The new, not yet resolved entity replaces every current entity through
                // UpdateEntities, and Validate then runs the base validation over it.
                PickerEntity entity = new PickerEntity();
                entity.Key = value;
                ArrayList arrayList = new ArrayList();
                arrayList.Add(entity);
                this.UpdateEntities(arrayList);
                this.Validate();
            }
        }

        /// <summary>
        /// A new ExchangeHelper is built from the current DataSource on every call, and the same
        /// entity object is changed and returned. With zero or several matches only Description
        /// changes and IsResolved stays as it came; for example, a name shared by two mailboxes
        /// yields "Multiple matches".
        /// </summary>
        public override PickerEntity ValidateEntity(PickerEntity needsValidation)
        {
            var ds = this.DataSource;

            var helper = new ExchangeHelper(ds);

            
            var data = helper.ResolveName(needsValidation.Key);
            switch (data.Count)
            {
                case 0:
                    needsValidation.Description = "No match";
                    break;
                case 1:
                    // The typed text is replaced by the mailbox address, so a partial name becomes
                    // the full address that SelectedValue later returns.
                    needsValidation.Key = data[0].Mailbox.Address;
                    needsValidation.DisplayText = data[0].Mailbox.Name;
                    needsValidation.IsResolved = true;
                    break;
                default:
                    needsValidation.Description = "Multiple matches";
                    break;
            }
            return needsValidation;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
        public virtual bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection values)
        {
            // Child controls must exist before the base class copies posted values into them.
            EnsureChildControls();
            base.LoadPostData(postDataKey, values);
            return base.IsChanged;
        }

        #region copy from parent
        protected override void OnPreRender(EventArgs e)
        {
            // A control with the ID "DummyPicker" registers no scripts, and neither does any
            // control on a page without a ScriptManager; base OnPreRender still runs in both
            // cases.
            if (base.ID != "DummyPicker")
            {
                string contextWebServerRelativeUrl = SPControl.GetContextWeb(Context).ServerRelativeUrl;
                ScriptManager current = ScriptManager.GetCurrent(this.Page);
                if (current != null)
                {
                    // Entity XML and ClientID are encoded so they can sit inside single-quoted
                    // JavaScript literals. The key includes ClientID, so each editor on a page
                    // gets its own block.
                    string script = "var xml2='" + SPHttpUtility.EcmaScriptStringLiteralEncode(this.GetEntitiesXml(base.Entities, false)) + "';\r\nvar ctx2='" + SPHttpUtility.EcmaScriptStringLiteralEncode(base.ClientID) + "';\r\nEntityEditorCallback(xml2,ctx2,true);";
                    ScriptManager.RegisterClientScriptBlock(this, base.GetType(), base.ClientID + "_setInitialData", script, true);
                    script = "\r\n                    <script language=\"javascript\">\r\n                    " + PickerDialog.PickerActivateScript(this, contextWebServerRelativeUrl, DialogTitle, DialogImage) + "\r\n                    </script>";
                    ScriptManager.RegisterClientScriptBlock(this, typeof(EntityEditorWithPicker), "__Dialog__" + base.ClientID, script, false);
                    ScriptLink.Register(this.Page, "core.js", true);
                    HtcMenuClientFiles.RegisterScript(this.Page);
                    ScriptLink.Register(this.Page, "ie55up.js", true);
                    ScriptManager.RegisterStartupScript(this, base.GetType(), base.ClientID + "_firstLoadResize", "PickerAdjustHeight('" + SPHttpUtility.EcmaScriptStringLiteralEncode(base.ClientID) + "', " + base.MaximumHeight.ToString(CultureInfo.InvariantCulture) + ");", true);
                    ScriptManager.RegisterClientScriptBlock(this, typeof(EntityEditor), "_PICKER_IS_IE5_PLUS_", "var EntityEditor_UseContentEditableControl = " + (base.UseContentEditableControl ? "true;" : "false;"), true);
                    ScriptManager.RegisterOnSubmitStatement(this, typeof(EntityEditor), "__EDITOR_SUBMIT__" + base.ClientID, "copyUplevelToHidden('" + SPHttpUtility.EcmaScriptStringLiteralEncode(base.ClientID) + "');");
                }
            }
            base.OnPreRender(e);
        }

        internal string GetEntitiesXml(ArrayList array, bool append)
        {
            return BuildEntitiesXml(array, base.ErrorMessage, base.EntitySeparator, base.MaximumHeight, append);
        }

        /// <summary>
        /// Append is written with bool.ToString ("True" or "False"), and Separator is omitted when
        /// it is '\0'. Each entity's ToXmlData output is inserted raw and unescaped, so it must
        /// already be well-formed. For example, append false, separator ';', height 3, an empty
        /// error and no entities give &lt;Entities Append="False" Error="" Separator=";"
        /// MaxHeight="3" /&gt;.
        /// </summary>
        internal static string BuildEntitiesXml(ArrayList array, string error, char separator, int maxHeight, bool append)
        {
            StringBuilder builder = new StringBuilder(256);
            XmlTextWriter writer = new XmlTextWriter(new StringWriter(builder, CultureInfo.InvariantCulture));
            writer.WriteStartElement("Entities");
            writer.WriteAttributeString("Append", append.ToString());
            writer.WriteAttributeString("Error", error);
            if (separator != '\0')
            {
                writer.WriteAttributeString("Separator", separator.ToString());
            }
            writer.WriteAttributeString("MaxHeight", maxHeight.ToString(CultureInfo.InvariantCulture));
            foreach (PickerEntity entity in array)
            {
                writer.WriteRaw(entity.ToXmlData());
            }
            writer.WriteEndElement();
            // Closing flushes the writer into the StringBuilder before the builder is read.
            writer.Close();
            return builder.ToString();
        }
        #endregion

        public override void Validate()
        {
            base.Validate();
        }
    }
}
