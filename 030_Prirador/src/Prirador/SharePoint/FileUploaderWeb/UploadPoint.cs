using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Prirador.SharePoint.FileUploaderWeb.Helpers;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// UploadPoint.ashx (written from its caller, 029's ChunkFileUploadClient): each POST carries one chunk of a
    /// file (?source=folder/name&amp;uid=&amp;fl=file length&amp;ol=offset&amp;overwrite=&amp;id=item&amp;props=), kept in the temporary
    /// storage; the last chunk's body carries the metadata after the file's bytes. Then the file is written into
    /// the folder with that metadata (or attached to item id of a list), and a ZIP is unpacked when asked. The
    /// answer is "OK", or the error's text.
    /// </summary>
    public class UploadPoint : IHttpHandler
    {
        /// <summary>Minutes after which an upload that sent no chunk is dropped.</summary>
        private const int ExpiredUploadMinutes = 60;

        internal static readonly IFileTemporaryStorage Storage = new InMemoryFileTemporaryStorage();

        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            try
            {
                InMemoryFileTemporaryStorage.RemoveExpired(ExpiredUploadMinutes);
                var query = context.Request.QueryString;
                var chunk = new UploadChunk { Uid = new Guid(query["uid"]), FileLength = long.Parse(query["fl"]), Offset = long.Parse(query["ol"]) };
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                int length = (int)Math.Min(body.Length, chunk.FileLength - chunk.Offset);
                chunk.Data = new byte[length];
                Buffer.BlockCopy(body, 0, chunk.Data, 0, length);
                Storage.SaveChunk(chunk);
                if (Storage.IsFinalChunk(chunk))
                {
                    try
                    {
                        var meta = MetaInfoUtility.Parse(Encoding.UTF8.GetString(body, length, body.Length - length));
                        SaveFile(SPContext.Current.Web, query["source"], !string.Equals(query["overwrite"], "false", StringComparison.OrdinalIgnoreCase), query["id"], Storage.OpenRead(chunk.Uid), meta);
                    }
                    finally
                    {
                        Storage.Clear(chunk.Uid);
                    }
                }
                context.Response.Write("OK");
            }
            catch (Exception ex)
            {
                PriradorLog.WriteToLog(ex);
                context.Response.Write(ex.Message);
            }
        }

        /// <summary>Writes the uploaded file: an attachment of item id in a list, else a file of the folder.</summary>
        internal static void SaveFile(SPWeb web, string source, bool overwrite, string id, Stream content, Dictionary<string, string> meta)
        {
            int slash = source.LastIndexOf('/');
            string fileName = HttpUtility.UrlDecode(source.Substring(slash + 1));
            string folderUrl = WebRelative(web, Uri.UnescapeDataString(source.Substring(0, slash)));

            int itemId;
            SPList list = FindList(web, folderUrl);
            if (list != null && list.BaseType != SPBaseType.DocumentLibrary && int.TryParse(RecursiveEventUtility.GetID(id), out itemId) && itemId > 0)
            {
                var item = list.GetItemById(itemId);
                var data = new byte[content.Length];
                content.Read(data, 0, data.Length);
                item.Attachments.Add(fileName, data);
                item.Update();
                return;
            }

            SPFile file = web.GetFolder(folderUrl).Files.Add(fileName, content, overwrite);
            MetaInfoUtility.Apply(file.Item, meta);
            file.Item.Update();

            UnzipFieldValue unzip;
            string unzipText;
            if (meta.TryGetValue(UnzipFieldValue.FieldNameConst, out unzipText) && UnzipFieldValue.TryParse(unzipText, out unzip)
                && unzip.UnzipArchive && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && ZipUtility.IsValid())
            {
                ZipUtility.UnpackArchives(file, unzip.UnzipOverwrite, unzip.UnzipDeleteArchive, unzip.UnzipKeepDateTime, unzip.Password,
                    delegate(SPFile unpacked) { MetaInfoUtility.Apply(unpacked.Item, meta); });
            }
        }

        /// <summary>A folder URL (absolute, server-relative or web-relative) relative to the web.</summary>
        private static string WebRelative(SPWeb web, string url)
        {
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
                url = Uri.UnescapeDataString(absolute.AbsolutePath);
            }
            string webPath = web.ServerRelativeUrl.TrimEnd('/');
            if (webPath.Length > 0 && url.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(webPath.Length);
            }
            return url.Trim('/');
        }

        private static SPList FindList(SPWeb web, string folderUrl)
        {
            foreach (SPList list in web.Lists)
            {
                string root = list.RootFolder.Url;
                if (string.Equals(folderUrl, root, StringComparison.OrdinalIgnoreCase) || folderUrl.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return list;
                }
            }
            return null;
        }
    }
}
