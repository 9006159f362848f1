/*
 * Provides a tool pane panel for editing the selected ListFormDesignerWebPart. CreateChildControls
 * loads the ToolpartTemplate user control, fills it from the web part while it is unbound, and
 * adds it to the panel. ApplyChanges copies the list id, web URL, form document id and any
 * non-empty button texts from the template back to the web part, refills the template and
 * refreshes the web part.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.ListFormDesigner
{
    [CLSCompliant(false)]
    public class ListFormDesignerToolpart : ToolPart
    {
        #region Fields

        ToolpartTemplate tb;
        ListFormDesignerWebPart fd;
        
        #endregion // Fields

        #region Constructor

        public ListFormDesignerToolpart(string Id)
        {
            // The ID is derived from the web part's id, for example "WP1" becomes "WP1_Toolpart".
            this.ID = Id + "_Toolpart";
            this.Title = "Prirador List Form Designer Settings";
        }

        #endregion // Constructor

        #region Tootpart Events

        protected override void CreateChildControls()
        {
            fd = (ListFormDesignerWebPart)this.ParentToolPane.SelectedWebPart;

            string tbUrl = "/_controltemplates/Prirador.SharePoint.ListFormDesigner/ToolpartTemplate.ascx";
            object obj = Page.LoadControl(tbUrl);
            // If the loaded control is not a ToolpartTemplate, tb is null and nothing is added to
            // the panel.
            tb = obj as ToolpartTemplate;

            if (tb != null)
            {
                // Filling only while IsBound is false keeps later passes from overwriting values
                // the user has entered.
                if (!tb.IsBound)
                {
                    tb.BindToolpart(fd);
                    tb.IsBound = true;
                }

                this.Controls.Add(tb);
            }

            base.CreateChildControls();
        }

        public override void ApplyChanges()
        {
            try
            {
                // Builds the child controls first so tb exists before its values are read.
                this.EnsureChildControls();

                fd = (ListFormDesignerWebPart)this.ParentToolPane.SelectedWebPart;

                fd.ListId = tb.ListId;
                fd.WebUrl = tb.WebUrl;
                fd.FormDocumentId = tb.FormDocumentId;

                // An empty button text leaves the web part's current text unchanged.
                if (!string.IsNullOrEmpty(tb.SaveButtonText)) fd.SaveButtonText = tb.SaveButtonText;
                if (!string.IsNullOrEmpty(tb.CancelButtonText)) fd.CancelButtonText = tb.CancelButtonText;

                // Refills the template from the updated web part so it shows the values just
                // saved.
                tb.BindToolpart(fd);

                fd.RefreshWebPart();
            }
            catch { }
        }

        #endregion // Tootpart Events
    }
}
