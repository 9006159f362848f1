using System;
using System.Collections;
using System.Net;
using System.Collections.Specialized;
namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The class used to store the data contained in the App.config
    /// file
    /// </summary>
    internal sealed class LicensingSettings
    {
        /// <summary>
        /// Public fields filled in directly by the configuration section handler.
        /// </summary>
        public bool DisableTrials;
        public IWebProxy Proxy;
        /// <summary>
        /// Keys compare without regard to case, and one key can hold several serial numbers.
        /// </summary>
        public NameValueCollection SerialNumbers;
        public int ServerConnectTimeout;
        public String SharedFolder;
        /// <summary>
        /// Initializes a new instance of the <see cref="LicensingSettings"/> class.
        /// </summary>
        public LicensingSettings()
        {
            this.SerialNumbers = new NameValueCollection(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
            // Default in milliseconds (two minutes), used when the attribute is absent.
            ServerConnectTimeout = 120000;
        }
    }
}
