using System.Text.RegularExpressions;

namespace Prirador.Sharepoint.Activities.Net.Mail {
    using System;

    /// <summary>
    /// E-mail address
    /// </summary>
    internal class MailAddress {
        /// <summary>
        /// Initializes a new instance of the MailAddress class with specified an e-mail address.
        /// </summary>
        /// <param name="address">The e-mail address.</param>
        public MailAddress(string address) : this(address, null) {}

        /// <summary>
        /// Initializes a new instance of the MailAddress class with specified an e-mail address.
        /// </summary>
        /// <param name="address">The e-mail address.</param>
        /// <param name="displayName">Name of the display.</param>
        /// <exception cref="ArgumentNullException">The address is null-reference.</exception>
        public MailAddress(string address, string displayName) {
            if (address == null) {
                throw new ArgumentNullException("address");
            }
            this.address = address;
            this.displayName = displayName;
        }

        /// <summary>
        /// Gets the address of the mail box.
        /// </summary>
        public string Address {
            get { return address; }
        }

        /// <summary>
        /// Gets a display name associated with this e-mail address.
        /// </summary>
        public string DisplayName {
            get { return displayName; }
        }

        /// <summary>
        /// Parses a mailbox address that may include a display name.
        /// </summary>
        public static MailAddress Parse(string mailboxAddress) {
            // A null address throws ArgumentNullException in the constructor. An empty string
            // becomes an empty address with a null display name.
            if (string.IsNullOrEmpty(mailboxAddress)) {
                return new MailAddress(mailboxAddress);
            }

            var match = Regex.Match(mailboxAddress.Trim(),
                @"((?<show_name>[^<]*)<)?(?<email>(?<localpart>[^@]+)@(?<domain>[^>]+))(>)?");
            if (match.Success) {
                return new MailAddress(match.Groups["localpart"].Value + "@" + match.Groups["domain"].Value,
                              match.Groups["show_name"].Value);
            }
            // Text with no '@' does not match and is kept unchanged as the address, with a null
            // display name.
            return new MailAddress(mailboxAddress);
        }

        private string address;
        private string displayName;
    }

}
