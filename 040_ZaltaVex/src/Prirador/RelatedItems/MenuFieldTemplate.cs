/*
 * Renders a list item's column as a clickable link carrying attributes read by client-side scripts
 * (OnItem, OnLink, DispEx, EditLink2). DataBinding first picks the link text and target: the file
 * URL, a document set home page, or the display form, with a computed field over a URL field
 * overriding both. It then reads the item's permission mask from its XML. For library files it
 * emits a table with content type, permission, extension and context attributes; otherwise it
 * emits a div with a link. Both forms name the list's client context through
 * FieldTemplate.GetCtxId.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.RelatedItems.Services;
using Image = System.Web.UI.WebControls.Image;

namespace Prirador.RelatedItems
{
    internal class MenuFieldTemplate : FieldTemplate
    {
        private readonly string _dispFormUrl;

        public MenuFieldTemplate(ListItemType type, string dispFormUrl, string internalName)
            : base(type, internalName)
        {
            _dispFormUrl = dispFormUrl;
        }

        protected override Control GetControl()
        {
            return new Literal();
        }

        protected override void DataBinding()
        {
            string url, text;
            var litControl = (Literal)Control;
            var field = ListItem.Fields.GetFieldByInternalName(InternalName);
            if (ListItem[InternalName] == null)
            {
                // A null value still produces a link, labelled Name.
                text = "Name";
            }
            else text = ListItem[InternalName].ToString();
            if (ListItem.File != null)
            {
                // Files link to the current web's URL joined to the file's web-relative URL.
                url = SPContext.Current.Web.Url + "/" + ListItem.File.Url;
            }
            else if (ListItem.ContentType.Id.IsChildOf(IconFieldTemplate.DocSetCTID))
            {
                // Example: in web /sites/a with item URL Docs/Set1, RootFolder becomes
                // /sites/a/Docs/Set1. In the root web, whose path is "/", the empty prefix gives
                // /Docs/Set1 rather than a double slash.
                url = string.Format("{0}/Forms/{1}/docsethomepage.aspx?ID={2}&FolderCTID={3}&List={4}&RootFolder={5}/{6}",
                    ListItem.ParentList.RootFolder.ServerRelativeUrl,
                    ListItem.ContentType.Name,
                    ListItem.ID,
                    ListItem.ContentType.Id,
                    ListItem.ParentList.ID,
                    ListItem.Web.ServerRelativeUrl == "/" ? "" : ListItem.Web.ServerRelativeUrl,
                    ListItem.Url);
            }
            else
            {
                // The ID is appended directly, so _dispFormUrl must end where the ID value begins,
                // for example with ?ID=.
                url = _dispFormUrl + ListItem.ID;   
            }

            //calculated url field
            if (field is SPFieldComputed)
            {
                // A computed field whose first referenced field is a URL field takes both the link
                // and the text from its own value. A null value keeps the link and text set above.
                if (field.FieldReferences != null && field.FieldReferences.Length > 0)
                {
                    var refField = ListItem.Fields.GetFieldByInternalName(field.FieldReferences[0]);
                    if (refField is SPFieldUrl && ListItem[InternalName] != null)
                    {
                        var urlValue = new SPFieldUrlValue(ListItem[InternalName].ToString());
                        url = urlValue.Url;
                        text = urlValue.Description;
                    }
                }
            }
            // text becomes null when a computed URL value has no description; the literal is then
            // left empty.
            if (text != null)
            {
                var htmlText = SPHttpUtility.HtmlEncode(text);
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(ListItem.Xml);
                // The mask comes from the ows_PermMask attribute of the item's XML. It is emitted
                // as Perm, and for files it is also passed as the last DispEx argument.
                var permMask = xmlDoc.DocumentElement.GetAttribute("ows_PermMask");
                var folderUrl = ListItem.ParentList.RootFolder.ServerRelativeUrl;
                // The root folder path is emitted without its leading slash, for example
                // /sites/a/Docs becomes sites/a/Docs.
                if (folderUrl.StartsWith("/"))
                    folderUrl = folderUrl.Substring(1);
                string extension;
                if (ListItem.ParentList is SPDocumentLibrary && ListItem.File != null)
                {
                    // The extension is taken without its dot, so report.docx gives docx. The icon
                    // name and the two empty parts of the Icon attribute are fixed.
                    extension = Path.GetExtension(ListItem.File.Name);
                    if (extension.StartsWith(".")) extension = extension.Remove(0, 1);
                    var icon = "icdocset.gif";
                    // In this branch the href and Url attributes use the file's server-relative
                    // URL rather than the url chosen above. The method returns here without
                    // building the div.
                    litControl.Text =
                        string.Format(
                            "<table Id=\"{4}\" class=\"ms-unselectedtitle\" onmouseover=\"OnItem(this)\" cellSpacing=\"0\" height=\"100%\" SUrl=\"\" UIS=\"512\" CId=\"{0}\" CType=\"{1}\" MS=\"0\" CSrc=\"\" HCD=\"\" COUId=\"\" OType=\"0\" Icon=\"{9}|{10}|{11}\" Ext=\"{8}\" Type=\"\" Perm=\"{5}\" DRef=\"" +
                            SPHttpUtility.HtmlEncode(folderUrl) +
                            "\" Url=\"{6}\" CTXName=\"ctx{7}\">\r\n<TBODY>\r\n<TR>\r\n<TD class=ms-vb width=\"100%\"><A onfocus=\"OnLink(this)\" onclick=\"return DispEx(this,event,'TRUE','FALSE','FALSE','SharePoint.OpenDocuments.3','0','SharePoint.OpenDocuments','','','','1','0','0','{5}')\" href=\"{2}\">{3}<IMG class=ms-hidden border=0 alt=\"\" src=\"/_layouts/images/blank.gif\" width=1 height=1></A></TD>\r\n<TD><IMG style=\"VISIBILITY: hidden\" alt=Change src=\"/_layouts/images/menudark.gif\" width=13></TD></TR></TBODY></table>",
                            ListItem.ContentType.Id, SPHttpUtility.HtmlEncode(ListItem.ContentType.Name),
                            SPHttpUtility.HtmlEncode(ListItem.File.ServerRelativeUrl), htmlText, ListItem.ID, SPHttpUtility.HtmlEncode(permMask),
                            SPHttpUtility.HtmlEncode(ListItem.File.ServerRelativeUrl), GetCtxId(ListItem.ParentList), SPHttpUtility.HtmlEncode(extension),
                            icon, "", "");
                    return;
                }
                // Other items get a div keyed by item ID and field name. The link's EditLink2 call
                // receives the same number that follows ctx in ctxname.
                string clientID = GetCtxId(ListItem.ParentList);
                var sb = new StringBuilder();
                sb.AppendFormat("<div class=\"itx\" onmouseover=\"OnItem(this)\" id=\"{0}\" field=\"{1}\" ctxname=\"ctx{2}\" style=\"padding-right: 8px;\">",
                    ListItem.ID, InternalName, GetCtxId(ListItem.ParentList));
                sb.AppendFormat("<a class=\"ms-link\" onfocus=\"OnLink(this)\" href=\"{0}\" onclick=\"EditLink2(this, {1});return false;\" target=\"_self\">{2}</a>",
                    SPHttpUtility.HtmlEncode(url), clientID, htmlText);
                sb.Append("</div>");
                litControl.Text = sb.ToString();
            }
        }
    }
}
