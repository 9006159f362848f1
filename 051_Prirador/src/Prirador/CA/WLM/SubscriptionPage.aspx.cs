/*
 * Central Administration page code-behind that on load can clear subscription items and makes sure
 * the notification job exists, and that adds the page's client script before rendering.
 */
using System;

using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Jobs;

namespace Prirador.CA.WLM
{
    public class SubscriptionPage : LayoutsPageBase
    {
        /// <summary>
        /// Non-administrators can open the page; the clean action below checks UserIsSiteAdmin
        /// itself.
        /// </summary>
        protected override bool RequireSiteAdministrator { get { return false; } }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SPContext.Current.Web.UpdateAllowUnsafe(InitData);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScriptManager compScriptManager = this.Page.ClientScript;
           
            if (!compScriptManager.IsClientScriptIncludeRegistered(GetType(), "PriradorSubscriptionPageJS"))
            {
                compScriptManager.RegisterClientScriptInclude(this.Page.GetType(), "PriradorSubscriptionPageJS", "Scripts/subscription.js");
            }
        }

       
        private void InitData()
        {
            // Clearing runs only for a=clean from a site administrator, while the job check after
            // it runs on every load and creates the notification job when it is not defined.
            if (Request.QueryString["a"] == "clean" && SPContext.Current.Web.UserIsSiteAdmin)
            {
                using (var dataController = new SubscriptionListProvisioning(true))
                {
                    dataController.ClearItems();
                }
            }
         
            if (!CentralAdminJob.IsDefined(EJobType.Notification))
            {
                CentralAdminJob.Create(EJobType.Notification);
            }
        }


      
    }
}
