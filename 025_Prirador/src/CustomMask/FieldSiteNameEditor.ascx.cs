/*
 * Edits a site-name mask field. On a new editor, OnLoad lists the current web as "[Current Site]"
 * and every other web of the site collection by title, preselects the stored SiteName or else the
 * current web, and fills the color box. The item values are web titles, so SiteName holds a title.
 * GetMaskValue returns the selected title and the color text.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;

    public class FieldSiteNameEditor : FieldEditorBase
    {
        private string _siteName = string.Empty;
        private string _textColor = "#000000";
        protected Label lblSiteName;
        protected DropDownList ddlSiteName;
        protected Label lblTextColor;
        protected TextBox tbxTextColor;

        public string SiteName { get { return _siteName; } set { _siteName = value; } }
        public string TextColor { get { return _textColor; } set { _textColor = value; } }

        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                this.SiteName = fieldMask.SiteName;
                this.TextColor = fieldMask.TextColor;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            if(base.IsNew)
            { 
                // Values from the context are read before elevating, because the elevated block
                // opens a new SPSite from the ID.
                Guid siteId = SPContext.Current.Site.ID;
                String currentSiteTitle = SPContext.Current.Web.Title;
                ddlSiteName.Items.Add(
                    new ListItem("[Current Site]", currentSiteTitle));

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(siteId))
                    {
                        // Each SPWeb object from the AllWebs enumeration is disposed after use.
                        foreach (SPWeb web in site.AllWebs)
                        {
                            using (web)
                            {
                                // Webs are compared by title, so any other web that shares the
                                // current web's title is left out as well.
                                if (!web.Title.Equals(currentSiteTitle))
                                {
                                    this.ddlSiteName.Items.Add(
                                        new ListItem(web.Title, web.Title));
                                }
                            }
                        }
                    }
                });

                // With no match, the current web's title is tried, which finds the first item
                // since that item uses the same title as its value.
                ListItem item = ddlSiteName.Items.FindByValue(SiteName);
                if (item == null)
                {
                    item = ddlSiteName.Items.FindByValue(SPContext.Current.Web.Title);
                }
                if (item != null)
                {
                    ddlSiteName.ClearSelection();
                    item.Selected = true;
                }

                tbxTextColor.Text = TextColor;
            }
        }

        public override MaskDescriptor GetMaskValue()
        {
            var maskDescriptor = new MaskDescriptor(FieldEditorTypeEnum.SiteName);

            maskDescriptor.SiteName = ddlSiteName.SelectedValue;
            maskDescriptor.TextColor = tbxTextColor.Text;

            return maskDescriptor;
        }
    }
}
