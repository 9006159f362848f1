/*
 * Edits the tabs web part's settings in a user control. The host sets the four properties, and
 * OnPreRender copies them into the text boxes and the check box. After a postback, GetUpdatedState
 * reads the controls back into a dictionary. TabsOptions must still be set when GetUpdatedState
 * runs, because existing tabs are matched against it to keep their settings.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Tabs {
    /// <summary>
    /// Tool part template (written from DataToolpart): tab names one a line, web part source, theme
    /// and splash flag; GetUpdatedState gives them back under the keys DataToolpart reads.
    /// </summary>
    public class ToolpartTemplate : UserControl {
        protected TextBox txtTabs;
        protected TextBox txtSource;
        protected TextBox txtTheme;
        protected CheckBox chkHSS;

        public List<TabSettings> TabsOptions { get; set; }
        public int TakeWebPartsFrom { get; set; }
        public string TabsTheme { get; set; }
        public bool HideSplashScreen { get; set; }

        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
            var names = new List<string>();
            if (TabsOptions != null)
                foreach (TabSettings tab in TabsOptions) names.Add(tab.Name);
            // Each tab name goes on its own line; a null TabsOptions gives an empty box.
            txtTabs.Text = string.Join("\n", names.ToArray());
            txtSource.Text = TakeWebPartsFrom.ToString();
            txtTheme.Text = TabsTheme;
            chkHSS.Checked = HideSplashScreen;
        }

        public Dictionary<string, object> GetUpdatedState() {
            var tabs = new List<TabSettings>();
            // Splitting on both CR and LF with empty entries removed accepts CRLF and skips blank
            // lines; names are not trimmed, so " A" and "A" differ.
            foreach (string name in txtTabs.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                TabSettings old = TabsOptions == null ? null : TabsOptions.Find(t => t.Name == name);
                // A kept name reuses its old TabSettings object, while a new name gets a fresh
                // Guid and its position in the new list. For example, old tabs A and B with the
                // text "B\nC" give B (the old object) and then C at position 1.
                tabs.Add(old ?? new TabSettings(Guid.NewGuid().ToString(), name, tabs.Count));
            }
            int source;
            // Non-numeric text leaves source at 0.
            int.TryParse(txtSource.Text, out source);
            var state = new Dictionary<string, object>();
            state.Add("TabsOptions", tabs);
            state.Add("TakeWebPartsFrom", source);
            // An empty theme box is stored as null, not as an empty string.
            state.Add("TabsTheme", string.IsNullOrEmpty(txtTheme.Text) ? null : txtTheme.Text);
            state.Add("HSS", chkHSS.Checked);
            return state;
        }
    }
}
