/*
 * Server-side definition of one feed source as stored on the web part, including secret parameters
 * that GetClientDataSource strips before anything reaches the client. A new instance gets a fresh
 * ID and display limits of 2 to 10 items.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.SocialAggregator.Dto
{
    [Serializable]
    public class FeedDataSource
    {
        public Guid ID = Guid.NewGuid();
        public string Name = string.Empty;
        public string DataSourceType = string.Empty;
        public int Weight;
        public bool IsReadOnly;
        public int DisplayMin = 2;
        public int DisplayMax = 10;
        public int MessageLengthMax;
        public string DisplayMode = "Plain text";
        public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();

        /// <summary>
        /// Gets the value of the specified source parameter
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="defaultValue">Value returned if the parameter is absent</param>
        /// <returns>Parameter value, or default value if such parameter can not be found</returns>
        public string GetSafeStringParam(string name, string defaultValue)
        {
            // A key that is present returns its stored value even when that value is null, so the
            // default applies only to absent keys.
            if (DataSourceParams.ContainsKey(name))
            {
                return DataSourceParams[name];
            }
            return defaultValue;
        }
    }
}
