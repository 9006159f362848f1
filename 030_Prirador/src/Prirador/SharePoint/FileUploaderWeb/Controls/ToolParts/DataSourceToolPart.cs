/*
 * Edits the upload part's target in the tool pane: site URL, list, folder, redirect, default
 * values and four switches. The controls are built once as fields, laid out in
 * CreateChildControls, filled from the web part in SyncChanges and copied back in ApplyChanges.
 * The list drop-down is rebuilt on every sync from the visible lists of the web at the part's site
 * URL, keyed by list ID, so ListName holds a GUID string. Both sync and apply call
 * EnsureChildControls first, so the controls are in the tree before values are set or read.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.FileUploaderWeb.Controls.ToolParts
{
    /// <summary>
    /// The web part's data source (written from FileUploaderWebPart, whose settings are not browsable otherwise):
    /// the site, its document library (or list, for attachments), the folder, the redirect and the default values.
    /// </summary>
    internal class DataSourceToolPart : EditorPart
    {
        /// <summary>Whether the tool pane shows the part open or collapsed (the web part sets it).</summary>
        public PartChromeState CollapseState { get; set; }

        /// <summary>
        /// The fixed IDs let labels point at their controls through AssociatedControlID and keep
        /// posted values matched across postbacks.
        /// </summary>
        private readonly TextBox siteName = new TextBox { ID = "siteName", Width = Unit.Percentage(100) };
        private readonly DropDownList listName = new DropDownList { ID = "listName", Width = Unit.Percentage(100) };
        private readonly TextBox folderPath = new TextBox { ID = "folderPath", Width = Unit.Percentage(100) };
        private readonly TextBox redirectUrl = new TextBox { ID = "redirectUrl", Width = Unit.Percentage(100) };
        private readonly TextBox defaultValues = new TextBox { ID = "defaultValues", TextMode = TextBoxMode.MultiLine, Rows = 4, Width = Unit.Percentage(100) };
        private readonly CheckBox uploadAttachment = new CheckBox { ID = "uploadAttachment", Text = "Upload as attachments" };
        private readonly CheckBox checkRequiredFields = new CheckBox { ID = "checkRequiredFields", Text = "Check required fields" };
        private readonly CheckBox overwrite = new CheckBox { ID = "overwrite", Text = "Overwrite existing files" };
        private readonly CheckBox allowChangeDestFolder = new CheckBox { ID = "allowChangeDestFolder", Text = "Allow to change the folder" };

        public DataSourceToolPart(string id, string title)
        {
            ID = id;
            Title = title;
        }

        private FileUploaderWebPart WebPart { get { return (FileUploaderWebPart)WebPartToEdit; } }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            AddRow("Site URL", siteName);
            AddRow("List", listName);
            AddRow("Folder path", folderPath);
            AddRow("Redirect URL", redirectUrl);
            AddRow("Default values (Field=Value, one a line)", defaultValues);
            foreach (var box in new[] { uploadAttachment, checkRequiredFields, overwrite, allowChangeDestFolder })
            {
                // Checkboxes carry their own Text, so they get no separate label.
                AddRow(null, box);
            }
        }

        private void AddRow(string label, WebControl control)
        {
            if (label != null)
            {
                // AssociatedControlID makes the label render as a label element bound to the
                // control.
                Controls.Add(new Label { Text = label, AssociatedControlID = control.ID });
            }
            Controls.Add(control);
            // A line break after each control puts every field on its own line.
            Controls.Add(new Literal { Text = "<br/>" });
        }

        /// <summary>Shows the web part's values; the lists are those of the site.</summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            var part = WebPart;
            siteName.Text = part.SiteName;
            listName.Items.Clear();
            // OpenWeb without an argument opens the web that the part's URL points to. The site
            // and web are disposed once the drop-down is filled.
            using (var site = new SPSite(part.SiteName))
            using (var web = site.OpenWeb())
            {
                foreach (SPList list in web.Lists)
                {
                    if (!list.Hidden)
                    {
                        // Each list shows its title and is valued by its ID.
                        listName.Items.Add(new ListItem(list.Title, list.ID.ToString()));
                    }
                }
            }
            // Selecting must follow the rebuild, because before it the drop-down has no items to
            // match.
            WebHelper.SelectListItem(listName, part.ListName);
            folderPath.Text = part.FolderPath;
            redirectUrl.Text = part.RedirectUrl;
            defaultValues.Text = part.DefaultValues;
            uploadAttachment.Checked = part.UploadAttachment;
            checkRequiredFields.Checked = part.CheckRequiredFields;
            overwrite.Checked = part.Overwrite;
            allowChangeDestFolder.Checked = part.AllowChangeDestFolder;
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            var part = WebPart;
            part.SiteName = siteName.Text;
            // Gives an empty string when the drop-down has no items.
            part.ListName = listName.SelectedValue;
            part.FolderPath = folderPath.Text;
            part.RedirectUrl = redirectUrl.Text;
            part.DefaultValues = defaultValues.Text;
            part.UploadAttachment = uploadAttachment.Checked;
            part.CheckRequiredFields = checkRequiredFields.Checked;
            part.Overwrite = overwrite.Checked;
            part.AllowChangeDestFolder = allowChangeDestFolder.Checked;
            // Returning true reports the apply as successful.
            return true;
        }
    }
}
