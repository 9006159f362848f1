/*
 * Sets up and tears down the license manager's Central Administration pieces when its feature
 * changes state. Activation provisions a subscription list, validates notification data, creates
 * four EJobType timer jobs and enables two of them. Deactivation removes the list and disables all
 * four jobs. Both first check that the feature's parent is the administration web application:
 * activation throws otherwise, while deactivation then does nothing.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.CA.WLM.Jobs;
using System.Runtime.InteropServices;
using Prirador.CA.WLM.Model;

namespace Prirador.CA.WLM.Features.Prirador.WLM
{
    [Guid("61bcd238-757c-41cd-8ec1-9a701f0f1977")]
    public class PriradorEventReceiver : SPFeatureReceiver
    {
        const string JOB_Name = "Virtosoftware Web License Manager";
        private const string url = "/_admin/Prirador.CA.WLM/PriradorProductsList.aspx";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            if (this.IsAdminWebAppFeature(properties))
            {
                // The provider is constructed with true and disposed at once; with an empty block,
                // any provisioning happens in the constructor or in Dispose.
                using (var ce = new SubscriptionListProvisioning(true)) { };

                using (var cmn = new NotificationDataController())
                {
                    cmn.Validate();
                }

                CentralAdminJob.Create(EJobType.Subscription);
                CentralAdminJob.Create(EJobType.OneLicense);
                CentralAdminJob.Create(EJobType.Notification);
                CentralAdminJob.Create(EJobType.NewVersionNotification);

                // Only Subscription and Notification are enabled here; OneLicense and
                // NewVersionNotification are created but left in whatever state Create gives them.
                CentralAdminJob.EnableJob(EJobType.Subscription);
                CentralAdminJob.EnableJob(EJobType.Notification);
                return;
            }

            throw new SPException(
                string.Format("Prirador License Manager can be activated on the Central Administration Web Application only!"));
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            if (this.IsAdminWebAppFeature(properties))
            {
                using (var ce = new SubscriptionListProvisioning(false))
                {
                    ce.RemoveList();
                }
                CentralAdminJob.DisableJob(EJobType.Subscription);
                CentralAdminJob.DisableJob(EJobType.OneLicense);
                CentralAdminJob.DisableJob(EJobType.Notification);
                CentralAdminJob.DisableJob(EJobType.NewVersionNotification);
            }
        }

        /// <summary>
        /// Returns false when properties or its Feature is null, or when the feature's parent is
        /// not an SPWebApplication.
        /// </summary>
        private bool IsAdminWebAppFeature(SPFeatureReceiverProperties properties, bool featureScopeIsSite = true)
        {
            var isAdminWebApp = false;

            if (properties != null && properties.Feature != null)
            {
                var webApp = properties.Feature.Parent as SPWebApplication;

                if (webApp != null)
                {
                    isAdminWebApp = webApp.IsAdministrationWebApplication;
                }
            }

            return isAdminWebApp;
        }

    }
}
