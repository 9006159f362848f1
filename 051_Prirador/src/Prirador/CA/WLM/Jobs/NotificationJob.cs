/*
 * Weekly timer job that e-mails the stored admin contact when subscriptions are about to expire,
 * linking to list views of expiring and expired subscriptions. Execute delegates to SendEmail and
 * traces any exception rather than rethrowing it.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Model;
using Prirador.Licensing.Helpers;

namespace Prirador.CA.WLM.Jobs
{
    public class NotificationJob : CentralAdminJob
    {
        /// <summary>
        /// {0} is the contact name, {1} the expiring-view URL and {2} the expired-view URL; both
        /// URLs are escaped before they are inserted.
        /// </summary>
        private const string EmailBodyTemplate =
            @"<h2 style=""font-family: 'Segoe UI Semilight','Segoe UI','Segoe',Tahoma,Helvetica,Arial,sans-serif; color: #262626; font-weight: 300;font-size: 1.46em;"">Hello, {0}</h2><p>You have subscriptions which will soon be expired. Please check it <a href='{1}'>here</a>.</p><p>Expired subscriptions (if there are) you can see <a href='{2}'>here</a>.</p><p>To renew your subscriptions or get a Quote please email us at <a href = 'mailto:sales@vendor.example'>sales@vendor.example</a>.</p><p>You can also ask a special offer to migrate your current licenses to <a href='http://www.vendor.example/bundles/one-license'>Prirador ONE</a> with special discounts.</p>";

        private const string EmailSubject = "Prirador Subscriptions";

        public override string DisplayName
        {
            get
            {
                return "Prirador Notification Timer Job";
            }
        }

        public override string Description
        {
            get
            {
                return "Description";
            }
        }


        public NotificationJob()
            :base("PriradorNotificationJob")
        {
        }

        internal override SPSchedule CreateSchedule()
        {
            // Runs once a week, in the Monday 22:00 to 23:00 window.
            return new SPWeeklySchedule()
                {
                    BeginDayOfWeek = DayOfWeek.Monday,
                    BeginHour = 22,
                    EndHour = 23, 
                    EndDayOfWeek = DayOfWeek.Monday
                };
        }

        public override void Execute(Guid targetInstanceId)
        {
            base.Execute(targetInstanceId);
            try
            {
                SendEmail();
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(string.Format("{0}: {1}", Name, ex.ToString()));
            }
        }

        private void SendEmail()
        {
            bool showExpiredSubscriptions = false;
            string subscriptionsUrl = string.Empty;
            string expiredSubscriptionsUrl = string.Empty;
            // The provisioning object is disposed before any mail is sent, and only the flag and
            // the two view URLs are carried out of it.
            using (SubscriptionListProvisioning link = new SubscriptionListProvisioning(true))
            {
                showExpiredSubscriptions = link.HasExpiringSubscriptions();
                subscriptionsUrl = link.GetExpiringViewUrl();
                expiredSubscriptionsUrl = link.GetExpiredViewUrl();
            }

            // Mail goes out only when HasExpiringSubscriptions reported true. The expired-view
            // link is included either way.
            if (showExpiredSubscriptions)
            {
                // A missing contact record gives null here, and the Name access then throws into
                // Execute's trace.
                ContactInfoModel additionalSettings = Management.GetAdditionalSettings();

                string emailBody = string.Format(EmailBodyTemplate, additionalSettings.Name, Uri.EscapeUriString(subscriptionsUrl), Uri.EscapeUriString(expiredSubscriptionsUrl)); 

                // When outbound mail is not configured, SendEMail returns false and nothing is
                // sent.
                SmtpEmailHelper.SendEMail(additionalSettings.EMail, EmailSubject, emailBody);
            }
        }
    }
}
