/*
 * Small ASP.NET and SharePoint helpers that select a list control's item by value, build layouts
 * URLs from the context web, and read a text file from the product's layouts folder, logging each
 * step through UlsLogger. CurrentWeb underpins the URL helper and requires a live HTTP request.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.IO;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SocialAggregator.Helpers
{
    public class WebHelper
    {
        public static void SelectListItem(DropDownList list, object val)
        {
            // The old selection is cleared first because a DropDownList allows only one selected
            // item. Matching is by Value using val.ToString(), and a null or unmatched value
            // leaves no item flagged as selected.
            if (list.Items.Count == 0) return;
            ListItem item = list.SelectedItem;
            if (item != null)
                item.Selected = false;
            if (val == null) return;
            item = list.Items.FindByValue(val.ToString());
            if (item != null)
                item.Selected = true;
        }

        public static void SelectListItem(RadioButtonList list, object val)
        {
            ListItem item = list.SelectedItem;
            if (item != null)
                item.Selected = false;
            if (val == null) return;
            item = list.Items.FindByValue(val.ToString());
            if (item != null)
                item.Selected = true;
        }

        public static void SelectListItem(ListBox list, object val, bool clearSelection)
        {
            if (list.Items.Count == 0) return;
            // When clearSelection is false, the match is added to the existing selection, which
            // suits a multi-select ListBox.
            if (clearSelection)
            {
                foreach (ListItem i in list.Items)
                    if (i.Selected) i.Selected = false;
            }
            if (val != null)
            {
                ListItem item = list.Items.FindByValue(val.ToString());
                if (item != null)
                    item.Selected = true;
            }
        }

        public static string MakeLayoutsServerRelative(string relativePath)
        {
            // Any failure yields null, including having no HTTP context in CurrentWeb. For a web
            // whose Url ends in /sites/a, "img/x.png" becomes .../sites/a/_layouts/15/img/x.png.
            try
            {
                return CurrentWeb().Url + "/_layouts/15/" + relativePath;
            }
            catch
            {
                return null;
            }
        }

        public static String GetLayoutFileAsString(string relativePath)
        {
            try
            {
                String text = String.Empty;
                UlsLogger.WriteEntry("Try get file: " + relativePath);

                String path = HttpContext.Current.Server.MapPath(String.Format("/_layouts/15/Prirador.SocialAggregator/{0}", relativePath));
                UlsLogger.WriteEntry("MapPath Ok: " + relativePath);

                // A missing file returns the empty string, while an exception during mapping or
                // reading returns null, so callers can tell the two cases apart.
                if (File.Exists(path))
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        StreamReader reader = new StreamReader(fs, Encoding.UTF8);
                        text = reader.ReadToEnd();
                    }
                }
                UlsLogger.WriteEntry("File Ok: " + relativePath);
                return text;

            }
            catch
            {
                UlsLogger.WriteEntry("File Catch: " + relativePath);
                return null;
            }
        }


        public static SPWeb CurrentWeb()
        {
            HttpContext context = HttpContext.Current;
            // Throwing here instead of returning null gives callers such as
            // MakeLayoutsServerRelative a single failure path to catch.
            if (context == null)
                throw new InvalidOperationException();
            return SPControl.GetContextWeb(context);
        }
    }
}
