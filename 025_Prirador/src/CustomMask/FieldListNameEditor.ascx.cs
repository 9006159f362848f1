/*
 * Edits a list-name mask field by letting the user pick a web in the current site collection and
 * then a list in that web. On a new editor, OnLoad fills the web list, then fills the list names
 * for the selected web, then sets the color box. Changing the web later refills the list names
 * through the change handler. Both fill methods open the site collection with elevated privileges
 * and preselect the stored SiteName or ListName, falling back to the current web or list.
 * GetMaskValue returns the selected web ID string and list title.
 */
namespace Prirador.CustomMask
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Collections.Generic;
    using System.Web.UI.WebControls;

    public class FieldListNameEditor : FieldEditorBase
    {
        private string _siteName = string.Empty;
        private string _listName = string.Empty;
        private string _textColor = "#000000";
        protected Label lblSiteName;
        protected DropDownList ddlSiteName;
        protected Label lblListName;
        protected DropDownList ddlListName;
        protected Label lblTextColor;
        protected TextBox tbxTextColor;

        public string SiteName { get { return _siteName; } set { _siteName = value; } }
        public string ListName { get { return _listName; } set { _listName = value; } }
        public string TextColor { get { return _textColor; } set { _textColor = value; } }

        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                this.SiteName = fieldMask.SiteName;
                this.ListName = fieldMask.ListName;
                this.TextColor = fieldMask.TextColor;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            this.ddlSiteName.SelectedIndexChanged += ddlSiteName_SelectedIndexChanged;
        }

        private void ddlSiteName_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownList ddlSiteName = (DropDownList)sender;
            // The selected value is a web ID string written by FillingSiteName, parsed back into a
            // Guid.
            Guid listId = new Guid(ddlSiteName.SelectedValue);
            FillingListName(listId);
        }

        protected override void OnLoad(EventArgs e)
        {
            if (base.IsNew)
            {
                // Webs are filled first because the list fill reads the web drop-down's selection,
                // which FillingSiteName has just set.
                FillingSiteName();
                FillingListName(new Guid(ddlSiteName.SelectedValue));

                tbxTextColor.Text = TextColor;
            }
        }

        private void FillingListName(Guid guidWeb)
        {
            // The context's IDs and title are read before elevating, because the elevated block
            // opens its own SPSite from the ID.
            Guid siteId = SPContext.Current.Site.ID;
            Guid currentListId = SPContext.Current.List.ID;
            Guid currentWebId = SPContext.Current.Web.ID; 
            String currentListTitle = SPContext.Current.List.Title;
            // Clearing first lets a change of web replace the earlier list entries.
            ddlListName.Items.Clear();
            // Only the current web gets a "[Current List]" entry, and its value is the current
            // list's title.
            if (guidWeb.Equals(currentWebId))
            {
                ddlListName.Items.Add(
                    new ListItem("[Current List]", currentListTitle));
            }
            SPSecurity.RunWithElevatedPrivileges(delegate(){
                using (SPSite site = new SPSite(siteId))
                {
                    using (SPWeb web = site.OpenWeb(guidWeb))
                    {
                        foreach (SPList list in web.Lists)
                        {
                            // The current list is skipped because it already has its own entry;
                            // hidden lists are left out.
                            if (!list.ID.Equals(currentListId)
                                && list.Hidden == false)
                            {
                                // The title serves as both text and value, so ListName ends up
                                // holding a list title.
                                this.ddlListName.Items.Add(
                                    new ListItem(list.Title,list.Title));
                            }
                        }

                        // The stored ListName is tried first; in the current web a missing match
                        // falls back to the current list's entry, otherwise the first item stays
                        // selected.
                        ListItem item = ddlListName.Items.FindByValue(ListName);
                        if (item == null && currentWebId.Equals(web.ID))
                        {
                            item = ddlListName.Items.FindByValue(currentListTitle);
                        }
                        if (item != null)
                        {
                            ddlListName.ClearSelection();
                            item.Selected = true;
                        }
                    }
                }
            });
        }

        private void FillingSiteName()
        { 
            ddlSiteName.Items.Clear();
            Guid siteId = SPContext.Current.Site.ID;
            Guid currentWebId = SPContext.Current.Web.ID;
            // The current web comes first under a fixed label, keyed by its ID string.
            ddlSiteName.Items.Add(
                new ListItem("[Current Site]", currentWebId.ToString()));

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(siteId))
                {
                    Guid webId;
                    // Each web from AllWebs is opened by index and disposed after use; the current
                    // web is skipped because it is already listed.
                    for (int i = 0 ; i < site.AllWebs.Count; i++)
                    {              
                        using (SPWeb web = site.AllWebs[i])
                        {
                            webId = web.ID;
                            if (!webId.Equals(currentWebId))
                            {                          
                                this.ddlSiteName.Items.Add(
                                     new ListItem(web.Title, web.ID.ToString()));
                            }           
                        }
                    }
                    
                    // A stored SiteName not found among the web IDs falls back to the current web,
                    // which was added as the first item.
                    ListItem item = ddlSiteName.Items.FindByValue(this.SiteName);
                    if(item == null)
                    {
                        item = ddlSiteName.Items.FindByValue(currentWebId.ToString());
                    }

                    if (item != null)
                    {
                        ddlSiteName.ClearSelection();
                        item.Selected = true;
                    }     
                }
            });
        }

        public override MaskDescriptor GetMaskValue()
        {
            var maskDescriptor = new MaskDescriptor(FieldEditorTypeEnum.ListName);

            // SiteName receives a web ID string and ListName a list title.
            maskDescriptor.SiteName = ddlSiteName.SelectedValue;
            maskDescriptor.ListName = ddlListName.SelectedValue;
            maskDescriptor.TextColor = tbxTextColor.Text;

            return maskDescriptor;
        }
    }
}
