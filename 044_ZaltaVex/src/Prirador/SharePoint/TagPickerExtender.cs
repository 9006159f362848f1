/*
 * Wraps the client component Prirador.TagsPicker as an Ajax Control Toolkit extender for a
 * TextBox. Each setting lives in ViewState, so a value set on one request survives postbacks, and
 * each getter falls back to a default when nothing was stored. At render time GetScriptReferences
 * registers TagsPicker.js, and GetScriptDescriptors passes the settings, under their client-side
 * property names, to a component bound to the target TextBox's client ID.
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
using Prirador.SharePoint.TaggingFeature;


namespace Prirador.SharePoint
{
    [TargetControlType(typeof(TextBox))]
    public class TagPickerExtender : ExtenderControlBase
    {

        #region properties

        public TagSuggestionContextKey ContextKey
        {
            get
            {
                // When unset, a fresh object is returned but not stored, so changes made to it are
                // lost; assign a whole object to keep them. The stored type has to be serializable
                // to live in ViewState.
                return ViewState["_ContextKey"] == null ? new TagSuggestionContextKey() :
                   (TagSuggestionContextKey)ViewState["_ContextKey"];
            }
            set
            {
                ViewState["_ContextKey"] = value;
            }
        }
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


        /// <summary>
        /// ASP.NET alter syntax:
        /// Xpath as follows: ascx/div/body
        /// </summary>
        public string ElementXPath
        {
            get
            {
                // Defaults to an empty string, which is still sent to the client.
                return ViewState["_ElementXPath"] == null ? string.Empty :
                    ViewState["_ElementXPath"].ToString();
            }
            set
            {
                ViewState["_ElementXPath"] = value;
            }
        }

        /// <summary>
        /// ASP.NET alter syntax:
        /// Control ClientId for putting popup control inside
        /// </summary>
        public string DivContainerClientId
        {
            get
            {
                return ViewState["_DivContainerClientId"] == null ? string.Empty :
                    ViewState["_DivContainerClientId"].ToString();
            }
            set
            {
                ViewState["_DivContainerClientId"] = value;
            }
        }

        /// <summary>
        /// String for displaying message if not found
        /// And for localization.
        /// </summary>
        public string NoItemsMsg
        {
            get
            {
                return ViewState["_NoItemsMsg"] == null ? string.Empty :
                    ViewState["_NoItemsMsg"].ToString();
            }
            set
            {
                ViewState["_NoItemsMsg"] = value;
            }

        }
        #endregion

        #region GetScriptReferences

        protected override IEnumerable<ScriptReference> GetScriptReferences()
        {
            var r = new ScriptReference();
            // The path starts at the server root, in the TaggingFeature folder under _layouts.
            r.Path = Page.ResolveClientUrl("/_layouts/TaggingFeature/TagsPicker.js");

            return new ScriptReference[] { r };
        }

        #endregion

        #region GetScriptDescriptors

        protected override IEnumerable<ScriptDescriptor> GetScriptDescriptors(Control targetControl)
        {

            var descriptor = new ScriptControlDescriptor("Prirador.TagsPicker", targetControl.ClientID);

            // Sent as an element property, so the client receives the DOM element with that ID; it
            // is left out entirely when no ID is set.
            if (!string.IsNullOrEmpty(DivContainerClientId))
                descriptor.AddElementProperty("divContainer", DivContainerClientId);
            descriptor.AddProperty("divider", Divider);
            descriptor.AddProperty("maxRecords", MaxRecords);
            descriptor.AddProperty("webServicePath", WebServicePath);
            descriptor.AddProperty("elementXPath", ElementXPath);
            // The context key object is sent with its ListName and DisplayCount values for the
            // client script.
            descriptor.AddProperty("contextKey", ContextKey);
            descriptor.AddProperty("noItemsMsg", NoItemsMsg);

            return new ScriptDescriptor[] { descriptor };
        }

        #endregion
    }
}
