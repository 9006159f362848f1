using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Prirador.Sharepoint.Activities.Net.Mail {
    /// <summary>
    /// Collections of e-mail addresses.
    /// </summary>
    internal class MailAddressCollection : Collection<MailAddress> {
        ///<summary>
        ///Initializes a new instance of the MailAddressCollection class with empty collections.
        ///</summary>
        public MailAddressCollection() {}

        /// <summary>
        /// Initializes a new instance of the MailAddressCollection class with specified e-mail addresses.
        /// </summary>
        /// <param name="mailAddreses">The e-mail addresses that need to add in collecions.</param>
        public MailAddressCollection(IList<MailAddress> mailAddreses) : base(mailAddreses) {}
    }
}
