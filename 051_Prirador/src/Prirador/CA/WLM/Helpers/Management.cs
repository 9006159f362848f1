/*
 * Reads and writes a farm-wide contact record (name and e-mail). The record is kept as a string
 * property on the local SPFarm through PersistedStorage and converted with
 * ContactInfoModel.FromString and ToString.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Diagnostics.Eventing.Reader;
using Prirador.CA.WLM.Model;
using Prirador.Licensing.Helpers;

namespace Prirador.CA.WLM.Helpers
{
    internal static class Management
    {
        private const string AdditionalSettingProName = "PriradorAdminContacts";

        /// <summary>
        /// Returns null when the property is absent or when reading or parsing fails. Failures are
        /// traced, not thrown, so callers must handle null.
        /// </summary>
        internal static ContactInfoModel GetAdditionalSettings()
        {
            ContactInfoModel info = null;
            SPFarm farm = SPFarm.Local;
            if (PersistedStorage.IsPropertyExist(farm, AdditionalSettingProName))
            {
                try
                {
                    info = ContactInfoModel.FromString(PersistedStorage.GetStringFromProperty(farm, AdditionalSettingProName));
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                }
            }

            return info;
        }

        /// <summary>
        /// Rejects a null record, or one without a name or e-mail, before anything is stored. A
        /// storage error after that point is traced and not rethrown.
        /// </summary>
        internal static void SaveContactInfoAsAdditionalSettings(ContactInfoModel info)
        {
            if ((info == null) || string.IsNullOrEmpty(info.Name) || string.IsNullOrEmpty(info.EMail))
            {
                throw new ArgumentException("ContactInfo is invalid");
            }

            SPFarm farm = SPFarm.Local;
            try
            {
                PersistedStorage.CreateOrUpdateProperty(farm, AdditionalSettingProName, info.ToString());
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            }
        }
    }
}
