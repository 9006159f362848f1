/*
 * Renders a single-value lookup picker and keeps its choice as text in the hidden field hfValues.
 * GetValue turns that text into an SPFieldLookupValue and reads nothing else, so the posted hidden
 * field decides the saved value. OnLoad seeds the hidden field and tags the dropdown and loader
 * image for the client script. OnPreRender adds parent-field attributes and registers the scripts.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Collections.Generic;
using Prirador.CrossSiteLookup.FieldTypeCode;

namespace Prirador.CrossSiteLookup.ControlTemplates.CrossSiteLookup
{
    public partial class Selector : SelectorBase
    {
        private object FieldValue { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!Page.IsPostBack)
            {
                // This runs only on the first request, because on postback the hidden field keeps
                // what the client wrote. The trailing "::" gives the "Title::id#;text" shape with
                // nothing selected yet.
                this.hfValues.Value = Field.Title + "::";
            }
            this.ddlx.Attributes.Add("title", Field.Title);
            this.ddlx.Attributes.Add("prirador", "selector");
            this.imgLoader.Attributes.Add("title", Field.Title);
        }

        internal override void SetValue(object value)
        {
            FieldValue = value;
        }

        internal override object GetValue()
        {
            SPFieldLookupValue lookup;
            lookup = new SPFieldLookupValue(-1, "(None)");
            // Example: "Country::5#;France" splits into ["Country", "5#;France"] and then into
            // ["5", "France"], giving id 5 and text France. The seeded "Country::" leaves one
            // entry once empty parts are dropped, so it returns (None) with id -1.
            var index = this.hfValues.Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            
            if (index.Length > 1)
            {
                var res = index[1].Split(new string[] { "#;" }, StringSplitOptions.RemoveEmptyEntries);
                // An entry without both parts, or whose id part is empty or the literal (None),
                // maps to id -1 before it can reach int.Parse.
                if(res.Length < 2 || string.IsNullOrEmpty(res[0]) || res[0].Equals("(None)"))
                {
                    lookup = new SPFieldLookupValue(-1, "(None)");
                    return lookup;
                }

                lookup = new SPFieldLookupValue(int.Parse(res[0]), res[1]);
            }


            return lookup;
        }

        protected override List<string> GetSelectorValueAsText()
        {

            return null;
        }

        protected override void OnPreRender(EventArgs e)
        {


            #region Relationship

            if (EnableRelationShip)
            {
                // attrParent holds the parent's title as its control is expected to show it. A
                // Prirador selector shows the plain title, which its OnLoad sets. Any other field
                // adds the localized required-field text when it is required. attrParentOld always
                // holds the plain title.
                var parentField = Field.ParentList.Fields[Field.parentColumnTitle];
                string fieldTitle = parentField is PriradorLookupSelector ? parentField.Title :
                    GetFieldTitleForTitleAttribute(parentField, SPContext.Current.Web);

                this.ddlx.Attributes.Add("attrParent", fieldTitle);
                this.ddlx.Attributes.Add("attrParentOld", parentField.Title);


            }
            #endregion


            #region Check

            // The function is pushed onto _spBodyOnLoadFunctionNames, so it runs after the
            // SharePoint body has loaded. It gives the client script the list ID before that
            // script wires the dropdown events.
            string startScript = (@"
function runAfterEverythingElse(){
    priradorVCLNS.priradorCurrentListId = '" + Field.ParentList.ID.ToString() + @"';
    priradorVCLNS.NewSetDropDownEvent();
}
_spBodyOnLoadFunctionNames.push(""runAfterEverythingElse"");");

            // The check and the registration use the same one-argument key, so several selectors
            // on one page emit one jQuery include.
            if (!this.Page.ClientScript.IsClientScriptIncludeRegistered("jQuery"))
                this.Page.ClientScript.RegisterClientScriptInclude("jQuery", "/_layouts/15/Prirador.CrossSiteLookup/jquery-1.11.0.js");
            this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), "newGO__key", startScript, true);
            this.Page.ClientScript.RegisterClientScriptInclude(this.Page.GetType(), "PriradorCroosSiteLookupSelector", "/_layouts/15/Prirador.CrossSiteLookup/Scripts/Prirador.CroosSiteLookupSelector.js");
            this.Page.ClientScript.RegisterClientScriptInclude(this.Page.GetType(), "PriradorCroosSiteLookupSelectorSearch", "/_layouts/15/Prirador.CrossSiteLookup/jquery.searchabledropdown-1.0.7.src.js");

            #endregion


            #region Searchable dropdown
            // Searchable behaviour is started only after the searchable dropdown script has
            // loaded. It applies to every select element with the priradorSearch attribute.
            this.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(),
                "searchScript", this.SearchableDropDownRunScript, true);
            #endregion

            base.OnPreRender(e);
        }

        private readonly string SearchableDropDownRunScript = @"ExecuteOrDelayUntilScriptLoaded(startSearchable, 'jquery.searchabledropdown-1.0.7.src.js');
                    function startSearchable() {
			                $('select[priradorSearch]').searchable({
	                            maxListSize: 100,						
		                        maxMultiMatch: 50,						
		                        exactMatch: false,						
		                        wildcards: true,						
		                        ignoreCase: true,						
		                        latency: 200,							
		                        warnMultiMatch: 'top {0} matches ...',	
		                        warnNoMatch: 'no matches ...',			
		                        zIndex: 'auto'							
                            });
		        }";
    }
}
