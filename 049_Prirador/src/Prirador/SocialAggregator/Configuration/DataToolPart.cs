/*
 * Tool part that loads DataToolPartTemplate.ascx through ToolPartBase and, on apply, copies the
 * feed data sources edited in that template onto the selected SocialAggregatorWebPart.
 */
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using Prirador.SocialAggregator.Configuration.Templates;

namespace Prirador.SocialAggregator.Configuration
{
    internal class DataToolPart : ToolPartBase
    {
        #region Constructor

        /// <summary>
        /// Without chrome, the tool part draws no frame of its own around the template.
        /// </summary>
        public DataToolPart()
        {
            this.UseDefaultStyles = true;
            this.AllowMinimize = true;
            this.ChromeType = PartChromeType.None;
        }

        #endregion

        #region Overrides of ToolPartBase

        public override string TemplateName
        {
            get { return "DataToolPartTemplate.ascx"; }
        }

        #endregion

        #region Overrides of ToolPart

        public override void ApplyChanges()
        {
            var wp = (SocialAggregatorWebPart)this.ParentToolPane.SelectedWebPart;
            var control = this.FindControl("PropertiesTemplate") as ToolPartTemplateBase;
            // The template's Properties must hold a FeedDataSources object under this key. It is
            // written to the web part before base.ApplyChanges, which then reloads the template's
            // properties from the web part so the new value is shown.
            wp.DataSources = (Dto.FeedDataSources)control.Properties[Constants.FeedDataSourcesProperty];

            base.ApplyChanges();
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();

            // SyncChanges reads WebPartToEdit, while ApplyChanges reads
            // ParentToolPane.SelectedWebPart. Any other web part type is skipped without calling
            // Refresh.
            var wp = this.WebPartToEdit as SocialAggregatorWebPart;

            if (wp == null)
            {
                return;
            }

            wp.Refresh();
        }

        public override void CancelChanges()
        {
        }

        #endregion
    }
}
