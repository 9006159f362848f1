/*
 * Checks the product license through the .NET LicenseManager, with SecureLicenseManager as the
 * provider, and turns the outcome into a status flag and a notice text. Both CheckLicense
 * overloads share one decision: any license that validates passes, and a trial one adds a
 * remaining-time notice. When none validates, a fixed end date allows a trial period until then
 * and reports expiry after it. The properties each run a fresh validation.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Prirador.Licensing.Helpers;
using Prirador.ResourceManager.Model;

namespace Prirador.ResourceManager
{
    [LicenseProvider(typeof(SecureLicenseManager))]
    public class VLicense
    {
        private readonly string _productName = "Prirador Resource Manager Web Part";
        /// <summary>
        /// {0} takes the product name and {1} the remaining-time text, such as "12 days" or "5
        /// hours".
        /// </summary>
        private readonly string _trialText = "You are using Trial Version of {0}. It's valid within {1}. For more information please refer to <a style='color:red;font-weight:bold;' target='_blank' href='https://www.vendor.example'>https://www.vendor.example</a>.";

        private readonly string _expiredText = "Your License of Prirador Resource Manager web part has expired. Please contact our sales team on <a style='color:red;font-weight:bold;' target='_blank' href='https://www.vendor.example/getsupport'>https://www.vendor.example/getsupport</a> for product support and payment information.";

        /// <summary>
        /// Captured once when the instance is created, so a long-lived instance measures remaining
        /// time from its creation, not from each call.
        /// </summary>
        DateTime filterDate = DateTime.Now;
        /// <summary>
        /// End of the fallback trial period that applies when no license validates.
        /// </summary>
        DateTime filterDateEnd = new DateTime(2021, 11, 19);

        public bool CheckLicense(PlaceHolder ph)
        {
            // Validation runs on every call; a null result means no license validated.
            var lic = ValidateLicense();
            bool status = lic != null;
            string statusMessage = string.Empty;
            if (!status)
            {
                if (filterDateEnd > filterDate)
                {
                    var diff2 = filterDateEnd - filterDate;
                    // Shows whole days, or hours when less than a day is left, e.g. 1 day 20 hours
                    // shows "1 days" and 20 hours shows "20 hours".
                    string exp = diff2.Days == 0 ? diff2.Hours.ToString() + " hours" : diff2.Days.ToString() + " days";
                    statusMessage = string.Format(_trialText, _productName, exp);
                    status = true;
                }
                else
                {
                    statusMessage = string.Format(_expiredText, _productName);
                    status = false;
                }
            }
            else
            {
                // A full license returns at once and leaves any notice already in the placeholder
                // untouched.
                if (lic.IsActivated || lic.IsUnlocked)
                {
                    return true;
                }

                // A validated license that is neither trial nor activated keeps status true with
                // an empty message.
                if (lic.IsTrial)
                {
                    var timeEks = lic.GetFirstTimeLimit().RemainingTime;
                    string exp = timeEks.Days == 0 ? timeEks.Hours.ToString() + " hours" : timeEks.Days.ToString() + " days";

                    statusMessage = string.Format(_trialText, _productName, exp);
                }
            }

            if (ph != null)
            {
                HtmlGenericControl md;

                // The notice div is created once at the top of the placeholder; later calls find
                // it by ID and replace its content, so repeated checks add no duplicates.
                if (ph.FindControl("divLicense") == null)
                {
                    md = new HtmlGenericControl("div");
                    md.ID = "divLicense";
                    md.Attributes.Add("class", "divLicense");
                    ph.Controls.AddAt(0, md);
                }
                else
                {
                    md = ph.FindControl("divLicense") as HtmlGenericControl;
                }

                // statusMessage is inserted as raw HTML, which the link markup in the texts needs;
                // an empty message still renders an empty message bar.
                md.InnerHtml = $@"
                        <div class='ms-MessageBar' style='display:inline-block; padding:5px; margin-bottom:3px; vertical-align:middle; width:100%;'>
                            <div class='ms-MessageBar-content'>
                                <div class='ms-MessageBar-icon'>
                                   <i class='fa fa-exclamation-triangle' aria-hidden='true'></i>
                                </div>
                                <div class='ms-MessageBar-text ng-binding' style='vertical-align: middle;'>{statusMessage}</div>
                            </div>
                        </div>";
            }

            return status;
        }

        /// <summary>
        /// Applies the same decision as the PlaceHolder overload but returns the result as data
        /// instead of rendering it.
        /// </summary>
        public LicenseStatus CheckLicense()
        {
            var lic = ValidateLicense();
            bool status = lic != null;
            string statusMessage = string.Empty;

            if (!status)
            {
                if (filterDateEnd > filterDate)
                {
                    var diff2 = filterDateEnd - filterDate;
                    string exp = diff2.Days == 0 ? diff2.Hours.ToString() + " hours" : diff2.Days.ToString() + " days";
                    statusMessage = string.Format(_trialText, _productName, exp);
                    status = true;
                }
                else
                {
                    statusMessage = string.Format(_expiredText, _productName);
                    status = false;
                }
            }
            else
            {
                if (lic.IsActivated || lic.IsUnlocked)
                {
                    return new LicenseStatus()
                    {
                        Status = true,
                        Message = ""
                    };
                }

                if (lic.IsTrial)
                {
                    var timeEks = lic.GetFirstTimeLimit().RemainingTime;
                    string exp = timeEks.Days == 0 ? timeEks.Hours.ToString() + " hours" : timeEks.Days.ToString() + " days";
                    statusMessage = string.Format(_trialText, _productName, exp);
                }
            }

            return new LicenseStatus()
            {
                Status = status,
                Message = statusMessage
            };
        }

        internal SecureLicense ValidateLicense()
        {
            SecureLicense result = null;
            try
            {
                // LicenseManager asks the provider named in the LicenseProvider attribute; a
                // result that is not a SecureLicense gives null, and an exception gives null after
                // its message is logged.
                result = LicenseManager.Validate(typeof(VLicense), this) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            return result;
        }

        public bool IsTrial
        {
            get
            {
                var lic = ValidateLicense();
                // The loop body returns on its first pass, so it acts as an if.
                while (lic != null)
                {
                    return lic.IsTrial;
                }
                // With no valid license, IsTrial reports true and IsActivated reports false.
                return true;
            }
        }

        public bool IsActivated
        {
            get
            {
                var lic = ValidateLicense();
                while (lic != null)
                {
                    return lic.IsActivated;
                }
                return false;
            }
        }

        public string SerialNumberPrefix
        {
            get
            {
                var lic = ValidateLicense();
                while (lic != null)
                {
                    return lic.SerialNumberInfo.Prefix;
                }
                // The prefix is empty when no license validates.
                return "";
            }
        }

    }
}
