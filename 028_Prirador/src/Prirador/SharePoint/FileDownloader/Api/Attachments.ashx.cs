/*
 * HTTP handler that looks up one attachment on a list item and answers with JSON holding the
 * attachment's absolute URL and size. It reads the list id, item id and attachment name from the
 * query string and rejects the request when any is missing. It then scans the item's attachment
 * names, and for the first case-insensitive match it resolves the file to get its length. If
 * nothing matches, it throws FileNotFoundException.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Web;
using System.Web.Services.Protocols;
using Prirador.SharePoint.FileDownloader.HttpHandler;
using Prirador.SharePoint.FileDownloader.Model;

namespace Prirador.SharePoint.FileDownloader.Api
{
    /// <summary>
    /// Summary description for Attachments
    /// </summary>
    public class Attachments : BaseHttpHandler
    {
        protected override void ProcessRequestInternal()
        {
            #region Get parameres

            var listIdString = Request.QueryString["listID"];
            var itemIdString = Request.QueryString["id"];
            var attachmentName = Request.QueryString["name"];

            var itemId = 0;
            // TryParse leaves itemId at 0 for missing or non-numeric text, so "abc" and "0" both
            // fail the check below with ArgumentNullException.
            int.TryParse(itemIdString, out itemId);
            if (string.IsNullOrEmpty(listIdString))
                throw new ArgumentNullException("listId");
            if (itemId == 0)
                throw new ArgumentNullException("itemId");
            if (string.IsNullOrEmpty(attachmentName))
                throw new ArgumentNullException("attachmentName");
            #endregion

            // new Guid throws FormatException when listID is not a GUID, before any item lookup
            // happens.
            var listItem = Web.Lists[new Guid(listIdString)].GetItemById(itemId);
            var attachments = listItem.Attachments;
            var attachInfo = new AttachInfo();
            var isExist = false;
            foreach (var file in attachments)
            {
                // The comparison ignores case, so a request for "REPORT.PDF" matches a stored
                // "report.pdf".
                if (((string)file).ToLower() == attachmentName.ToLower())
                {
                    // The URL uses the name as requested, not the stored spelling, so with a case
                    // mismatch it carries the request's casing.
                    attachInfo.Url = listItem.Attachments.UrlPrefix + attachmentName;
                    var spFile = Web.GetFile(attachInfo.Url);
                    attachInfo.Size = spFile.Length;
                    var hostUrl = Web.Site.Url;
                    // A URL that does not already start with the site URL is made absolute with
                    // MakeFullUrl, so the client always receives a full address.
                    bool hostNameContainsUrl = attachInfo.Url.StartsWith(hostUrl);
                    if (!hostNameContainsUrl)
                    {
                        attachInfo.Url = Web.Site.MakeFullUrl(attachInfo.Url);
                    }
                    isExist = true;
                    break;
                }
            }
            if (!isExist) throw new FileNotFoundException("attachment not found");
            ResponseJson(attachInfo.ToJson());
        }
    }
}
