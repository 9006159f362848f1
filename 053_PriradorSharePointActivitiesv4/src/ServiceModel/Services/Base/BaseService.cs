/*
 * Shared base for services. CheckLicense throws when VLicense.CheckLicense returns false.
 * ValidatePostData runs a payload's own Validate, which can rewrite its strings in place.
 * LicensedService checks the license in its constructor, so an unlicensed instance is never
 * created.
 */
using System;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    public abstract class BaseService
    {
        protected void CheckLicense()
        {
            var license = new VLicense();
            string serviceNameOut;
            var isLicensed = license.CheckLicense(out serviceNameOut);
            // When the check returns false, the out string becomes the exception message.
            if (!isLicensed)
                throw new Exception(serviceNameOut);
        }

        protected void ValidatePostData(IRequestData postData)
        {
            // This check comes first because calling Validate on a null reference would throw
            // NullReferenceException.
            Helper.Validation.NotNull(postData, "postData");
            postData.Validate();
        }
    }

    public class LicensedService : BaseService
    {
        public LicensedService()
        {
            CheckLicense();
        }
    }
}
