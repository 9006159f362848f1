/*
 * Lets a user edit the settings of the AdWebPart selected in the tool pane through a user control
 * loaded from a control template. When child controls are created, the template is filled from the
 * web part once, guarded by its IsBound flag. ApplyChanges copies the edited values back to the
 * web part, refills the template and refreshes the web part.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.ADConfigFeature
{
    [CLSCompliant(false)]
    public class ADSSToolpart : ToolPart
    {
        protected SSToolpartTemplate toolPart;

        private AdWebPart m_AdwebPart;
        public ADSSToolpart(string webPartId)
        {
            // The ID is derived from the web part's ID, so "wp1" gives "wp1_SSEditorPart".
            this.ID = webPartId + "_SSEditorPart";
            this.Title = ADConfigResources.PriradorUserServicesSettings;
        }

        protected override void CreateChildControls()
        {
            this.m_AdwebPart = (AdWebPart)base.ParentToolPane.SelectedWebPart;

            string templateUrl = "/_controltemplates/15/ADConfigFeature/SSToolPart.ascx";
            // The as cast gives null if the template is some other type, and then nothing is
            // added.
            this.toolPart = (Page.LoadControl(templateUrl) as SSToolpartTemplate);

            if (this.toolPart != null)
            {
                if (!this.toolPart.IsBound)
                {
                    this.toolPart.LoadFromWebPart(this.m_AdwebPart);
                    this.toolPart.IsBound = true;
                }

                this.Controls.Add(this.toolPart);
            }
            base.CreateChildControls();
        }

        public override void ApplyChanges()
        {
            // This makes sure the template exists and is filled before its values are read.
            this.EnsureChildControls();
            this.m_AdwebPart = (AdWebPart)base.ParentToolPane.SelectedWebPart;
            this.m_AdwebPart.UseDefaultProfile = this.toolPart.UseDefaultProfile;
            this.m_AdwebPart.DomainName = this.toolPart.DomainName;
            this.m_AdwebPart.AccountName = this.toolPart.AccountName;
            // The page does not hold the stored password (a password box renders none): an empty box keeps it.
            this.m_AdwebPart.Password = string.IsNullOrEmpty(this.toolPart.Password) ? this.m_AdwebPart.Password : this.toolPart.Password;
            this.m_AdwebPart.CurrentFieldset = this.toolPart.CurrentFieldset;
            // Refilling from the updated web part makes the pane show the saved values.
            this.toolPart.LoadFromWebPart(this.m_AdwebPart);
            this.m_AdwebPart.RefreshWebPart();
        }
    }
}
