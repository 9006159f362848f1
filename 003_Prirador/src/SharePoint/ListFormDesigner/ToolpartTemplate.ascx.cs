/*
 * Editor control for a list form designer web part: the user picks a list, then one of that list's
 * forms, and sets the Save and Cancel button texts. Each list dropdown value joins the list's
 * parent web URL and its list ID with a separator, and the ListId and WebUrl properties split it
 * apart again. Changing the list rebinds the forms dropdown from the configuration items stored
 * for that list. BindToolpart loads everything and restores a web part's saved choices, and the
 * public properties then read the user's current choices.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.BusinessFoundation;
using System.Collections.Generic;

namespace Prirador.SharePoint.ListFormDesigner
{
    [System.CLSCompliant(false)]
    public class ToolpartTemplate : UserControl
    {
        /// <summary>
        /// This string will be used to separate Web Url and List Id within 
        /// value attribute of list dropdown ListItem's. 
        /// </summary>
        private const string SEARCH_SCOPE_SEPARATOR = "^#-#^";

        /// <summary>
        /// Protected fields matched to the controls declared in the .ascx markup.
        /// </summary>
        protected DropDownList ddlList;
        protected DropDownList ddlListForms;
        protected TextBox tbSaveButtonText;
        protected TextBox tbCancelButtonText;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// The handler is attached in OnInit so it is in place before postback change events are
        /// raised.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
        }

        /// <summary>
        /// Handles selected index change of the toolpart dropdown
        /// containing available lists in the site
        /// </summary>
        private void ddlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            BindFormsDropDownList();
        }

        /// <summary>
        /// Both texts are trimmed, so input of only whitespace becomes an empty string.
        /// </summary>
        public string SaveButtonText
        {
            get
            {
                return (tbSaveButtonText.Text.Trim());
            }
        }
        public string CancelButtonText
        {
            get
            {
                return (tbCancelButtonText.Text.Trim());
            }
        }

        #region  Public properties
        /// <summary>
        /// Gets list ID (itemGuid) of List choosen in toolpart ddlList dropdown
        /// </summary>
        public string ListId
        {
            get
            {
                // For a value "weburl^#-#^guid" this returns guid; returns an empty string when
                // nothing is selected.
                if (!string.IsNullOrEmpty(ddlList.SelectedValue))
                {
                    string [] identifiers = ddlList.SelectedValue.Split(new string[] { ToolpartTemplate.SEARCH_SCOPE_SEPARATOR }, 
                        StringSplitOptions.RemoveEmptyEntries);
                    return (identifiers[1]);
                }
 
                return (string.Empty);
            }
        }
        /// <summary>
        /// Gets URL of the protal site where selected list from "ddlList" bellongs.
        /// </summary>
        public string WebUrl
        {
            get
            {
                // Returns the part before the separator, or null rather than empty when nothing is
                // selected.
                if (!string.IsNullOrEmpty(ddlList.SelectedValue))
                {
                    string[] identifiers = ddlList.SelectedValue.Split(new string[] { ToolpartTemplate.SEARCH_SCOPE_SEPARATOR },
                        StringSplitOptions.RemoveEmptyEntries);
                    return (identifiers[0]);
                }

                return (null);
            }
        }
        /// <summary>
        /// Gets List document ID selected in Toolpart dropdown...
        /// </summary>
        public int FormDocumentId
        {
            get
            {
                // -1 means no form; it is returned both when nothing is selected and when the None
                // item is chosen.
                if (!string.IsNullOrEmpty(this.ddlListForms.SelectedValue))
                {
                    return (int.Parse(this.ddlListForms.SelectedValue));
                }
                return (-1);
            }
        }

        /// <summary>
        /// Gets or sets the value indicating if toolpart is bound to webpart
        /// </summary>
        public bool IsBound
        {
            // False until set explicitly; stored in view state so it survives postbacks.
            get { return ViewState["LFGIsBound"] != null && (bool)ViewState["LFGIsBound"]; }
            set { ViewState["LFGIsBound"] = value; }
        }
        #endregion

        /// <summary>
        /// Binds toolpart to specified designer webpart
        /// </summary>
        /// <param name="wp"></param>
        public void BindToolpart(ListFormDesignerWebPart wp)
        {
            // Lists must be loaded first so the saved value can be matched; if no match is found,
            // the dropdown keeps its default selection.
            BindListsDropDownList();

            if (wp != null)
            {
                string valueToFind = string.Format("{0}{1}{2}", wp.WebUrl, SEARCH_SCOPE_SEPARATOR, wp.ListId);
                
                if (ddlList.Items.FindByValue(valueToFind) != null)
                {
                    ddlList.SelectedValue = valueToFind;
                }

                // Forms depend on the selected list, so they are bound after the list is chosen
                // and before FormDocumentId is restored.
                BindFormsDropDownList();

                if ( ddlListForms.Items.FindByValue(wp.FormDocumentId.ToString()) != null )
                {
                    ddlListForms.SelectedValue = wp.FormDocumentId.ToString();
                }
                // Button texts are copied even when the saved list or form was not found.
                tbCancelButtonText.Text = wp.CancelButtonText;
                tbSaveButtonText.Text = wp.SaveButtonText;
            }
        }

        /// <summary>
        /// Binds dropdown with available lists
        /// </summary>
        private void BindListsDropDownList()
        {
            // Rebuilds the items from scratch. The value format here must match the one
            // BindToolpart builds and the one ListId and WebUrl split.
            this.ddlList.Items.Clear();
            List<SPList> lists = VFDUtility.GetAllLists();
            
            
            if (lists != null && lists.Count > 0)
            {
                string text, value;
                foreach (SPList l in lists)
                { 
                    text = l.Title;
                    value = string.Format("{0}{1}{2}", l.ParentWebUrl, SEARCH_SCOPE_SEPARATOR, l.ID.ToString());
                    this.ddlList.Items.Add(new ListItem(text, value));
                }
            }
        }

        /// <summary>
        /// Binds forms dropdown list
        /// </summary>
        private void BindFormsDropDownList()
        {
            string listId = null;
            // Only a value with exactly two parts yields a list ID; otherwise the forms dropdown
            // is left unchanged.
            string [] identifiers = this.ddlList.SelectedValue.Split(new string[] { ToolpartTemplate.SEARCH_SCOPE_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            if (identifiers != null && identifiers.Length == 2)
            {
                listId = identifiers[1];
            }
            if (listId != null)
            {
                // The ID is parsed again and formatted in braces form ("B") for the lookup; a
                // malformed ID makes the Guid constructor throw.
                DataTable input = LFDListUtilities.GetConfigItemsForList(new Guid(listId).ToString("B"));
                if (input != null && input.Rows.Count > 0)
                {
                    ddlListForms.Items.Clear();

                    foreach (DataRow r in input.Rows)
                    {
                        ddlListForms.Items.Add(new ListItem(r["Title"].ToString(), r["ID"].ToString()));
                    }
                }
                else
                {
                    ddlListForms.Items.Clear();
                }
                // The items were just cleared in both branches, so the None entry with value -1
                // always goes first, and FormDocumentId reads it as no form.
                if (this.ddlListForms.Items.FindByValue("-1") == null)
                {
                    this.ddlListForms.Items.Insert(0, new ListItem("None", "-1"));
                }
            }
        }
    }
}
