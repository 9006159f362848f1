/*
 * Web part that first runs the licence check. If it passes, the part loads the board-creation
 * control while ConfigString is empty, or otherwise the board control with its configuration and
 * script settings. The configuration and script settings are shared by all users, while
 * MyFiltersString is stored per user.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.ControlTemplates;

namespace Prirador.KanbanTaskManager
{
    /// <summary>
    /// The Kanban board web part: behind the licence check it shows the board (KanbanControl) for its
    /// saved configuration, or the first-run board creation (NewKanbanControl) while it has none.
    /// </summary>
    public class KanbanWebPart : LicensePartBase, IWebEditable
    {
        private const string ControlsPath = "~/_controltemplates/15/Prirador.KanbanTaskManager/";

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ConfigString { get; set; }

        [Personalizable(PersonalizationScope.User), WebBrowsable(false)]
        public string MyFiltersString { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string ScriptConfigString { get; set; }

        protected override void CreateChildControls()
        {
            // The licence placeholder is added first, so its content shows even when the check
            // fails and nothing else is added.
            base.CreateChildControls();
            var licence = new PlaceHolder { ID = "phLicense" };
            Controls.Add(licence);
            License_is_valid = CheckLicense(this, licence);
            if (!License_is_valid) return;
            if (string.IsNullOrEmpty(ConfigString))
            {
                var create = (NewKanbanControl)Page.LoadControl(ControlsPath + "NewKanbanControl.ascx");
                // The creation control receives the web part's ID as ClientDataPath and the
                // request path as the board name.
                create.ClientDataPath = ID;
                create.BoardName = Page.Request.Path;
                Controls.Add(create);
                return;
            }
            var board = (KanbanControl)Page.LoadControl(ControlsPath + "KanbanControl.ascx");
            // The configuration is loaded from the shared ConfigString for the current web,
            // together with the part's ID.
            board.Config = KanbanConfigLoader.LoadConfig(SPContext.Current.Web.Url, ConfigString, ID);
            // Without saved script settings, all four libraries are added; otherwise the saved
            // JSON decides.
            board.ScriptConfig = string.IsNullOrEmpty(ScriptConfigString)
                ? new ScriptConfig { AddAngularJS = true, AddjQuery = true, AddjQueryMigrate = true, AddjQueryUI = true }
                : ScriptConfig.FromJSON(ScriptConfigString);
            Controls.Add(board);
        }

        /// <summary>The script settings and about panes (declared anew: Mono's WebPart has none to override).</summary>
        public new EditorPartCollection CreateEditorParts()
        {
            // The editor part IDs are the web part's ID plus "_script" or "_about", so two boards
            // on one page get different IDs.
            return new EditorPartCollection(new List<EditorPart>
            {
                new ScriptEditorEditPart(ID + "_script", "Scripts"),
                new AboutKanbanEditPart(ID + "_about", "About")
            });
        }

        /// <summary>
        /// The editor parts edit this web part itself.
        /// </summary>
        public new object WebBrowsableObject { get { return this; } }
    }
}
