/*
 * Ties a client behaviour to the table container of the target layout control. It passes the hover
 * and selected CSS classes kept in view state, plus a hidden field as the storage element.
 * CreateChildControls must run before descriptors are built, because it records the hidden field's
 * ClientID that GetScriptDescriptors sends; OnLoad forces this on postback. The
 * IPostBackDataHandler members accept any post data and raise nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Prirador.BusinessFoundation.MetaForm
{
    /// <summary>
    /// Attaches the client-side "Prirador.TableLayoutExtender" to a layout control's table
    /// container for hover and selection styling, with a hidden field as its storage.
    /// </summary>
    [TargetControlType(typeof(SmartTableLayout))]
    [TargetControlType(typeof(FormRenderer))]
    [TargetControlType(typeof(TableLayout))]
    public class TableLayoutControlExtender : ExtenderControl, IPostBackDataHandler
    {
        /// <summary>
        /// Empty until CreateChildControls runs, then the hidden field's full client id.
        /// </summary>
        private String m_HiddenFieldId = string.Empty;
        
        public string SelectedCssClass
        {
            // Falls back to "designTableLayoutItemSelected" while no value is stored, including
            // after setting null.
            get { return this.ViewState["_SelectedCssClass"] != null ? this.ViewState["_SelectedCssClass"].ToString() : "designTableLayoutItemSelected"; }
            set { this.ViewState["_SelectedCssClass"] = value; }
        }

        public string HoverCssClass
        {
            // Defaults to empty, which makes GetScriptDescriptors leave out hoverCss.
            get { return this.ViewState["_HoverCssClass"] != null ? this.ViewState["_HoverCssClass"].ToString() : string.Empty; }
            set { this.ViewState["_HoverCssClass"] = value; }
        }

        protected override IEnumerable<ScriptDescriptor> GetScriptDescriptors(Control targetControl)
        {
            // Picks the TableContainer of the concrete target. Anything that is neither
            // SmartTableLayout nor TableLayout is cast to FormRenderer, matching the three
            // TargetControlType attributes.
            var builder = targetControl is SmartTableLayout
                ? new ScriptControlDescriptor("Prirador.TableLayoutExtender", ((SmartTableLayout)targetControl).TableContainer)
                : (targetControl is TableLayout) 
                  ? new ScriptControlDescriptor("Prirador.TableLayoutExtender", ((TableLayout)targetControl).TableContainer)
                  : new ScriptControlDescriptor("Prirador.TableLayoutExtender", ((FormRenderer)targetControl).TableContainer);

            if (!string.IsNullOrEmpty(this.HoverCssClass))
            {
                builder.AddProperty("hoverCss", this.HoverCssClass);
            }
            
            builder.AddProperty("selectedCss", this.SelectedCssClass);
            // Sent as an element id, so the client behaviour receives the hidden field element
            // itself.
            builder.AddElementProperty("storage", this.m_HiddenFieldId);
            yield return builder;
        }

        protected override IEnumerable<ScriptReference> GetScriptReferences()
        {
            ScriptReference reference = new ScriptReference();
            // The resource is looked up in the assembly of the runtime type, so a subclass in
            // another assembly must embed the script under this name.
            reference.Path = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "Prirador.SharePoint.ListFormDesigner.MetaForm.TableLayoutExtender.js");
            yield return reference;
        }

        protected override void CreateChildControls()
        {
            HiddenField hf = new HiddenField();
            // ClientID is read only after Add, so it carries the naming-container prefixes of the
            // extender's parents.
            hf.ID = this.ID + "_Storage";
            this.Controls.Add(hf);
            m_HiddenFieldId = hf.ClientID;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (this.Page.IsPostBack)
            {
                this.EnsureChildControls();
            }

            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        #region IPostBackDataHandler Members

        /// <summary>
        /// Always reports a change without reading postCollection, so ASP.NET then calls
        /// RaisePostDataChangedEvent, which does nothing.
        /// </summary>
        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        #endregion
    }
}
