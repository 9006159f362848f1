/*
 * A multi-value picker with a source list, a target list and add and remove buttons. The chosen
 * items are kept in hfValues and parsed into an SPFieldLookupValueCollection. OnLoad tags these
 * controls with the field title for the client script. OnPreRender adds parent attributes and
 * registers scripts as the single selector does, and GetValue parses every entry after the title.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.CrossSiteLookup.FieldTypeCode;

namespace Prirador.CrossSiteLookup.ControlTemplates.CrossSiteLookup
{
    public partial class SelectorMulti : SelectorBase
    {

        private object FieldValue { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.btnAdd.Attributes.Add("vclBtnAdd", Field.Title);
            this.btnRemove.Attributes.Add("vclBtnRemove", Field.Title);
            // The field is seeded whenever it is empty rather than only on the first request. A
            // posted selection is therefore kept, while an empty one is reset to "Title::".
            if (string.IsNullOrEmpty(this.hfValues.Value))
            {
                this.hfValues.Value = Field.Title + "::";
            }
            this.lbFrom.Attributes.Add("title", Field.Title);

            this.lbFrom.Attributes.Add("prirador", "multiselector");
            this.lbTo.Attributes.Add("vcltarget", Field.Title);

        }

        protected override List<string> GetSelectorValueAsText()
        {
            return null;
        }

        internal override object GetValue()
        {
            // Example: "Tags::1#;A::2#;B" gives ["Tags", "1#;A", "2#;B"]. The entries from index 1
            // on become (1, A) and (2, B). With only "Tags::" the collection stays empty.
            var index = this.hfValues.Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);


            var lookupCollection = new SPFieldLookupValueCollection();


            if (index.Length > 1)
            {
                for (int i = 1; i < index.Length; i++)
                {
                    // Empty parts are kept here, so each entry must hold both an id and a text.
                    var res = index[i].Split(new string[] { "#;" }, StringSplitOptions.None);
                    lookupCollection.Add(new SPFieldLookupValue(int.Parse(res[0]), res[1]));
                }
            }

            return lookupCollection;
        }

        internal override void SetValue(object value)
        {
            FieldValue = value;
        }


        protected override void OnPreRender(EventArgs e)
        {


            #region Relationship
            if (EnableRelationShip)
            {
                var parentField = Field.ParentList.Fields[Field.parentColumnTitle];
                string fieldTitle = parentField is PriradorLookupSelector ? parentField.Title :
                    GetFieldTitleForTitleAttribute(parentField, SPContext.Current.Web);

                // The relationship attributes go on lbFrom, the list the client script finds by
                // its title attribute.
                this.lbFrom.Attributes.Add("attrParent", fieldTitle);
                this.lbFrom.Attributes.Add("attrParentOld", parentField.Title);


            }
            #endregion


            #region Check

            string startScript = (@"
function runAfterEverythingElse(){
    priradorVCLNS.priradorCurrentListId = '" + Field.ParentList.ID.ToString() + @"';
    priradorVCLNS.NewSetDropDownEvent();
}
_spBodyOnLoadFunctionNames.push(""runAfterEverythingElse"");");

            // The multi selector registers no searchable dropdown script.
            if (!this.Page.ClientScript.IsClientScriptIncludeRegistered("jQuery"))
                this.Page.ClientScript.RegisterClientScriptInclude("jQuery", "/_layouts/15/Prirador.CrossSiteLookup/jquery-1.11.0.js");
            this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "newGO__key", startScript, true);
            this.Page.ClientScript.RegisterClientScriptInclude(this.Page.GetType(), "PriradorCroosSiteLookupSelector", "/_layouts/15/Prirador.CrossSiteLookup/Scripts/Prirador.CroosSiteLookupSelector.js");
            #endregion


            base.OnPreRender(e);
        }

    }
}
