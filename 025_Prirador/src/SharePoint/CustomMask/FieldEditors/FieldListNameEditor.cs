/*
 * Edits a list-name mask part: the user picks a web in the current site collection, then a list in
 * that web, plus a text color. LoadProperties copies the saved SiteName, ListName and TextColor.
 * When IsNew is true, OnLoad fills the web dropdown, fills the list dropdown for the selected web
 * and sets the color box. Choosing another web refills the lists. GetMaskValue stores the web id
 * and the list title taken from the dropdown values.
 */
namespace Prirador.SharePoint.CustomMask.FieldEditors {
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    
    
    public class FieldListNameEditor : FieldEditorBase {
        
        protected DropDownList ddlSiteName;
        
        protected DropDownList ddlListName;
        
        protected TextBox tbxTextColor;
        
        /// <summary>
        /// SiteName holds a web id as text, because it is compared with the web dropdown's values;
        /// ListName holds a list title.
        /// </summary>
        private string _siteName = string.Empty;
        
        private string _listName = string.Empty;
        
        private string _textColor = "#000000";
        
        public string SiteName {
            get {
                return this._siteName;
            }
            set {
                this._siteName = value;
            }
        }
        
        public string ListName {
            get {
                return this._listName;
            }
            set {
                this._listName = value;
            }
        }
        
        public string TextColor {
            get {
                return this._textColor;
            }
            set {
                this._textColor = value;
            }
        }
        
        #region Overrides of FieldEditorBase
        public override void LoadProperties(MaskDescriptor fieldMask) {
            if ((fieldMask != null)) {
                this.SiteName = fieldMask.SiteName;
                this.ListName = fieldMask.ListName;
                this.TextColor = fieldMask.TextColor;
            }
        }
        #endregion

        protected override void OnInit(EventArgs e) {
            this.ddlSiteName.SelectedIndexChanged += new EventHandler(this.ddlSiteName_SelectedIndexChanged);
        }
        
        private void ddlSiteName_SelectedIndexChanged(object sender, EventArgs e) {
            DropDownList ddl = ((DropDownList)(sender));
            // The dropdown value is a web id; new Guid throws if the value is not in GUID form.
            Guid siteWebId = new Guid(ddl.SelectedValue);
            this.BindListName(siteWebId);
        }
        
        protected override void OnLoad(EventArgs e) {
            if (this.IsNew) {
                this.BindSiteName();
                // The lists are bound right after the webs, for whichever web BindSiteName
                // selected.
                this.BindListName(new Guid(this.ddlSiteName.SelectedValue));
                this.tbxTextColor.Text = this.TextColor;
            }
        }
        
        /// <summary>
        /// On the current web, the current list is offered only as '[Current List]' with its title
        /// as the value; the loop skips it along with hidden lists. The saved ListName is selected
        /// first, and otherwise, on the current web, the current list.
        /// </summary>
        private void BindListName(Guid siteWebid) {
            this.ddlListName.Items.Clear();
            // The ids and title are read from the context before elevation; the elevated code
            // opens its own SPSite and SPWeb from these ids.
            Guid siteID = SPContext.Current.Site.ID;
            Guid currentListId = SPContext.Current.List.ID;
            Guid currentWebId = SPContext.Current.Web.ID;
            string selectedListName = SPContext.Current.List.Title;
            if (siteWebid.Equals(currentWebId)) {
                this.ddlListName.Items.Add(new ListItem("[Current List]", selectedListName));
            }
            SPSecurity.RunWithElevatedPrivileges(delegate () {
                using (SPSite site = new SPSite(siteID)) {
                    using (SPWeb itemWeb = site.OpenWeb(siteWebid)) {
                        foreach (SPList lst in itemWeb.Lists) {
                            if (!(lst.ID.Equals(currentListId) || lst.Hidden)) {
                                this.ddlListName.Items.Add(new ListItem(lst.Title, lst.Title));
                            }
                        }
                        // Item values are list titles, so the saved ListName is matched by title.
                        ListItem item = this.ddlListName.Items.FindByValue(this.ListName);
                        if ((item == null) && currentWebId.Equals(itemWeb.ID)) {
                            item = this.ddlListName.Items.FindByValue(selectedListName);
                        }
                        if ((item != null)) {
                            this.ddlListName.ClearSelection();
                            item.Selected = true;
                        }
                    }
                }
            });
        }
        
        /// <summary>
        /// The current web is listed first as '[Current Site]' and skipped in the loop, so it
        /// appears only once. Every other web in the collection follows, shown by title with its id
        /// as the value. If the saved SiteName is not found, the current web is selected.
        /// </summary>
        private void BindSiteName() {
            this.ddlSiteName.Items.Clear();
            Guid siteID = SPContext.Current.Site.ID;
            Guid currentWebId = SPContext.Current.Web.ID;
            this.ddlSiteName.Items.Add(new ListItem("[Current Site]", currentWebId.ToString()));
            SPSecurity.RunWithElevatedPrivileges(delegate () {
                using (SPSite site = new SPSite(siteID)) {
                    for (int i = 0; (i < site.AllWebs.Count); i++) {
                        // Each SPWeb opened from AllWebs by index is disposed once its id and
                        // title have been read.
                        using (SPWeb itemWeb = site.AllWebs[i]) {
                            Guid itemWebId = itemWeb.ID;
                            if (!itemWebId.Equals(currentWebId)) {
                                this.ddlSiteName.Items.Add(new ListItem(itemWeb.Title, itemWeb.ID.ToString()));
                            }
                        }
                    }
                    ListItem item = this.ddlSiteName.Items.FindByValue(this.SiteName);
                    if ((item == null)) {
                        item = this.ddlSiteName.Items.FindByValue(currentWebId.ToString());
                    }
                    if ((item != null)) {
                        this.ddlSiteName.ClearSelection();
                        item.Selected = true;
                    }
                }
            });
        }
        
        public override MaskDescriptor GetMaskValue() {
            var mask = new MaskDescriptor(FieldEditorTypeEnum.ListName);
            // SiteName gets the selected web's id, and ListName gets the selected list's title,
            // which for '[Current List]' is the current list's title.
            mask.SiteName = this.ddlSiteName.SelectedValue;
            mask.ListName = this.ddlListName.SelectedValue;
            mask.TextColor = this.tbxTextColor.Text;
            return mask;
        }
    }
}
