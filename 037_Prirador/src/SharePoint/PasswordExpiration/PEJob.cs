/*
 * Timer job bound to one web application that, on each run, walks every site collection in that
 * application and hands it to PasswordNotifier.ProcessSiteNotifications; SPJobLockType.Job makes a
 * single server run it.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.PasswordExpiration
{
    [CLSCompliant(false)]
    public class PEJob : SPJobDefinition
    {

        public PEJob()
            : base()
        {
        }

        public PEJob(SPWebApplication app)
            : base("Prirador Password Expiration Job", app, null, SPJobLockType.Job)
        {
            this.Title = "Prirador Password Expiration Job";
        }

        public override void Execute(Guid targetInstanceId)
        {
            foreach (SPSite site in this.WebApplication.Sites)
            {
                PasswordNotifier.ProcessSiteNotifications(site);
            }
        }
    }
}
