using System.Data;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using ListItem = System.Web.UI.WebControls.ListItem;

namespace Prirador.SharePoint.Calendar.Templates
{
    /// <summary>The two members of the Data template that its other parts call and none defines.</summary>
    public partial class CalendarDataToolPartTemplate
    {
        /// <summary>Fills the field drop-downs from the selected list's fields (run elevated by LoadFieldDropDowns).</summary>
        private void loadFields()
        {
            string siteCollectionUrl = ddlSelectSiteCollection.Visible ? ddlSelectSiteCollection.SelectedValue : tbSiteCollection.Text.Trim();
            foreach (DataRow field in GetFields(siteCollectionUrl, ddSelectSite.SelectedValue, ddSelectList.SelectedValue).Rows)
            {
                ListItem item = new ListItem((string)field["Name"], (string)field["ID"]);
                string type = (string)field["FieldType"];
                ddDisplayField.Items.Add(item);
                ddToolTipField.Items.Add(item);
                lstMouseOverField.Items.Add(item);
                lbNewFormAvailableColumns.Items.Add(item);
                if (type == SPFieldType.DateTime.ToString()) { ddStartField.Items.Add(item); ddEndField.Items.Add(item); }
                if (type == SPFieldType.Number.ToString()) ddPercent.Items.Add(item);
                if (type == SPFieldType.Choice.ToString()) ddEventColoringField.Items.Add(item);
            }
        }

        /// <summary>Shows the advanced tooltip settings instead of the standard ones, or back.</summary>
        private void SwitchBetweenAdvancedAndColapseTooltips()
        {
            divTooltipPro.Visible = !divTooltipPro.Visible;
            divTooltipStd.Visible = !divTooltipPro.Visible;
        }
    }
}
