/*
 * Fills three labels of an about panel: the two title labels get localized text during init, and
 * the version label is filled on load from a new KanbanAttribute's KanbanVersion value.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.KanbanTaskManager.Helpers;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    public class AboutKanbanControl : UserControl
    {
        protected Label lblProductName;
        protected Label lblProductVersionTitle;
        protected Label lblVersion;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitControls();
        }

        private void InitControls()
        {
            // Both lookups pass null as the second Localize argument, and the labels must already
            // exist from the markup when OnInit runs.
            lblProductName.Text = KanbanCulture.Localize("WebPart_Name", null);
            lblProductVersionTitle.Text = KanbanCulture.Localize("WebPart_AboutToolPart_VersionText", null);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            KanbanAttribute attribute = new KanbanAttribute();
            lblVersion.Text = attribute.KanbanVersion;
        }
    }
}
