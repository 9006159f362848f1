/*
 * Keeps numbered counters for the mask in one property-bag entry on the root web of a site
 * collection, stored as an XML SerializableDictionary<string, int>. NextCounterValue reads the
 * dictionary, bumps one key and writes it back. ReadCounterValue only reads the current value of a
 * key. Both build the key from the scope name in the same way, so a change to one switch must be
 * made to the other. WebSettingsManager removes and writes the entry in both Properties and
 * AllProperties and saves the web, and both counter methods run their work with elevated
 * privileges.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Prirador.CustomMask
{
    public static partial class Extensions
    {
        public const string ConfigListName = "Prirador Custom Identifier Storage list";
        /// <summary>
        /// Property-bag key on the root web that holds the serialized counter dictionary for all
        /// scopes.
        /// </summary>
        public const string IncrementProperty = "_PriradorIncrementProperty";
        private static readonly object CounterLock = new object();
        /// <summary>
        /// Increments and returns the counter for the scope key, starting at 1. The read, the
        /// remove and the write run under one lock, so requests in this process take turns.
        /// </summary>
        internal static int NextCounterValue(Guid siteId, Guid listId, string customValue, string keyPrefix, string scopeName)
        {
            // Starts at 1, so the first call for a key that is not yet stored returns 1.
            int retVal = 1;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // The lock covers the whole read, remove and write sequence. The SPSite is opened
                // inside the elevated delegate, so it runs with the elevated identity.
                lock (CounterLock)
                using (SPSite site = new SPSite(siteId))
                {
                    // Counters always live on the root web, whatever site the list belongs to.
                    using (SPWeb web = site.RootWeb)
                    {
                        // Allows the web and its properties to be updated even during a GET
                        // request. It is switched off again after the write.
                        web.AllowUnsafeUpdates = true;
                        //Добавление уникальной записи, с запоминанием данных в НЭШ
                        SerializableDictionary<string, int> increment;
                        increment = new SerializableDictionary<string, int>();

                        // Any scope name not handled below falls back to keyPrefix + listId. For
                        // example, with keyPrefix "INV" and scope "Current Site" the key is "INV"
                        // plus the GUID of the root web. "Current List" uses the bare list GUID
                        // with no prefix.
                        string selectValue = keyPrefix + listId.ToString();
                        switch (scopeName)
                        {
                            case "Current Site Collection":
                                selectValue = keyPrefix + customValue;
                                break;
                            case "Current Site":
                                selectValue = keyPrefix + web.ID.ToString();
                                break;
                            case "Current List":
                                selectValue = listId.ToString();
                                break;
                        }
                        // With no stored entry the dictionary stays empty, and the key starts at
                        // 1.
                        if (web.Properties[IncrementProperty] != null)
                        {
                            increment = Extensions.SerializeFromString<SerializableDictionary<string, int>>(web.Properties[IncrementProperty]);
                            if (increment.ContainsKey(selectValue))
                            {
                                // A stored value of 7 makes this call return and store 8.
                                retVal = increment[selectValue] + 1;
                            }
                            // The old entry is deleted before the new one is written.
                            WebSettingsManager.RemoveSettings(web, IncrementProperty);
                        }
                        // The indexer adds the key if it is missing and overwrites it if it
                        // exists.
                        increment[selectValue] = retVal;

                        var incrementSave = Extensions.SerializeToString(increment);
                        WebSettingsManager.AddSettings(web, IncrementProperty, incrementSave);
                        web.AllowUnsafeUpdates = false;
                    }
                }
            });
            return retVal;
        }

        /// <summary>
        /// Returns the last value NextCounterValue issued for the key, or 0 when the entry or the
        /// key is missing. It uses the same key rules as NextCounterValue and writes nothing back.
        /// </summary>
        internal static int ReadCounterValue(Guid siteId, Guid listId, string customValue, string keyPrefix, string scopeName)
        {
            int retVal = 0;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(siteId))
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        web.AllowUnsafeUpdates = true;
                        if (web.Properties[IncrementProperty] != null)
                        {
                            SerializableDictionary<string, int> increment;
                            increment = Extensions.SerializeFromString<SerializableDictionary<string, int>>(web.Properties[IncrementProperty]);
                            string selectValue = keyPrefix + listId.ToString();
                            switch (scopeName)
                            {
                                case "Current Site Collection":
                                    selectValue = keyPrefix + customValue;
                                    break;
                                case "Current Site":
                                    selectValue = keyPrefix + web.ID.ToString();
                                    break;
                                case "Current List":
                                    selectValue = listId.ToString();
                                    break;
                            }
                            // For example, if NextCounterValue last returned 8 for this key, this
                            // returns 8 and the next NextCounterValue call returns 9.
                            retVal = increment.ContainsKey(selectValue)? increment[selectValue]: 0;
                        }
                        else
                        {
                            retVal = 0;
                        }
                        web.AllowUnsafeUpdates = false;
                    }
                }
            });
            return retVal;
        }
    }

    /// <summary>
    /// Keeps a settings string in both property collections of a web and saves them.
    /// </summary>
    public static class WebSettingsManager
    {
        /// <summary>
        /// Takes the key out of AllProperties and nulls it in Properties, then saves the web and
        /// the property bag so that both collections are stored.
        /// </summary>
        public static void RemoveSettings(SPWeb web, string propertyKey)
        {
            web.AllProperties.Remove(propertyKey);
            web.Properties[propertyKey] = null;
            web.Update();
            web.Properties.Update();
        }

        /// <summary>
        /// Writes the same string to both collections, then saves the web and the property bag.
        /// </summary>
        public static void AddSettings(SPWeb web, string propertyKey, string settingsString)
        {
            web.Properties[propertyKey] = settingsString;
            web.AllProperties[propertyKey] = settingsString;
            web.Update();
            web.Properties.Update();
        }
    }
}
