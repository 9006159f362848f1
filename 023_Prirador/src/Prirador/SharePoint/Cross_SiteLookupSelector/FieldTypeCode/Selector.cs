/*
 * A concrete lookup selector that renders an HTML select, a hidden field and a loader image, while
 * client script does the actual selection. The chosen value travels back in the hidden field as
 * text, and GetValue parses it into an SPFieldLookupValue with (-1, "(None)") as the fallback.
 * OnLoad tags the controls with the field title. OnPreRender registers the current list id, the
 * client scripts, and the settings for the searchable dropdown.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml.Serialization;



namespace Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode
{
    public class Selector : SelectorBase
    {
        #region Controls

        protected System.Web.UI.HtmlControls.HtmlSelect SelectList;

        protected System.Web.UI.WebControls.HiddenField hfValues;
        protected System.Web.UI.WebControls.Image imgLoader;

        #endregion


        object m_value = null;

        #region SelectorBase
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The hidden field holds "Title::id#;text". The client script fills in the part after
            // "::"; on first load only the title prefix is set, which reads as no selection.
            if (!Page.IsPostBack)
            {
                // On postback the value posted by the client is kept and not reset.
                hfValues.Value = Field.Title + @"::";
            }
            SelectList.Attributes.Add("title", Field.Title);
            // The "prirador" attribute marks this select so the client script can find it.
            SelectList.Attributes.Add("prirador", "selector");
            imgLoader.Attributes.Add("title", Field.Title);
        }

        internal override void SetValue(object value)
        {
            m_value = value;
        }

        internal override object GetValue()
        {
            // Fallback result for empty, first-load or "(None)" input.
            SPFieldLookupValue result = new SPFieldLookupValue(-1, "(None)");
            // Example: "City::12#;Berlin" splits into ["City", "12#;Berlin"], then into ["12",
            // "Berlin"], giving lookup id 12 and text "Berlin". The first-load value "City::"
            // leaves only one entry after empty entries are removed, so the fallback is kept.
            string[] tmp = hfValues.Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            if (tmp.Length > 1)
            {
                string[] tmp1 = tmp[1].Split(new string[] { "#;" }, StringSplitOptions.RemoveEmptyEntries);
                if (tmp1.Length < 2 || string.IsNullOrEmpty(tmp1[0]) || tmp1[0].Equals("(None)"))
                {
                    result = new SPFieldLookupValue(-1, "(None)");
                }
                else
                {
                    // int.Parse throws when the id part is not a valid integer.
                    result = new SPFieldLookupValue(int.Parse(tmp1[0]), tmp1[1]);
                }
            }

            return result;
        }

        protected override List<string> GetSelectorValueAsText()
        {
            // This selector always returns null here.
            return null;
        }

        /// <summary>
        /// Waits until the searchable dropdown script has loaded, then applies it to every select
        /// carrying a priradorSearch attribute. The list is capped at 100 entries and multiple
        /// matches at 50, with wildcard, case-insensitive matching and a 200 ms typing delay.
        /// </summary>
        readonly string SCRIPT_START1 =
                        @"ExecuteOrDelayUntilScriptLoaded(startSearchable, 'jquery.searchabledropdown-1.0.7.src.js');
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

        protected override void OnPreRender(EventArgs e)
        {
            if (EnableRelationShip)
            {
                // The parent column title is exposed to client script only when relationships are
                // enabled.
                SelectList.Attributes.Add("attrParent", Field.parentColumnTitle);
            }
            string script = @"
var priradorCurrentListId = '" + Field.ParentList.ID.ToString() + @"';
NewSetDropDownEvent();";

            // ASP.NET emits a script once per type and key, so with several selectors on a page
            // only the first registration's list id is written.
            ScriptManager.RegisterStartupScript(Page, Page.GetType(), "newGO__key", script, true);
            ScriptManager.RegisterClientScriptInclude(this.Page, this.Page.GetType(), "PriradorCroosSiteLookupSelector", "/_layouts/Prirador.Cross-SiteLookupSelector/Scripts/Prirador.CroosSiteLookupSelector.js");
            // Loaded after the SharePoint UI scripts. The waiting call in SCRIPT_START1 is keyed
            // on this file name.
            ScriptLink.RegisterScriptAfterUI(this.Page, "/_layouts/Prirador.Cross-SiteLookupSelector/jquery.searchabledropdown-1.0.7.src.js", false);
            ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "searchScript", SCRIPT_START1, true);
            
           base.OnPreRender(e);
        }

        #endregion
    }
}
