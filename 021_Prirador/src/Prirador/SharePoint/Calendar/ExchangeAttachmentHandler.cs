/*
 * Sends one file attachment of an Exchange calendar appointment to the browser as a download. The
 * request's wpid and dsid parameters select a CalendarWebPart on the referring page and one of its
 * data source settings. An ExchangeHelper built from that setting supplies the service used to
 * bind the appointment named by appid. The attachment whose Id equals attid is then loaded and its
 * bytes are written to the response. Exchange errors are logged rather than thrown, and the web
 * part manager and its web are disposed at the end of every path that reached the lookup.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Web;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// HTTP handler that keeps no per-request fields; everything it needs comes from the query
    /// string, the referrer and the current SharePoint context.
    /// </summary>
    public class ExchangeAttachmentHandler : IHttpHandler
    {
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests, which works because
        /// ProcessRequest keeps all state in locals.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The referrer is required because its URL names the page whose web parts are
            // searched; without it nothing is written and the response stays empty.
            if (context != null && context.Request.UrlReferrer != null)
            {
                var wpid = Guid.Empty;
                // A missing wpid leaves Guid.Empty, but a malformed one makes the Guid constructor
                // throw here, outside the try block below, so it is not logged.
                if (context.Request["wpid"] != null)
                {
                    wpid = new Guid(context.Request["wpid"]);
                }
                var dataSourceId = Guid.Empty;
                if (context.Request["dsid"] != null)
                {
                    dataSourceId = new Guid(context.Request["dsid"]);
                }

                CalendarWebPart cwp = null;
                // User scope is tried first so that a personalized copy of the web part wins; the
                // shared scope is used only when the user-scope manager or the web part is
                // missing.
                var wpManagerUser = SPContext.Current.Web.GetLimitedWebPartManager(context.Request.UrlReferrer.AbsoluteUri, PersonalizationScope.User);
                if (wpManagerUser != null)
                    cwp = wpManagerUser.WebParts[wpid] as CalendarWebPart;
                if (wpManagerUser == null || cwp == null)
                {
                    if (wpManagerUser != null)
                    {
                        // The first manager and its web are disposed before the variable is
                        // reused, since only the last assigned manager is disposed at the end.
                        wpManagerUser.Web.Dispose();
                        wpManagerUser.Dispose();
                    }
                    wpManagerUser = SPContext.Current.Web.GetLimitedWebPartManager(context.Request.UrlReferrer.AbsoluteUri, PersonalizationScope.Shared);
                    cwp = wpManagerUser.WebParts[wpid] as CalendarWebPart;
                }


                if (cwp != null && cwp.DataSourceConfig != null && cwp.DataSourceConfig.DataSources != null)
                {
                    DataSourceSetting exchangeCalendarDS = null;
                    // Linear search for the data source whose ID matches dsid; the first match
                    // wins and no match means nothing is written.
                    foreach (DataSourceSetting ds in cwp.DataSourceConfig.DataSources)
                    {
                        if (ds.ID == dataSourceId)
                        {
                            exchangeCalendarDS = ds;
                            break;
                        }
                    }

                    if (exchangeCalendarDS != null)
                    {
                        var helper = new ExchangeHelper(exchangeCalendarDS);
                        try
                        {
                            // Bind fetches the appointment by its Exchange item id, and Load then
                            // fills in its properties, including the attachment collection read
                            // below.
                            var app = Appointment.Bind(helper.Service, new ItemId(context.Request["appid"]));
                            app.Load();

                            if (app != null && app.HasAttachments)
                            {
                                Attachment attachment = null;
                                foreach (Attachment att in app.Attachments)
                                {
                                    // Attachment ids are compared as exact strings, so attid must
                                    // be passed through unchanged from the id the client received.
                                    if (att.Id == context.Request["attid"])
                                    {
                                        attachment = att;
                                        break;
                                    }
                                }
                                if (attachment != null)
                                {
                                    // Loading the attachment fetches its content from the server;
                                    // until then FileAttachment.Content is not filled in. Item
                                    // attachments are skipped by the type check below.
                                    attachment.Load();
                                    if (attachment is FileAttachment)
                                    {
                                        FileAttachment fileAttachment = (FileAttachment)attachment;
                                        if (fileAttachment.Content != null)
                                        {
                                            // Clearing first drops anything already buffered, so
                                            // the output holds only the attachment bytes, typed
                                            // with the MIME type Exchange reports.
                                            context.Response.Clear();
                                            context.Response.ContentType = fileAttachment.ContentType;
                                            context.Response.OutputStream.Write(fileAttachment.Content, 0, fileAttachment.Content.Length);
                                            context.Response.AddHeader("Content-Disposition", "attachment;filename=" + attachment.Name);
                                            context.Response.Flush();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("VCalendar: loading exchange attachments - " + ex.ToString());
                        }
                    }
                }

                // Final cleanup for whichever manager is current, together with the web it holds.
                if (wpManagerUser != null)
                {
                    wpManagerUser.Web.Dispose();
                    wpManagerUser.Dispose();
                }
            }
        }
    }
}
