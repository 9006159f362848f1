using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// "Change folder" (written from MainPage's use): a child window, in its plainest form, where the user types the
    /// target folder's path in the library; OK sets SourceFolderUrl.
    /// </summary>
    public class FolderBrowserWindow : ChildWindow
    {
        private readonly string siteUrl;
        private readonly TextBox folderPath = new TextBox();

        public FolderBrowserWindow(string siteUrl, string listId, string sourceFolderUrl)
        {
            this.siteUrl = siteUrl;
            ListId = listId;
            SourceFolderUrl = sourceFolderUrl;
            Title = FileUploader.Resources.FolderBrowserWindow_Title;
            folderPath.Text = GetFolderDisplayPath(siteUrl, sourceFolderUrl);
            var ok = new Button { Content = "OK", Width = 75 };
            var cancel = new Button { Content = "Cancel", Width = 75 };
            ok.Click += delegate { SourceFolderUrl = siteUrl.TrimEnd('/') + "/" + folderPath.Text.Trim('/'); DialogResult = true; Close(); };
            cancel.Click += delegate { DialogResult = false; Close(); };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = FileUploader.Resources.FolderBrowserWindow_selectedPathLabel_Text });
            panel.Children.Add(folderPath);
            panel.Children.Add(buttons);
            Content = panel;
        }

        public string ListId { get; private set; }

        public string SourceFolderUrl { get; private set; }

        /// <summary>A folder's path as shown to the user: relative to the site and decoded ("Shared Documents/2013").</summary>
        public static string GetFolderDisplayPath(string siteUrl, string folderUrl)
        {
            string path = Uri.UnescapeDataString(folderUrl ?? string.Empty);
            string site = Uri.UnescapeDataString(siteUrl ?? string.Empty).TrimEnd('/');
            if (site.Length > 0 && path.StartsWith(site, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(site.Length);
            }
            return path.Trim('/');
        }
    }
}
