/*
 * Holds the server-side extender for the Prirador.TagSuggestion client component, and the context
 * key type that both tag extenders store and send to the browser. Settings are kept in ViewState,
 * with defaults supplied by the getters. GetScriptReferences registers TagsSuggestionExtender.js,
 * and GetScriptDescriptors hands the settings to a component attached to the target TextBox by its
 * client ID.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using AjaxControlToolkit;
using System.IO;
using System.Globalization;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;


namespace Prirador.SharePoint
{
    /// <summary>
    /// Marked serializable so the extenders' ContextKey properties can keep it in ViewState across
    /// postbacks.
    /// </summary>
    [Serializable]
    public class TagSuggestionContextKey
    {
        public string ListName { get; set; }
        public string DisplayCount { get; set; }

        public TagSuggestionContextKey()
        {
        }

        /// <summary>
        /// DisplayCount is taken and kept as a string, not as a number.
        /// </summary>
        public TagSuggestionContextKey(string listName, string displaycount)
            : this()
        {
            ListName = listName;
            DisplayCount = displaycount;
        }
    }

    /// <summary>
    /// The server control wrapper for the extender that wraps the client component in a C# class. This class
    /// also defines what types of controls this extender can be applied to and the resources it uses.
    /// </summary>
    [TargetControlType(typeof(TextBox))]
    public class TagSuggestionExtender : ExtenderControlBase
    {

        #region properties

        #region WebServicePath

        /// <summary>
        /// Path of the web service to access (relative to the virtual root)
        /// </summary>
        public string WebServicePath
        {
            get
            {
                return ViewState["_WebServicePath"] == null ? string.Empty :
                    ViewState["_WebServicePath"].ToString();
            }
            set
            {
                ViewState["_WebServicePath"] = value;
            }
        }

        #endregion

        #region MaxRecords

        /// <summary>
        /// Maximum words to return
        /// </summary>
        public int MaxRecords
        {
            get
            {
                // Defaults to 10; a stored value is converted with the invariant culture.
                return ViewState["_MaxRecords"] == null ? 10 :
                    Convert.ToInt32(ViewState["_MaxRecords"], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                ViewState["_MaxRecords"] = value;
            }
        }

        #endregion

        #region Divider

        /// <summary>
        /// Divider between tags
        /// </summary>
        public string Divider
        {
            get
            {
                // Defaults to ";" when nothing is stored.
                return ViewState["_Divider"] == null ? ";" :
                    ViewState["_Divider"].ToString();
            }
            set
            {
                ViewState["_Divider"] = value;
            }
        }

        #endregion

        public TagSuggestionContextKey ContextKey
        {
            get
            {
                // An unset key returns a new empty object that is not saved, so changes made to it
                // are lost unless the property is assigned.
                return ViewState["_ContextKey"] == null ? new TagSuggestionContextKey() :
                   (TagSuggestionContextKey)ViewState["_ContextKey"];
            }
            set
            {
                ViewState["_ContextKey"] = value;
            }
        }

        /// <summary>
        /// Stored separately from ContextKey.ListName; setting one leaves the other unchanged, and
        /// both are sent to the client.
        /// </summary>
        public string ListName
        {
            get
            {
                // A missing value becomes an empty string; a stored one goes through
                // Convert.ToString with the invariant culture.
                return ViewState["_ListName"] == null ? ""
                    : Convert.ToString(ViewState["_ListName"], CultureInfo.InvariantCulture);
            }
            set
            {
                ViewState["_ListName"] = value;
            }
        }

        public string DisplayCount
        {
            get
            {
                return ViewState["_DisplayCount"] == null ? ""
                    : Convert.ToString(ViewState["_DisplayCount"], CultureInfo.InvariantCulture);
            }
            set
            {
                ViewState["_DisplayCount"] = value;
            }
        }


        #endregion

        #region GetScriptReferences

        protected override IEnumerable<ScriptReference> GetScriptReferences()
        {
            var r = new ScriptReference();
            // The path starts at the server root, in the TaggingFeature folder under _layouts.
            r.Path = Page.ResolveClientUrl("/_layouts/TaggingFeature/TagsSuggestionExtender.js");

            return new ScriptReference[] { r };
        }

        #endregion

        #region GetScriptDescriptors

        protected override IEnumerable<ScriptDescriptor> GetScriptDescriptors(Control targetControl)
        {

            // Unlike the picker extender, no container element, XPath or no-items message is
            // passed, only the six properties below.
            var descriptor = new ScriptControlDescriptor("Prirador.TagSuggestion", targetControl.ClientID);

            descriptor.AddProperty("divider", Divider);
            descriptor.AddProperty("maxRecords", MaxRecords);
            descriptor.AddProperty("webServicePath", WebServicePath);
            descriptor.AddProperty("contextKey", ContextKey);
            descriptor.AddProperty("listName", ListName);
            descriptor.AddProperty("displayCount", DisplayCount);

            return new ScriptDescriptor[] { descriptor };

        }

        #endregion
    }
}
