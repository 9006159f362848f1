/*
 * Tool part for the general settings. It loads SettingsToolPartTemplate.ascx through ToolPartBase
 * and, on apply, writes the maximum display count, the global XSLT and the global CSS from the
 * template's Properties onto the selected SocialAggregatorWebPart. ToolPartBase then reloads the
 * template from the updated web part.
 */
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Prirador.SocialAggregator.Configuration.Templates;

namespace Prirador.SocialAggregator.Configuration
{
    internal class SettingsToolPart : ToolPartBase
    {
        #region Constructor

        public SettingsToolPart()
        {
            // With this off, ToolPartBase adds neither the collapsible category header nor its
            // footer, so the template is rendered without that wrapper.
            this.IncludeEndHtml = false;
        }

        #endregion

        #region Overrides of ToolPartBase

        public override string TemplateName
        {
            get { return "SettingsToolPartTemplate.ascx"; }
        }

        #endregion

        #region Overrides of ToolPart

        public override void ApplyChanges()
        {
            var wp = (SocialAggregatorWebPart)this.ParentToolPane.SelectedWebPart;
            var templateControl = this.FindControl("PropertiesTemplate") as ToolPartTemplateBase;
            int maxDisplayCount;
            // A count that does not parse as an integer, such as an empty box or "abc", leaves the
            // web part's current MaxDisplayCount unchanged.
            if (int.TryParse(templateControl.Properties[Constants.MaxDisplayCountProperty].ToString(), out maxDisplayCount))
                wp.MaxDisplayCount = maxDisplayCount;
            // The template only returns the XSLT and CSS keys when their text differs from the
            // layout defaults. A missing key therefore stores an empty string; for example, editor
            // text equal to config.xslt is saved as empty.
            if (templateControl.Properties.ContainsKey(Constants.GlobalXsltProperty))
                wp.ConfigXsl = templateControl.Properties[Constants.GlobalXsltProperty].ToString();
            else
                wp.ConfigXsl = string.Empty;
            if (templateControl.Properties.ContainsKey(Constants.GlobalCssProperty))
                wp.ConfigCss = templateControl.Properties[Constants.GlobalCssProperty].ToString();
            else
                wp.ConfigCss = string.Empty;
            base.ApplyChanges();
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();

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
