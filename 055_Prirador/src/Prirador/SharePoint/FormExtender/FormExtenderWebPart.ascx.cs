/*
 * Holds per-tab display settings: a tab name and three flags that choose whether the tab's fields
 * appear on the view, edit and new forms. The parameterless constructor keeps the defaults, which
 * are an empty name and all three flags true. The four-argument constructor overwrites every
 * value.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// List of available setting tabs same as in EditFormExtension Page
    /// </summary>
    public class TabSettings
    {
        /// <summary>
        /// Defaults to an empty string, not null, so a settings object made with the parameterless
        /// constructor always has a non-null name.
        /// </summary>
        string _tabName = string.Empty;
        bool _showViewFields = true;
        bool _showEditFields = true;
        bool _showNewFields = true;

        public TabSettings() { }
        public TabSettings(string tabName, bool showViewFields, bool showEditFields, bool showNewFields)
        {
            this.TabName = tabName;
            this.ShowViewFields = showViewFields;
            this.ShowEditFields = showEditFields;
            this.ShowNewFields = showNewFields;
        }

        public string TabName { get { return _tabName; } set { _tabName = value; } }
        public bool ShowViewFields { get { return _showViewFields; } set { _showViewFields = value; } }
        public bool ShowEditFields { get { return _showEditFields; } set { _showEditFields = value; } }
        public bool ShowNewFields { get { return _showNewFields; } set { _showNewFields = value; } }
    }
}
