/*
 * Helpers for web controls and layouts files. The SelectListItem overloads clear the current
 * selection and select the item whose value equals val.ToString(). The path helpers build a
 * _layouts/15 URL under the current web, read a text file from the uploader's layouts folder, and
 * get the context web from the current HTTP context.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// Helper class for WebControl interactions
    /// </summary>
    internal class WebHelper
    {
        public static void SelectListItem(DropDownList list, object val)
        {
            // An empty dropdown is left untouched. Otherwise the old selection is cleared first,
            // so at most one item ends up selected, and a null or unmatched value leaves nothing
            // selected.
            if (list.Items.Count == 0)
            {
                return;
            }

            ListItem item = list.SelectedItem;
            if (item != null)
            {
                item.Selected = false;
            }

            if (val != null)
            {
                item = list.Items.FindByValue(val.ToString());
                if (item != null)
                {
                    item.Selected = true;
                }
            }
        }

        public static void SelectListItem(RadioButtonList list, object val)
        {
            // There is no empty-list check here; with no items SelectedItem is null and nothing
            // changes.
            ListItem item = list.SelectedItem;
            if (item != null)
            {
                item.Selected = false;
            }

            if (val != null)
            {
                item = list.Items.FindByValue(val.ToString());
                if (item != null)
                {
                    item.Selected = true;
                }
            }
        }

        public static void SelectListItem(ListBox list, object val, bool clearSelection)
        {
            if (list.Items.Count == 0)
            {
                return;
            }

            // For a multi-select ListBox, passing false for clearSelection adds the match to the
            // existing selection instead of replacing it.
            if (clearSelection)
            {
                foreach (ListItem li in list.Items)
                {
                    if (li.Selected)
                    {
                        li.Selected = false;
                    }
                }
            }

            if (val != null)
            {
                ListItem item = list.Items.FindByValue(val.ToString());
                if (item != null)
                {
                    item.Selected = true;
                }
            }
        }

        public static string MakeLayoutsServerRelative(string relativePath)
        {
            try
            {
                // Any failure, including a missing HTTP context in CurrentWeb, yields null instead
                // of a URL.
                return WebHelper.CurrentWeb().Url + "/_layouts/15/" + relativePath;
            }
            catch
            {
                return null;
            }
        }

        public static string GetLayoutFileAsString(string relativePath)
        {
            try
            {
                // Returns the file's UTF-8 text, an empty string when the file does not exist, and
                // null when mapping or reading fails, so callers can tell a missing file from an
                // unreadable one.
                var file = HttpContext.Current.Server.MapPath("/_layouts/15/Prirador.SharePoint.FileUploader/" + string.Format("{0}", relativePath));
                if (File.Exists(file))
                {
                    using (FileStream newFileStream = File.OpenRead(file))
                    {
                        StreamReader reader = new StreamReader(newFileStream, Encoding.UTF8);
                        return reader.ReadToEnd();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch
            {
                return null;
            }
        }

        public static SPWeb CurrentWeb()
        {
            HttpContext current = HttpContext.Current;
            if (current == null)
            {
                // Without an HTTP context there is no web to resolve, so this throws.
                throw new InvalidOperationException();
            }
            return SPControl.GetContextWeb(current);
        }
    }
}
