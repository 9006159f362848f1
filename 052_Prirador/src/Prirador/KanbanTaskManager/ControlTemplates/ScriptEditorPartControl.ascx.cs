/*
 * Shows four checkboxes that choose which script libraries to add, and converts between them and a
 * JSON string held in SerializedSettings. The owner sets SerializedSettings before load. On the
 * first load the checkboxes are filled from that string, or all checked when it is empty, and
 * later postbacks leave the posted states alone. SaveSettings reads the checkboxes back into a
 * ScriptConfig and stores its JSON in SerializedSettings.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.KanbanTaskManager.Configuration;

namespace Prirador.KanbanTaskManager.ControlTemplates
{
    public class ScriptEditorPartControl : UserControl
    {
        protected CheckBox cbAddJquery;
        protected CheckBox cbAddJqueryUI;
        protected CheckBox cbJqueryMigrate;
        protected CheckBox cbAddAngular;

        internal string SerializedSettings
        {
            get
            {
                return _serializedSettings;
            }
            set
            {
                this._serializedSettings = value;
            }
        }

        private bool SettingsLoaded
        {
            // Reading this property has a side effect: the first read adds a marker to ViewState
            // and returns false, and every later read returns true, including reads on postbacks
            // that restore ViewState.
            get
            {
                if (ViewState["PriradorScriptSetting"] == null)
                {
                    ViewState.Add("PriradorScriptSetting", true);
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitControls();
        }

        private void InitControls()
        {

        }

        protected override void OnLoad(EventArgs e)
        {
            if (!SettingsLoaded)
            {
                // Example: a null or empty string gives all four flags true, so every checkbox
                // starts checked.
                var settings = String.IsNullOrEmpty(SerializedSettings)
                    ? new ScriptConfig() { AddAngularJS = true, AddjQuery = true, AddjQueryMigrate = true, AddjQueryUI = true }
                    : ScriptConfig.FromJSON(SerializedSettings);
                cbAddJquery.Checked = settings.AddjQuery;
                cbAddJqueryUI.Checked = settings.AddjQueryUI;
                cbJqueryMigrate.Checked = settings.AddjQueryMigrate;
                cbAddAngular.Checked = settings.AddAngularJS;
            }
        }

        internal void SaveSettings()
        {
            var config = new ScriptConfig();
            config.AddjQuery = cbAddJquery.Checked;
            config.AddjQueryUI = cbAddJqueryUI.Checked;
            config.AddjQueryMigrate = cbJqueryMigrate.Checked;
            config.AddAngularJS = cbAddAngular.Checked;

            SerializedSettings = config.ToJson();
        }

        private string _serializedSettings;
    }
}
