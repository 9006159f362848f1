/*
 * Streams a user's directory photo as a JPEG for the configuration web parts. OnPreRender reads
 * five query-string values and uses them to find the web part on the given page through a limited
 * web part manager. It then asks that web part for a DirectorySearcher and looks up the account by
 * sAMAccountName, with the name escaped for the LDAP filter. The named attribute's bytes are
 * decoded and written to the response, and lookup or decoding errors are traced and leave the body
 * empty.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.IO;
using Microsoft.SharePoint.Administration;
using System.DirectoryServices;
using System.Text;

namespace Prirador.SharePoint.ADConfigFeature
{
    [CLSCompliant(false)]
    public class ADImage : LayoutsPageBase
    {
        /// <summary>
        /// Each accessor turns a missing query-string key into an empty string, so OnPreRender can
        /// test them all with IsNullOrEmpty; purl is the URL of the page that hosts the web part.
        /// </summary>
        internal string PageUrl
        {
            get
            {
                if (Request["purl"] != null)
                    return Request["purl"];
                else
                    return string.Empty;
            }
        }
        internal string WebPartId
        {
            get
            {
                if (Request["wpid"] != null)
                    return Request["wpid"];
                else
                    return string.Empty;
            }
        }
        internal string PropertyName
        {
            get
            {
                if (Request["pn"] != null)
                    return Request["pn"];
                else
                    return string.Empty;
            }
        }
        internal string AccountName
        {
            get
            {
                if (Request["cus"] != null)
                    return Request["cus"];
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Selects which web part class to look for: "us" for ADConfigWebPart and "ss" for
        /// AdWebPart; any other value finds neither and yields an empty response.
        /// </summary>
        internal string WebPartType
        {
            get
            {
                if (Request["wpt"] != null)
                    return Request["wpt"];
                else
                    return string.Empty;
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            // Clearing drops any buffered page markup so the body carries only image bytes; when a
            // required parameter is missing, nothing is written and the flushed response is empty.
            Response.Clear();
            if (string.IsNullOrEmpty(PageUrl) == false && string.IsNullOrEmpty(WebPartId) == false && string.IsNullOrEmpty(PropertyName) == false && string.IsNullOrEmpty(AccountName) == false)
            {
                ADConfigWebPart adconfigwebpart = null;
                AdWebPart adsswebpart = null;

                // User scope is tried first so a user's personalized copy of the web part is used
                // before the shared one.
                SPLimitedWebPartManager wpm = SPContext.Current.Web.GetLimitedWebPartManager(PageUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope.User);
                if (wpm != null)
                {
                    #region find user customization webpart
                    switch (WebPartType)
                    {
                        case "us":
                            // new Guid throws FormatException when wpid is not a GUID, and this
                            // call sits outside any try block.
                            adconfigwebpart = wpm.WebParts[new Guid(WebPartId)] as ADConfigWebPart;
                            break;
                        case "ss":
                            adsswebpart = wpm.WebParts[new Guid(WebPartId)] as AdWebPart;
                            break;
                        default:
                            break;
                    }
                    #endregion find user customization webpart
                }
                #region if still not found, try with shared scope
                // The retry depends only on adconfigwebpart, so for type "ss" the shared-scope
                // lookup always runs and its result replaces the user-scope one.
                if (wpm == null || (adconfigwebpart == null))
                {
                    if (wpm != null)
                    {
                        try
                        {
                            wpm.Web.Dispose();
                        }
                        catch { }
                    }
                    wpm = SPContext.Current.Web.GetLimitedWebPartManager(PageUrl, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
                    switch (WebPartType)
                    {
                        case "us":
                            adconfigwebpart = wpm.WebParts[new Guid(WebPartId)] as ADConfigWebPart;
                            break;
                        case "ss":
                            adsswebpart = wpm.WebParts[new Guid(WebPartId)] as AdWebPart;
                            break;
                        default:
                            break;
                    }
                }
                #endregion if still not found, try with shared scope

                if ((adconfigwebpart != null))
                {
                    // The filter matches only person user objects with exactly this account name;
                    // escaping keeps characters such as * or ( in cus from changing the filter's
                    // structure.
                    DirectorySearcher searcher = adconfigwebpart.CreateDirectorySearcher("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(AccountName) + "))");
                    if (searcher != null)
                    {
                        try
                        {
                            // FindOne returns null when no account matches, and the resulting
                            // NullReferenceException lands in the catch below, so an unknown
                            // account gives an empty response.
                            DirectoryEntry item = searcher.FindOne().GetDirectoryEntry();
                            if (item.Properties.Contains(PropertyName))
                            {
                                // The value is cast to a byte array and decoded by System.Drawing,
                                // so a non-binary attribute or unreadable image data throws into
                                // the catch; whatever format is stored is re-encoded as JPEG.
                                System.Drawing.Image image =
                                    System.Drawing.Image.FromStream(
                                      new MemoryStream(
                                        (byte[])item.Properties[PropertyName].Value));
                                Response.ContentType = "image/jpeg";
                                image.Save(Response.OutputStream,
                                    System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceHelper.TraceMessage("JORDAN ADWP: " + ex.ToString());
                        }
                    }

                }
                // Same lookup as above, but the searcher comes from AdWebPart.CreateSearcher; for
                // a given type only one of the two web part variables can be set.
                if ((adsswebpart != null))
                {
                    DirectorySearcher searcher = adsswebpart.CreateSearcher("(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(AccountName) + "))");
                    if (searcher != null)
                    {
                        try
                        {
                            DirectoryEntry item = searcher.FindOne().GetDirectoryEntry();
                            if (item.Properties.Contains(PropertyName))
                            {
                                System.Drawing.Image image =
                                    System.Drawing.Image.FromStream(
                                      new MemoryStream(
                                        (byte[])item.Properties[PropertyName].Value));
                                Response.ContentType = "image/jpeg";
                                image.Save(Response.OutputStream,
                                    System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceHelper.TraceMessage("JORDAN ADSSWP: " + ex.ToString());
                        }
                    }

                }
                try
                {
                    // wpm is not null here: if the user-scope manager was null, the shared-scope
                    // branch replaced it, and a null shared manager would already have thrown on
                    // WebParts.
                    wpm.Web.Dispose();
                }
                catch { }
            }
            Response.Flush();
        }
        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and their
        /// two-digit hex code; for example smith(x)* becomes smith\28x\29\2a.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
        /// <summary>
        /// Checks each control's own ID, then FindControl within it, then recurses into its
        /// children, storing the recursive result before moving on to the next sibling.
        /// </summary>
        private Control FindControlById(System.Web.UI.ControlCollection controls, string id)
        {
            Control result = null;
            if (controls != null && controls.Count > 0)
            {
                foreach (Control control in controls)
                {
                    if (control.ID == id)
                    {
                        result = control;
                        break;
                    }
                    Control found = control.FindControl(id);
                    if (found != null)
                    {
                        result = found;
                        break;
                    }
                    result = FindControlById(control.Controls, id);

                }
            }
            return result;
        }
        /// <summary>
        /// Same walk as FindControlById, stopping at the first control at the current level that is
        /// a WebPartControl.
        /// </summary>
        private Control FindWebPartControl(System.Web.UI.ControlCollection controls)
        {
            Control result = null;
            if (controls != null && controls.Count > 0)
            {
                foreach (Control control in controls)
                {
                    if (control is WebPartControl)
                    {
                        result = control;
                        break;
                    }
                    result = FindWebPartControl(control.Controls);
                }
            }
            return result;
        }
    }
}
