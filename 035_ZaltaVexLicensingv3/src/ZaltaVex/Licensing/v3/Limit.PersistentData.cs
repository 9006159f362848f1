using System;
using System.Globalization;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The part of Limit that keeps values between validations (use counts, last checks, shown
    /// flags). No copy holds it; written from the limits that call it. A value is kept in the
    /// farm's property bag, as the runtime keeps its trial and unlock times, under a key made of
    /// the licensed product, its version, the limit's id and the value's name.
    /// </summary>
    public abstract partial class Limit
    {
        protected object GetPersistentData(string name)
        {
            return GetPersistentData(name, null, PersistentDataLocationType.SharedOrUser);
        }

        protected object GetPersistentData(string name, PersistentDataLocationType location)
        {
            return GetPersistentData(name, null, location);
        }

        protected object GetPersistentData(string name, object defaultValue)
        {
            return GetPersistentData(name, defaultValue, PersistentDataLocationType.SharedOrUser);
        }

        /// <summary>The stored value, converted back to the type it was stored as; defaultValue when none is stored.</summary>
        protected object GetPersistentData(string name, object defaultValue, PersistentDataLocationType location)
        {
            string key = GetPersistentDataKey(name);
            if (!PersistedStorage.IsPropertyExist(SPFarm.Local, key))
                return defaultValue;
            string stored = PersistedStorage.GetStringFromProperty(SPFarm.Local, key);
            int separator = stored.IndexOf('|');
            Type type = Type.GetType(stored.Substring(0, separator), false);
            string value = stored.Substring(separator + 1);
            return type == null ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        protected void SetPersistentData(string name, object value)
        {
            SetPersistentData(name, value, PersistentDataLocationType.SharedOrUser);
        }

        /// <summary>Stores the value with its type; null removes it.</summary>
        protected void SetPersistentData(string name, object value, PersistentDataLocationType location)
        {
            string key = GetPersistentDataKey(name);
            if (value == null)
            {
                PersistedStorage.RemoveProperty(SPFarm.Local, key);
                return;
            }
            PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, key, value.GetType().FullName + "|" + Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private string GetPersistentDataKey(string name)
        {
            return LicenseHelper.GenerateLimitKey(LimitId + "." + name);
        }
    }
}
