/*
 * Builds and sends the product report. Regular-type products from CompanySettings are wrapped in
 * ExtendedProduct, kept only when BCheckInPRC is set, and ordered by name. Each becomes a report
 * Product with its version and installation date. A product counts as activated when the farm-wide
 * activation holds, otherwise when any farm server carries a non-empty property named by
 * GenerateProductName. Contact info fills the client fields when present, and ReportSender sends
 * the report.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.CA.WLM.Model;
using Prirador.CA.WLM.Helpers;
using Prirador.Licensing.Registration;

namespace Prirador.CA.WLM.Reports
{
    class ReportsProvider
    {
        internal void SendProducts()
        {
            CompanySettings priradorLicenses = new CompanySettings();
            // The query is lazy: ExtendedProduct constructors run only when the foreach below
            // enumerates it.
            var priradorProducts = priradorLicenses.GetProducts()
                .Where(p => p.Type.Equals("regular", StringComparison.InvariantCultureIgnoreCase)).Select(p => new ExtendedProduct(p)).Where(p => p.BCheckInPRC)
                .OrderBy(p => p.Name);
            ServerInfo serviceInfo = ActivationHelper.SearchByProductType(SPServer.Local.Id);

            bool isProductActivation = false;
            // An activation time still in the future marks the farm as activated. That flag is
            // sent as isPriradorONE and marks every product activated.
            if (serviceInfo != null && serviceInfo.ActivateTime > DateTime.UtcNow)
            {
                isProductActivation = true;
            }

            var reporter = new ReportSender();

            var report = new ProductsReport();

            report.FarmID = SPFarm.Local.Id.ToString();
            ContactInfoModel contactInfo = ContactInfoHelper.GetContactInfoFromLocalFarm();
            // Without stored contact info, the three client fields stay null in the JSON.
            if (contactInfo != null)
            {
                report.ClientCompany = contactInfo.Organization;
                report.ClientEmail = contactInfo.EMail;
                report.ClientName = contactInfo.Name;
            }

            report.isPriradorONE = isProductActivation;

            foreach (var product in priradorProducts)
            {
                var productReport = new Product();
                productReport.Name = product.Name;
                productReport.Version = product.Version;
                productReport.InstalledDate = product.GetInstallationDate();
                productReport.IsActivated = isProductActivation;

                if (!productReport.IsActivated)
                {
                    // The scan stops at the first server with a non-empty value, so a property set
                    // only on the second of three servers still marks the product activated.
                    foreach (SPServer server in SPFarm.Local.Servers)
                    {
                        string propertyName = product.GenerateProductName();
                        if (!string.IsNullOrEmpty(server.Properties[propertyName] != null ? server.Properties[propertyName].ToString() : string.Empty))
                        {
                            productReport.IsActivated = true;
                            break;
                        }
                    }
                }

                report.Products.Add(productReport);
            }

            // Exceptions from sending are not caught here and reach the caller.
            reporter.Send(report);
        }
    }
}
