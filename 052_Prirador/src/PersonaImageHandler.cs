/*
 * Streams a user's picture as a download. The picture URL is looked up first through
 * UserProfileHelper and then in the site's user information list. The file is read through the
 * object model, and when that cannot be done it is downloaded over HTTP, but only from a URL the
 * farm recognizes. If no picture is found, an embedded default image is sent instead.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using Prirador.KanbanTaskManager.Helpers;

internal class PersonaImageHandler : ApiHandlerBase
{
    internal PersonaImageHandler(System.Web.HttpContext context) : base(context)
    {
    }

    protected override void ProcessRequest()
    {
        int _userId = 0;
        string _userid = GetParameter("UserID");
        string _userLogin = GetParameter("UserLogin");
        byte[] bytes = null;

        // UserID -1 skips every lookup and yields the default picture; a non-numeric id is passed
        // on as 0 together with UserLogin.
        if (_userid != "-1")
        {
            if (Int32.TryParse(_userid, out _userId))
            {
                bytes = GetPersonalPictureFromUser(_userId, _userLogin);
            }
            else
            {
                bytes = GetPersonalPictureFromUser(0, _userLogin);
            }
        }

        // Any path that ends without bytes, such as a missing picture URL, a non-farm fallback URL
        // or a null file stream, falls back to the default image.
        if (bytes == null)
            bytes = GetDefaultPersonPicture();

        // The response is sent as a generic binary attachment named persona.png, whatever format
        // the bytes really have.
        Context.Response.ContentType = "application/octet-stream";
        Context.Response.AddHeader("content-disposition", "attachment;filename=persona.png");

        Context.Response.AddHeader("X-Content-Type-Options", "");
        Context.Response.BinaryWrite(bytes);
    }

    private byte[] GetPersonalPictureFromUser(int uId, string userLogin)
    {
        // Records the id, the login and the lookup path taken; this text only becomes visible when
        // the file is missing and it is drawn into the placeholder image.
        string debugMessage = string.Format("{0}, {1}", uId, userLogin);

        string pictureFilePath = UserProfileHelper.GetPictureUrl(Web, uId, userLogin);
        if (string.IsNullOrEmpty(pictureFilePath))
        {
            debugMessage += ", went to UserInfoList";

            pictureFilePath = GetPersonalPictureFromUserInfoList(uId);
        }
        if (string.IsNullOrEmpty(pictureFilePath))
        {
            return null;
        }
        return GetFileFromSharePoint(pictureFilePath, debugMessage);
    }

    private string GetPersonalPictureFromUserInfoList(int uId)
    {
        object pictureField;
        try
        {
            // A user id with no item in the list makes GetItemById throw ArgumentException, which
            // is traced and treated as having no picture.
            pictureField = Web.SiteUserInfoList.GetItemById(uId)["Picture"];
        }
        catch (ArgumentException ex)
        {
            TraceProvider.WriteTrace(ex);
            return null;
        }

        // The Picture field holds text of the form "url, description", so the part before the
        // first comma is taken as the URL.
        return pictureField != null ? pictureField.ToString().Split(',').First() : null;
    }

    private byte[] GetFileFromSharePoint(string url, string debugMessage = "")
    {
        return GetFileFromSharePoint2016(url, debugMessage);
    }

    private byte[] GetFileFromSharePoint2016(string url, string debugMessage = "")
    {
        byte[] buffer = null;

        // Spaces are encoded first, so SPSite and the later WebClient fallback both receive the
        // same URL.
        url = url.Replace(" ", "%20");
        SPSite site;
        try
        {
            site = new SPSite(url);
        }
        catch (Exception ex)
        {
            // A URL that does not open as a site collection is traced and goes straight to the
            // HTTP fallback.
            TraceProvider.WriteTrace(ex);
            return GetFileFromSharePoint2010(url);
        }
        using (site)
        {
            using (SPWeb web = site.OpenWeb())
            {
                try
                {
                    SPFile spFile = web.GetFile(url);
                    Stream stream;
                    // An existing file is copied whole into memory; a null stream leaves buffer
                    // null, and the caller then uses the default picture.
                    if (spFile.Exists)
                    {
                        stream = spFile.OpenBinaryStream();
                        using (MemoryStream ms = new MemoryStream())
                        {
                            if (stream != null)
                            {
                                stream.CopyTo(ms);
                                buffer = ms.ToArray();
                            }
                        }
                    }
                    else
                    {
                        // A missing file yields a 200 by 200 white bitmap with the URL and the
                        // debug message drawn in red, encoded as BMP.
                        Bitmap bitmap = new Bitmap(200, 200, PixelFormat.Format32bppRgb);
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            string message = url + "\r\n" + debugMessage;
                            g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.White), new System.Drawing.Rectangle(0, 0, 200, 200));
                            g.DrawString(message, new System.Drawing.Font("Arial", 9f), new System.Drawing.SolidBrush(System.Drawing.Color.Red), (System.Drawing.RectangleF)(new System.Drawing.Rectangle(0, 0, 200, 200)));
                        }
                        using (MemoryStream ms = new MemoryStream())
                        {
                            bitmap.Save(ms, ImageFormat.Bmp);
                            buffer = ms.ToArray();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening the web or reading the file is traced and retried
                    // through the HTTP path.
                    TraceProvider.WriteTrace(ex);
                    buffer = GetFileFromSharePoint2010(url);
                }
            }
        }
        return buffer;
    }

    private byte[] GetFileFromSharePoint2010(string url)
    {
        byte[] buffer = null;
        // Downloads only from absolute http or https URLs that map to the farm; anything else
        // returns null without making a request.
        if (!IsFarmUrl(url))
        {
            return null;
        }
        using (System.Net.WebClient wc = new System.Net.WebClient())
        {
            // The request carries the credentials of the identity the code runs under.
            wc.UseDefaultCredentials = true;
            buffer = wc.DownloadData(url);
        }
        return buffer;
    }

    private static bool IsFarmUrl(string url)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        // SPAlternateUrl.Lookup returns null for a URL that matches none of the farm's alternate
        // access mappings.
        return SPAlternateUrl.Lookup(uri) != null;
    }

    private byte[] GetDefaultPersonPicture()
    {
        // The embedded constant is decoded anew on every call, so each response gets its own
        // array.
        return Convert.FromBase64String(DEFAULT_PERSON_IMAGE_BASE64);
    }

    private const string DEFAULT_PERSON_IMAGE_BASE64 = "/9j/4AAQSkZJRgABAQEAYABgAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCABIAEgDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwDsyfp0Hakz9PyoPX8BSUALn6flRn6flSV0uleGhLEs98WAblYgcce9AHN5+n5UZ+n5V3T+HtMdNottvurHNc1rGiSaafNRjJbk43Hqp96AMrP0/KjP0/KkooAXP0/KikooAU9fwFJSnr+ApKANHQ7VbvVoUcZRcuR64/8Ar13tcR4alWPWUDHG9GUfXr/Su3oAKiuIEubeSCQZV1walooA8zkQxSvG3VGKn8KbU124lvJ5F6NIxH51DQAUUUUAKev4CkpT1/AVe0rS5NUuCitsjTl3x09vrQBSjkaGVJEba6HKn0Nd5perQ6lACGCzAfPGTyPp7Ultomn2yYW3V27tJ8xNZ2peGwz+fpzeVIOfLzgfge1AHRVha9rMdtbvawOGuHGDj+Af41jm18QP+6b7SR05k4/OtHTPDIjYTX5Dt1EQOR+J70AcrRXfXOiafdJhrdUPZoxtIrkdW0qTS5wpO+J/uPj9D70AZ9FFFACnr+ArtvDcAh0eNsfNKS5/PH9K4lv6V6FpieXpdqnpEv8AKgC3RRRQAUUUUAFZXiKATaNMcfNHhx+FatVtRXfptyvrE38qAPOqKBRQApG4geuBXpUS7IY19FAoooAfRRRQAUUUUAFRzrut5V9UI/SiigDzUUUUUAf/2Q==";
}
