/*
 * Code-behind for choosing a layout item's source field. On the first request it fills a drop-down
 * with the visible, writable fields of the list named by the ListId request value. Setting Source
 * locks the choice by hiding the drop-down and showing the value as label text. Reading Source
 * returns the drop-down selection while it is visible, otherwise that label text.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ListFormDesigner
{
    public class SmartTableLayoutItemPropertiesControl : System.Web.UI.UserControl
    {
        protected Literal Literal1;
        protected DropDownList ddField;
        protected Label lblSourceName;

        public string ListId
        {
            get
            {
                return Request["ListId"];
            }
            set
            {
                this.ViewState[this.ID + "_ListId"] = value;
                // Setting ListId hides the source label; the getter still reads the request, not
                // this view state entry.
                lblSourceName.Visible = false;
            }
        }

        public string Source
        {
            get
            {
                // With the drop-down hidden, or with no item selected, this falls back to the
                // label text.
                return this.ddField.Visible && this.ddField.SelectedItem != null
                    ? this.ddField.SelectedValue
                    : lblSourceName.Text;

            }
            set
            {
                this.ddField.Visible = false;
                lblSourceName.Text = value;
            }
        }

        public bool ReadOnly
        {
            get
            {
                // Always false; no control backs it.
                return false;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Filled only on the first request; on postback the items come back from the
            // drop-down's view state.
            if (!IsPostBack)
            {
                InitLists();
            }
        }

        private void InitLists()
        {
            SPList list = null;
            // Opened without elevation, so only a list the current user can read is found.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    string webUrl = web.ServerRelativeUrl;
                    try
                    {
                        // A missing or non-GUID ListId, or an unknown list, throws into the empty
                        // catch and leaves the drop-down empty.
                        list = web.Lists[new Guid(this.ListId)];
                        foreach (SPField f in list.Fields)
                        {
                            if (!f.Hidden && !f.ReadOnlyField
                                && f.Id != SPBuiltInFieldId.Attachments
                                && f.Id != SPBuiltInFieldId.fAllDayEvent
                                && f.Id != SPBuiltInFieldId.RecurrenceData
                                && f.Id != SPBuiltInFieldId.RecurrenceID
                                && !(f.FieldRenderingControl is Microsoft.SharePoint.WebControls.RecurrenceField))
                            {
                                // Values are field ids in "N" form, 32 hex digits without hyphens,
                                // unlike the hyphenated ids SPFormController stores as sources.
                                ddField.Items.Add(new ListItem(f.Title, f.Id.ToString("N")));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void InitFields()
        {
        }
    }
}
