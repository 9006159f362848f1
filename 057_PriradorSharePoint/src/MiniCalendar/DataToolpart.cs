/*
 * Provides the web-part editor panel that edits a MiniCalendarWebPart's data source configuration
 * through a user-control template. CreateChildControls loads the template and hands it the part's
 * current DataSourceConfig; ApplyChanges later copies the edited config back onto the part. OnInit
 * adds a ScriptManager when the page has none and adjusts the form so partial postbacks work, and
 * SyncChanges refreshes the part after edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using Microsoft.SharePoint;
using System.Web;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI.Design;
using System.Web.Script.Serialization;
using Prirador.SharePoint.MiniCalendar;


namespace Prirador.SharePoint.MiniCalendar
{
    [CLSCompliant(false)]
    public class DataToolpart : ToolPart
    {
        DataToolPartTemplate _propertiesControl;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            MiniCalendarWebPart webpart = (MiniCalendarWebPart)ParentToolPane.SelectedWebPart;
            // The template is loaded from the SharePoint 15 control templates folder; the cast
            // fails if that file's control is not a DataToolPartTemplate.
            _propertiesControl = (DataToolPartTemplate)Page.LoadControl(
                    string.Format("/_controltemplates/15/PriradorMiniCalendar/{0}", "DataToolPartTemplate.ascx")
                 );
            _propertiesControl.ID = "PropertiesControl";

            this.Controls.Add(_propertiesControl);

            // Runs after the template is created and added, since LoadProperties only passes data
            // when _propertiesControl is set.
            LoadProperties();

        }

        private void LoadProperties()
        {
            MiniCalendarWebPart webPart = (MiniCalendarWebPart)ParentToolPane.SelectedWebPart;
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties.Add("DataSourceConfig", webPart.DataSourceConfig);
            if (_propertiesControl != null)
                _propertiesControl.LoadProperties(properties);
        }

        public override void ApplyChanges()
        {
            MiniCalendarWebPart webPart = (MiniCalendarWebPart)ParentToolPane.SelectedWebPart;

            if (_propertiesControl != null)
            {
                // Reads the edited configuration back from the template's Properties under the
                // same "DataSourceConfig" key used when loading.
                webPart.DataSourceConfig = (DataSourceConfig)_propertiesControl.Properties["DataSourceConfig"];
            }

            base.ApplyChanges();
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            ScriptManager sm = ScriptManager.GetCurrent(Page);
            // No ScriptManager is added in a web-part preview.
            bool inDesignMode = this.Parent is WebPartPreview;

            if (sm == null && !inDesignMode)
            {
                sm = new ScriptManager();
                sm.EnablePartialRendering = true;
                sm.EnableScriptGlobalization = true;
                sm.EnableScriptLocalization = true;
                // Saves the form's action and suppresses SharePoint's submit wrapper so
                // asynchronous postbacks from an UpdatePanel keep the right form target.
                ScriptManager.RegisterStartupScript(this, typeof(BaseWebPart),
                   "UpdatePanelFixup", "\r\n_spOriginalFormAction = document.forms[0].action; " +
                   "\r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);

                if (Page.Form != null)
                {
                    string onsubmitAttribute =
                      Page.Form.Attributes["onsubmit"];
                    // Only this exact onsubmit text is rewritten; dropping "return" keeps the
                    // wrapper's result from cancelling the submit.
                    if (!string.IsNullOrEmpty(onsubmitAttribute) &&
                      onsubmitAttribute == "return _spFormOnSubmitWrapper();")
                    {
                        Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }
                    // Inserted at index 0 so the ScriptManager comes before any control in the
                    // form that needs it.
                    Page.Form.Controls.AddAt(0, sm);

                    if (!HttpContext.Current.Items.Contains("__CurrentMiniCalendarLocalization"))
                    {
                        // English (1033) is set as the default only when this request has no
                        // localization recorded yet.
                        CalendarUtils.SetLocalization("1033.English");
                    }
                }
            }
        }

        public override void SyncChanges()
        {
            // Ensures the template control exists before the part is refreshed.
            EnsureChildControls();

            MiniCalendarWebPart webPart = WebPartToEdit as MiniCalendarWebPart;
            if (webPart == null)
                return;

            webPart.Refresh();
        }


    }



}
