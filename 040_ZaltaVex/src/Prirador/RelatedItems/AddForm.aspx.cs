/*
 * Hosts a SharePoint list form inside a dialog, driven by the query string. OnInit chooses a new
 * or edit form from Mode, builds a ListFormWebPart for the named list and hides the parent lookup
 * field. When Mode is 0 with an ID on first load, it also copies a pending item's values from
 * RelatedGrid into field defaults and emits people-picker scripts. CreateChildControls adds dialog
 * styles and attaches AddParentLookup to the form's save. On save, AddParentLookup either writes
 * the parent lookup or serializes the field values back to the opener through commitPopup. OnInit
 * must run first, because it creates _webPart, which both later stages use.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Prirador.RelatedItems.Services;
using Prirador.RelatedItems.Model;
using Microsoft.SharePoint.Utilities;
using System.Web.Script.Serialization;
using System.Web.UI.HtmlControls;

namespace Prirador.RelatedItems
{
    /// <summary>
    /// Every behaviour of the page comes from the query string values list, Mode, ID, ParentFld and
    /// ParentId.
    /// </summary>
    public class AddForm : LayoutsPageBase
    {
        protected PlaceHolder v4Css;
        protected HtmlTableCell tdMain;
        protected PlaceHolder PlHolder;

        // Parameters

        private int Mode
        {
            get
            {
                // Mode below 2 opens a new form and 2 or more opens an edit form. Mode 0 also
                // prefills from a pending item on load and returns serialized values on save. Any
                // Mode above 0 writes the parent lookup on save.
                return int.Parse(Request.QueryString["Mode"]);
            }
        }

        private int ItemId
        {
            get
            {
                // A missing or empty ID yields -1, which the page treats as no item; ID=7 yields
                // 7.
                return string.IsNullOrEmpty(Request.QueryString["ID"]) ? -1 : int.Parse(Request.QueryString["ID"]);
            }
        }

        private string ParentField
        {
            get
            {
                return Request.QueryString["ParentFld"];
            }
        }

        private int ParentId
        {
            get
            {
                // A ParentId of -1 stops AddParentLookup from touching the parent lookup or
                // building a payload.
                return string.IsNullOrEmpty(Request.QueryString["ParentId"]) ? -1 : int.Parse(Request.QueryString["ParentId"]);
            }
        }

        /// <summary>
        /// Created in OnInit and read again in CreateChildControls and AddParentLookup through its
        /// ItemContext.
        /// </summary>
        private ListFormWebPart _webPart;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Opts this request out of the context's default cache policy.
            SPContext.Current.UseDefaultCachePolicy = false;
            PAGETYPE ptype;
            // Stays 0 for new forms; only the edit branch passes a real list item id to the web
            // part.
            var itemId = 0;
            // Mode 0 and Mode 1 both open an empty new form even when an ID is given; Mode 0 fills
            // it later from the pending data.
            if (Mode < 2)
            {
                SPContext.Current.FormContext.FormMode = SPControlMode.New;
                ptype = PAGETYPE.PAGE_NEWFORM;
            }
            else
            {
                SPContext.Current.FormContext.FormMode = SPControlMode.Edit;
                ptype = PAGETYPE.PAGE_EDITFORM;
                itemId = ItemId;
            }

            // The part is built in code so that PageType and ListItemId can follow Mode; the list
            // name comes straight from the query string.
            _webPart = new ListFormWebPart
                           {
                               ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.None,
                               ListName = Request.QueryString["list"],
                               ID = "RiListForm",
                               PageType = ptype,
                               ListItemId = itemId,
                               TemplateName = "ListForm"
                           };
            // Registers the part on the current form context; CreateChildControls later reaches
            // the save hook through this part's ItemContext.FormContext.
            SPContext.Current.FormContext.SetListFormWebPart(_webPart);

            // The user never picks the parent lookup here, because AddParentLookup writes it from
            // ParentId on save.
            if (!string.IsNullOrEmpty(ParentField))
            {
                // The name match ignores case; when no lookup matches, every field stays visible.
                var fld = SPContext.Current.Fields.OfType<SPFieldLookup>().FirstOrDefault(
                    f => f.InternalName.Equals(ParentField, StringComparison.InvariantCultureIgnoreCase));
                if (fld != null)
                {
                    fld.ShowInNewForm = false;
                    fld.ShowInEditForm = false;
                }
            }

            tdMain.Controls.Add(_webPart);
            // With Mode 0 and an ID, the ID names an item that exists only in RelatedGrid's
            // pending store, not in the list. Its values are applied as field defaults. This is
            // skipped on postback so the user's edits are not replaced.
            if (Mode == 0 && ItemId > -1 && !IsPostBack)
            {
                // for editing item on client side
                // as SharePoint does not set default value for controls after setting item values

                var pfield = SPContext.Current.List.Fields.OfType<SPFieldLookup>().First(
                    f => f.InternalName.Equals(ParentField, StringComparison.InvariantCultureIgnoreCase));
                // Pending items are keyed by the lookup's target list and the related field's id;
                // a null result means nothing is pending, and the form stays empty.
                var relatedField = Locator.ListService.FindField(pfield);
                var relItems = Model.RelatedGrid.GetItems(new Guid(pfield.LookupList), relatedField.Id);
                if (relItems != null)
                {
                    // ItemId is compared with the pending entry's Id, not with a list item id.
                    var relItem = relItems.FirstOrDefault(f => f.Id == ItemId);
                    if (relItem != null)
                    {
                        var fields = (SPContext.Current.Fields.Cast<SPField>()).ToList();
                        var sb = new StringBuilder();
                        foreach (var data in relItem.Fields)
                        { 
                            var field = fields.FirstOrDefault(f => f.InternalName == data.Name);
                            // Changes DefaultValue on the context's field object so that the new
                            // form shows the stored value. SetDefaultValue skips user fields, so
                            // the script below covers them.
                            SetDefaultValue(field, data.Value); // not work for user fields

                            // Applying set field value for "People" types fields
                            if (field != null && field.Type == SPFieldType.User && !string.IsNullOrEmpty(data.Value))
                            {
                                // Registers a client-side template override for this field's
                                // NewForm. The override calls a function named render followed by
                                // the field id in N format, which is 32 hex digits with no dashes.
                                sb.AppendLine("(function() {");
                                sb.AppendLine("    var ctx = { }; ctx.Templates = { };");
                                sb.AppendFormat("    ctx.Templates.Fields = {{ '{0}': {{ 'NewForm': render{1:N} }} }};\n",
                                                field.InternalName, field.Id);
                                sb.AppendLine("    SPClientTemplates.TemplateManager.RegisterTemplateOverrides(ctx);");
                                sb.AppendLine("})();");

                                // The generated function fills CurrentFieldValue with resolved
                                // picker entities and then hands off to the standard people-picker
                                // template.
                                sb.AppendFormat("function render{0:N}(ctx) {{\n", field.Id);
                                sb.Append("    var createUserEntity = function(login, title) {");
                                sb.AppendLine("return { Description: login, DisplayText: title, EntityGroupName: '', EntityType: '', HierarchyIdentifier: null, IsResolved: true, Key: login, MultipleMatches: [], ProviderDisplayName: '', ProviderName: '' };}");
                                sb.AppendLine("    ctx.CurrentFieldValue = [];");
                                // Each user string from the stored value becomes one entity.
                                // EnsurePeople supplies the display name, and the raw login is
                                // used when it returns null. Both strings are JavaScript-encoded
                                // because they sit inside double-quoted literals.
                                var users = Services.Utils.GetUsersData(field as SPFieldUser, data.Value);
                                foreach (var user in users)
                                {
                                    var person = Services.Utils.EnsurePeople(SPContext.Current.Web, user);
                                    sb.AppendFormat( "    ctx.CurrentFieldValue.push(createUserEntity(\"{0}\", \"{1}\"));",
                                                    HttpUtility.JavaScriptStringEncode(user),
                                                    HttpUtility.JavaScriptStringEncode(person != null ? person.Name : user));
                                }
                                sb.AppendLine(" return SPClientPeoplePickerCSRTemplate(ctx);");
                                sb.AppendLine("}");
                            }
                        }

                        // A script block is added only when at least one user field had a value.
                        if (sb.Length > 0)
                        {
                            var literal = new Literal() { Text = string.Format("<script type='text/javascript'>\n{0}</script>\n", sb) };
                            PlHolder.Controls.Add(literal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once for a null field and clears the default for a null value. A date is
        /// parsed and stored as an ISO 8601 string; unparseable text leaves the existing default
        /// unchanged. User fields are left alone, and every other type takes the raw text.
        /// </summary>
        private void SetDefaultValue(SPField field, string val)
        {
            if (field == null)
                return;
            if (val == null)
            {
                field.DefaultValue = null;
                return;
            }

            switch (field.Type)
            {
                case SPFieldType.DateTime:
                    DateTime dt;
                    if (DateTime.TryParse(val, out dt))
                    {
                        field.DefaultValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(dt);
                        break;
                    }
                    break;
                case SPFieldType.User:
                    break;
                default:
                    field.DefaultValue = val;
                    break;

            }
        }

        /// <summary>
        /// Adds the dialog stylesheets and inline styles, and attaches the save handler to the web
        /// part built in OnInit.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            try
            {
                v4Css.Controls.Add(new CssRegistration { Name = "dlgframe.css" });
                v4Css.Controls.Add(new CssRegistration { Name = "Themable/forms.css" });
                
                var css = new HtmlGenericControl("style");
                css.Attributes.Add("type", "text/css");
                var sb = new StringBuilder();
                sb.AppendLine(".ms-infobar{border: 1px solid #999999;background-color:#edf0d9;font-family:Tahoma;font-size:11px;}");

                // display ribbon on dialog form
                // (depend of ribon display flag in field settings)
                var fld = SPContext.Current.Fields.OfType<SPFieldLookup>().FirstOrDefault(
                    f => f.InternalName.Equals(ParentField, StringComparison.InvariantCultureIgnoreCase));
                // The ribbon is shown in the dialog when the related field's settings ask for it.
                // Without ParentFld, fld is null and the ribbon stays hidden.
                if (fld != null && Locator.ListService.FindField(fld).Settings.ShowRibon)
                    sb.AppendLine(".ms-dialog-nr body #s4-ribbonrow, .ms-dialog-nr body #globalNavBox {display:block !important;}");
                
                css.InnerHtml = sb.ToString();
                v4Css.Controls.Add(css);
                // Relies on _webPart from OnInit; from here on, saving the form calls
                // AddParentLookup.
                var fc = _webPart.ItemContext.FormContext;
                fc.OnSaveHandler += AddParentLookup;
            }
            catch (Exception ex)
            {
                // Errors are logged and shown as an error label on the page instead of failing the
                // request.
                Locator.Logger.Trace(ex);
                Controls.Add(new Label { CssClass = "ms-error", Text = ex.ToString() });
            }
        }

        /// <summary>
        /// Runs when the form saves and ends by writing a script that calls commitPopup on the
        /// hosting frame with retString. SharePoint's dialog framework closes the dialog and passes
        /// that object to the opener's callback.
        /// </summary>
        protected void AddParentLookup(object sender, EventArgs e)
        {
            try
            {
                var item = _webPart.ItemContext.ListItem;
                // The payload stays an empty JSON object unless Mode is 0 and both parent values
                // are present.
                var retString = "{}";
                // only for new items
                if (ParentId > -1 && !string.IsNullOrEmpty(ParentField))
                {
                    if (Mode > 0) // item could be modified (new or edit)
                    {
                        // For example, ParentFld=Order and ParentId=12 store 12 in the item's
                        // Order lookup, followed by a second Update on the already-saved item.
                        item[ParentField] = ParentId;
                        item.Update();
                    }
                    else // for edit dialog just return all data
                    {
                        // This branch writes nothing to the list itself. It packs every writable
                        // field except the parent lookup into a NewItem carrying the form's
                        // ItemId, so the client can update its pending copy.
                        var newItem = new NewItem() { Id = ItemId };
                        // return all item fields 
                        foreach (var field in SPContext.Current.Fields.Cast<SPField>().Where(f => f.InternalName != ParentField))
                        {
                            if (field.ReadOnlyField)
                                continue;
                            var val = item[field.InternalName];
                            // Null values stay null and others use ToString; FieldType records
                            // TypeAsString alongside each value.
                            newItem.Fields.Add(new FieldData() { Name = field.InternalName, Value = val == null ? null : val.ToString(), FieldType = field.TypeAsString });
                        }
                        retString = Locator.Serializer.Serialize(newItem);
                    }
                }
                Response.Write(string.Format("<script type=\"text/javascript\">window.frameElement.commitPopup({0})</script>", retString));
                Response.Flush();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so in that case no commitPopup script is
                // written and the dialog stays open.
                Locator.Logger.Trace(ex);
            }
        }
    }
}
