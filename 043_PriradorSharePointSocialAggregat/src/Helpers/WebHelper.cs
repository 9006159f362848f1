/*
 * Small helpers for web part pages: selecting list control items by value, building paths into the
 * layouts folder, and reading files from the product's layouts subfolder. All of them depend on
 * the current HTTP request and SharePoint web. The file reader and the URL builder swallow
 * failures and return null, so callers must test for it.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Web;
using System.IO;
using System.Text;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.SocialAggregator.Helpers
{
    public class WebHelper
    {
        /// <summary>
        /// Clears the current choice, then picks the item whose value equals val.ToString(). A null
        /// or unmatched value leaves nothing explicitly selected.
        /// </summary>
        public static void SelectListItem(DropDownList list, object val)
        {
            if (list.Items.Count == 0)
            {
                return;
            }

            ListItem selected = list.SelectedItem;
            if (selected != null)
            {
                selected.Selected = false;
            }

            if (val != null)
            {
                selected = list.Items.FindByValue(val.ToString());

                if (selected != null)
                {
                    selected.Selected = true;
                }
            }
        }

        /// <summary>
        /// Same as the drop-down version but without the empty-list check, since SelectedItem is
        /// null on an empty list anyway.
        /// </summary>
        public static void SelectListItem(RadioButtonList list, object val)
        {
            ListItem selected = list.SelectedItem;
            if (selected != null)
            {
                selected.Selected = false;
            }

            if (val != null)
            {
                selected = list.Items.FindByValue(val.ToString());

                if (selected != null)
                {
                    selected.Selected = true;
                }
            }
        }

        /// <summary>
        /// Multi-select variant: with clearSelection false, the matching item is added to whatever
        /// is already selected.
        /// </summary>
        public static void SelectListItem(ListBox list, object val, bool clearSelection)
        {
            if (list.Items.Count == 0)
            {
                return;
            }

            if (clearSelection)
            {
                foreach (ListItem item in list.Items)
                {
                    if (item.Selected)
                    {
                        item.Selected = false;
                    }
                }
            }

            if (val != null)
            {
                ListItem selected = list.Items.FindByValue(val.ToString());

                if (selected != null)
                {
                    selected.Selected = true;
                }
            }
        }

        public static string MakeLayoutsServerRelative(string relativePath)
        {
            try
            {
                // Appends the path to the web's absolute URL. Outside a request CurrentWeb throws,
                // and null is returned.
                return (CurrentWeb().Url + "/_layouts/" + relativePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the file's text read as UTF-8. It returns an empty string when the file does not
        /// exist and null when mapping or reading fails. Each step is logged to ULS, so the log
        /// shows where it stopped.
        /// </summary>
        public static string GetLayoutFileAsString(string relativePath)
        {
            try
            {
                string fileContent = string.Empty;

                UlsLogger.WriteUlsLog("Try get file: " + relativePath);
                string fullPath = HttpContext.Current.Server.MapPath(string.Format("/_layouts/Prirador.SocialAggregator/{0}", relativePath));
                UlsLogger.WriteUlsLog("MapPath Ok: " + relativePath);

                if (File.Exists(fullPath))
                {
                    using (FileStream fs = File.OpenRead(fullPath))
                    {
                        StreamReader sr = new StreamReader(fs, Encoding.UTF8);
                        fileContent = sr.ReadToEnd();
                    }
                }

                UlsLogger.WriteUlsLog("File Ok: " + relativePath);
                return fileContent;
            }
            catch
            {
                UlsLogger.WriteUlsLog("File Catch: " + relativePath);
                return null;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException rather than returning null when there is no current
        /// request.
        /// </summary>
        public static SPWeb CurrentWeb()
        {
            var ctx = HttpContext.Current;

            if (ctx == null)
                throw new InvalidOperationException();

            return SPControl.GetContextWeb(ctx);
        }
    }
}
