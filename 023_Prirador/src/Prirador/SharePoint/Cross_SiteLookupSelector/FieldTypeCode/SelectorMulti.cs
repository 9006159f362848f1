/*
 * Server side of a two-list multi-selection lookup control. It tags its selects and buttons with
 * attributes keyed by the field title so client script can find them. The user's choice comes back
 * through the hidden field hfValues, which starts as "<title>::" and is parsed by GetValue into an
 * SPFieldLookupValueCollection. OnPreRender registers a startup script carrying the parent list ID
 * and the client script include. SetValue only stores the incoming value in FieldValue.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode
{
    public class SelectorMulti : SelectorBase
    {
        protected HiddenField hfValues;
        protected HtmlSelect lbFrom;
        protected HtmlSelect lbTo;
        protected HtmlInputButton btnAdd;
        protected HtmlInputButton btnRemove;

        private object fieldValue = null;

        private object FieldValue
        {
            get { return fieldValue; }
            set { fieldValue = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            btnAdd.Attributes.Add("vclBtnAdd", base.Field.Title);
            btnRemove.Attributes.Add("vclBtnRemove", base.Field.Title);
            // The value is seeded only when empty, so a value posted back by the client survives.
            // GetValue skips this leading title segment.
            if (string.IsNullOrEmpty(hfValues.Value))
            {
                hfValues.Value = base.Field.Title + "::";
            }
            lbFrom.Attributes.Add("title", base.Field.Title);
            lbFrom.Attributes.Add("prirador", "multiselector");
            lbTo.Attributes.Add("vcltarget", base.Field.Title);
        }

        protected override List<string> GetSelectorValueAsText()
        {
            return null;
        }

        internal override object GetValue()
        {
            // Example: "Country::3#;Spain::7#;Peru" splits into ["Country","3#;Spain","7#;Peru"].
            // The loop starts at 1 to skip the title and yields lookups (3,"Spain") and
            // (7,"Peru"). A seeded "Country::" leaves one segment and an empty collection. A
            // segment without "#;" text gets an empty lookup value, and a non-numeric ID makes
            // int.Parse throw FormatException.
            string[] valsrray = hfValues.Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            SPFieldLookupValueCollection arrayValues = new SPFieldLookupValueCollection();
            if (valsrray.Length > 1)
            {
                for (int index = 1; index < valsrray.Length; index++)
                {
                    string[] valsrrayMini = valsrray[index].Split(new string[] { "#;" }, StringSplitOptions.RemoveEmptyEntries);
                    arrayValues.Add(new SPFieldLookupValue(int.Parse(valsrrayMini[0]), valsrrayMini.Length > 1 ? valsrrayMini[1] : string.Empty));
                }
            }

            return arrayValues;
        }

        internal override void SetValue(object value)
        {
            this.FieldValue = value;
        }

        protected override void OnPreRender(EventArgs e)
        {

            // The parent column title is exposed so client script can filter this selector by
            // another column.
            if (EnableRelationShip)
            {
                lbFrom.Attributes.Add("attrParent", this.Field.parentColumnTitle);
            }

            // The script is registered under a fixed key and type. ScriptManager ignores later
            // registrations with the same key, so with several selectors on one page only the
            // first control's list ID reaches the page.
            string script = @"
var priradorCurrentListId = '" + this.Field.ParentList.ID.ToString() + @"';
NewSetDropDownEvent();";

            ScriptManager.RegisterStartupScript(this.Page
                  , this.Page.GetType()
                  , "newGO__key",
                  script, true);

            ScriptManager.RegisterClientScriptInclude(this.Page
                    , this.Page.GetType()
                    , "PriradorCroosSiteLookupSelector"
                    , "/_layouts/Prirador.Cross-SiteLookupSelector/Scripts/Prirador.CroosSiteLookupSelector.js");

            base.OnPreRender(e);
        }
    }
}
