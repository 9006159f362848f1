/*
 * Carries a LicenseEntries value and a LicenseSource value as event data; both can be set through
 * the constructor or later through the read-write properties.
 */
using System;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.Transport
{
    class LicenseEventArgs : EventArgs
    {
        private LicenseEntries entries;

        private LicenseSource source;

        /// <summary>
        /// Leaves both fields at their default values until the properties are assigned.
        /// </summary>
        public LicenseEventArgs()
        {

        }

        public LicenseEventArgs(LicenseEntries entries, LicenseSource source)
        {
            this.entries = entries;
            this.source = source;
        }

        public LicenseEntries Entries
        {
            get { return entries; }
            set { entries = value; }
        }

        public LicenseSource Source
        {
            get { return source; }
            set { source = value; }
        }
    }
}
