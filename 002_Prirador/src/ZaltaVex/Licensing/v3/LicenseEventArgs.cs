using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Event data for a license
    /// </summary>
    internal class LicenseEventArgs : EventArgs
	{
        private ง license;
        private ฆ state;

        /// <summary>
        /// Leaves license and state at their default values until the properties are set.
        /// </summary>
        public LicenseEventArgs() { }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="c">License</param>
        /// <param name="e">State that goes with the license</param>
        public LicenseEventArgs(ง c, ฆ e)
        { 
            // Both values are stored as given, without validation.
            license = c;
            state = e;
        }

        /// <summary>
        /// License
        /// </summary>
        public ง License
        { 
            get {
                return license;
            }
            // No check is made here, so a handler can replace the license and later readers see
            // the new value.
            set {
                license = value;
            }
        }
        
        /// <summary>
        /// State that goes with the license
        /// </summary>
        public ฆ State { 
            get { 
                return state;
            }
            set {
                state = value;
            }
        }
    }
}
