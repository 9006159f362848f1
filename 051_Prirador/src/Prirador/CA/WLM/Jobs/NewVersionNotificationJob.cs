/*
 * Weekly timer job that checks installed solutions against the licensing service for newer
 * versions and e-mails the stored admin contact a list of those with updates. Execute skips the
 * work when the activation server is unreachable, and it traces any exception instead of
 * rethrowing it. SendEMails reads the contact settings and has CheckProductsForNewVersions collect
 * candidates, which pass through NotificationDataController.CheckSubscription. After a successful
 * send, it records the mailed products with SubscribeUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Rhino.Licensing;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Model;
using Prirador.Licensing.Helpers;
using Prirador.Licensing.Registration;

namespace Prirador.CA.WLM.Jobs
{
    public class NewVersionNotificationJob : CentralAdminJob
    {
        /// <summary>
        /// {0} takes the contact name and {1} the concatenated list items built from
        /// emailItemTemplate.
        /// </summary>
        private const string EmailBodyTemplate =
            @"<h2 style=""font-family: 'Segoe UI Semilight','Segoe UI','Segoe',Tahoma,Helvetica,Arial,sans-serif; color: #262626; font-weight: 300;font-size: 1.46em;"">Dear {0},</h2><p>We've found, that for the following installed Prirador products there are new versions:</p><ol>{1}</ol><p>You can download new versions of the products on the product page at <a href=""http://www.vendor.example"">http://www.vendor.example</a></p><p>Best regards,<br/> TorbeRel Team</p>";

        /// <summary>
        /// {0} is the product name and {1} its UpdateString.
        /// </summary>
        private const string emailItemTemplate =
            @"<li><span style=m>{0}</span><span style=""margin-left:5px;margin-right:5px;"">-</span><span>{1}</span></li>";

        private const string EmailSubject = "New versions of Prirador products are available";

        public override string DisplayName
        {
            get
            {
                return "Prirador New Version Notification Job";
            }
        }

        public override string Description
        {
            get
            {
                return "Checks availability of new versions of installed Prirador products on TorbeRel website";
            }
        }


        public NewVersionNotificationJob()
            :base("PriradorNewVersionNotificationJob")
        {
        }

        internal override SPSchedule CreateSchedule()
        {
            // Runs once a week, in the Monday 08:00 to 09:00 window.
            return new SPWeeklySchedule()
                {
                    BeginDayOfWeek = DayOfWeek.Monday,
                    BeginHour = 8,
                    EndHour = 9,
                    EndDayOfWeek = DayOfWeek.Monday
                };
        }

        public override void Execute(Guid targetInstanceId)
        {
            base.Execute(targetInstanceId);
            try
            {
                if (ActivationClient.IsActivationServerReachable())
                {
                    SendEMails();
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(string.Format("{0}: {1}", Name, ex.ToString()));
            }
        }

        private void SendEMails()
        {
            // Null comes back when no contact is stored. The EMail access below then throws, and
            // Execute catches and traces that exception.
            ContactInfoModel additionalSettings = Management.GetAdditionalSettings();
            using (NotificationDataController registry = new NotificationDataController())
            {
                List<ExtendedProduct> products = CheckProductsForNewVersions(additionalSettings.EMail, registry);

                // No mail is sent when no product survives the checks.
                if (products.Count > 0)
                {
                    StringBuilder items = new StringBuilder();
                    foreach (ExtendedProduct prod in products)
                    {
                        items.Append(string.Format(emailItemTemplate, prod.Name, prod.UpdateString));
                    }
                    string body = string.Format(EmailBodyTemplate, additionalSettings.Name, items.ToString());

                    // Products are recorded for this address only when SendEMail reports the
                    // message went out. When mail is not configured it returns false, and nothing
                    // is recorded.
                    if (SmtpEmailHelper.SendEMail(additionalSettings.EMail, EmailSubject, body))
                    {
                        registry.SubscribeUser(additionalSettings.EMail, products);
                    }
                }
            }
        }

        private List<ExtendedProduct> CheckProductsForNewVersions(string email, NotificationDataController registry)
        {
            // Only farm products whose Type is "regular" (compared case-insensitively) are
            // considered, in name order. Each is kept when BCheckInPRC is set and GetUpdateVersion
            // leaves a non-empty UpdateString.
            Licensing.Registration.ProductRegistration checker = new Licensing.Registration.ProductRegistration();

            // products
            IOrderedEnumerable<Licensing.Registration.Product> productList =
                from p in checker.GetProductsFromFarm()
                where p.Type.Equals("regular", StringComparison.InvariantCultureIgnoreCase)
                orderby p.Name
                select p;

            List<ExtendedProduct> products = new List<ExtendedProduct>();

            ExtendedProduct extendedProduct;
            foreach (Licensing.Registration.Product p in productList)
            {
                extendedProduct = new ExtendedProduct(p);
                if (extendedProduct.BCheckInPRC)
                {
                    extendedProduct.GetUpdateVersion();
                    if (!string.IsNullOrEmpty(extendedProduct.UpdateString))
                    {
                        products.Add(extendedProduct);
                    }
                }
            }

            // ONE license
            var oneLicenseProduct = new Licensing.Registration.Product() { Name = "Prirador.CA.WLM.wsp", SolutionName = "Prirador.CA.WLM.wsp", LicenseFeatures = new LicenseFeatures()};
            // The ONE license is checked through a product built by hand for the WLM solution,
            // with one license feature naming the ELicense type. It is filtered the same way as
            // the farm products.
            oneLicenseProduct.LicenseFeatures.Add(new LicenseFeature(){Assembly = typeof(ELicense).AssemblyQualifiedName});
            extendedProduct = new ExtendedProduct(oneLicenseProduct);
            if (extendedProduct.BCheckInPRC)
            {
                extendedProduct.GetUpdateVersion();
                if (!string.IsNullOrEmpty(extendedProduct.UpdateString))
                {
                    products.Add(extendedProduct);
                }
            }

            // What gets mailed is the list CheckSubscription returns for this address, not the raw
            // candidate list.
            return registry.CheckSubscription(email, products);
        }

    }
}
