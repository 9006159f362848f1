/*
 * Code-behind for the page that edits an Exchange appointment shown in a calendar web part. It
 * finds the calendar's data source from query string values by loading the web part from the page
 * it sits on. It applies that web part's localization and keeps it in view state for postbacks.
 * The page data-binds during init and takes its master page from the current web. The heading text
 * depends on the appointment held by the edit control.
 */
using Prirador.SharePoint.Calendar;
using Microsoft.SharePoint;
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.Forms
{
    public class ExchangeEditForm : System.Web.UI.Page
    {
        protected global::Prirador.SharePoint.Calendar.Exchange.Controls.ExchangeEditControl ExchangeEditCtrl;
        private DataSourceSetting dsSetting = null;
        /// <summary>
        /// Resolved lazily and cached in dsSetting. If no data source matches the id, the result is
        /// null and is not cached, so the next read repeats the whole lookup.
        /// </summary>
        public DataSourceSetting DataSource
        {
            get
            {
                if (dsSetting != null)
                    return dsSetting;

                // "ds" holds the data source id, "source" the URL of the page carrying the web
                // part, and "sk" the web part's storage key. A missing or malformed Guid throws
                // here.
                Guid id = new Guid(Request.QueryString["ds"]);
                string url = Request.QueryString["source"];
                Guid skey = new Guid(Request.QueryString["sk"]);

                CalendarWebPart cal = null;
                // The user-personalized copy of the web part is tried first. The shared copy is
                // used only when there is no manager or no matching web part.
                SPLimitedWebPartManager wpm = SPContext.Current.Web.GetLimitedWebPartManager(url, PersonalizationScope.User);
                if (wpm != null)
                    cal = wpm.WebParts[skey] as CalendarWebPart;
                if (wpm == null || cal == null)
                {
                    wpm = SPContext.Current.Web.GetLimitedWebPartManager(url, PersonalizationScope.Shared);
                    cal = wpm.WebParts[skey] as CalendarWebPart;
                }

                // The web part's localization is set for this request (the page binds at init on every
                // request, before view state is tracked, so Page_Load's restore finds it only when set later).
                Utilities.SetCurrentLocalization(cal.Localization);
                ViewState["__Localization"] = cal.Localization;

                // Linear search by ID; the first match wins.
                foreach (var ds in cal.DataSourceConfig.DataSources)
                {
                    if (ds.ID == id)
                    {
                        dsSetting = ds;
                        break;
                    }
                }

               try{
                  // The manager's SPWeb is disposed, and any error from that is ignored.
                  wpm.Web.Dispose();
               }catch(Exception){}

                return dsSetting;
            }
        }
        /// <summary>
        /// Searches only inside the PlaceHolderMain content area. Returns null when the id is not
        /// there.
        /// </summary>
        public Control GetControl(string controlID)
        {
            return this.Page.Form.FindControl("PlaceHolderMain").FindControl(controlID);
        }

        // Bound at init, before the posted form is read: binding on load rebuilt the attachment list after
        // its posting button had been found, which event validation then refused.
        protected void Page_Init(object sender, EventArgs e)
        {
            this.DataBind();
        }

        /// <summary>
        /// On postbacks, restores the localization that the DataSource getter stored in view state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (ViewState["__Localization"] != null)
            {
                Utilities.SetCurrentLocalization(ViewState["__Localization"].ToString());
            }
        }
        /// <summary>
        /// Chooses a heading from the appointment's type. Without an appointment, a "meeting" Mode
        /// request value gives "Meeting" and anything else gives "Appointment".
        /// </summary>
        public string AppointmentTitle
        {
            get
            {
                string retStr = string.Empty;
                Microsoft.Exchange.WebServices.Data.Appointment appt = ExchangeEditCtrl.Appointment; ;

                if (appt != null)
                {
                    switch (appt.AppointmentType)
                    {
                        case Microsoft.Exchange.WebServices.Data.AppointmentType.Exception:
                            retStr = "Appointment Exception";
                            break;
                        case Microsoft.Exchange.WebServices.Data.AppointmentType.Occurrence:
                            retStr = "Appointment Occurrence";
                            break;
                        case Microsoft.Exchange.WebServices.Data.AppointmentType.RecurringMaster:
                            retStr = "Appointment Series";
                            break;
                        case Microsoft.Exchange.WebServices.Data.AppointmentType.Single:
                            retStr = "Appointment";
                            break;
                        // Any other appointment type leaves the heading empty.
                        default:
                            break;
                    }
                }
                else
                {
                    if (Request["Mode"] == "meeting")
                    {
                        retStr = "Meeting";
                    }
                    else
                    {
                        retStr = "Appointment";
                    }
                }
                return retStr;
            }
        }

        /// <summary>
        /// The master page can only be changed during PreInit, so the current web's master page is
        /// assigned here.
        /// </summary>
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            this.MasterPageFile = Microsoft.SharePoint.SPContext.Current.Web.MasterUrl;
        }
        /// <summary>
        /// Only the exact lowercase string "on" gives true. Null, empty, "true" and "On" all give
        /// false.
        /// </summary>
        public bool GetBoolValue(string value)
        {
            if (value == "on")
                return true;

            return false;
        }
    }
}
