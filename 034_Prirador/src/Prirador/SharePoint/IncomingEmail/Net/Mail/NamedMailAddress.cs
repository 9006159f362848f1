/*
 * Mail address with an optional display name and encoding. It checks its input by building a
 * System.Net.Mail.MailAddress and stores only the parsed address. ToMailAddress builds the
 * framework type back from the stored parts, and ToString renders the quoted-name form.
 */
using System.Text;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
  internal class NamedMailAddress
    {
        private string axm;

        private string axn;

        private Encoding axo;

        public string Address
        {
            get { return axm; }
            internal set
            {
                // Keeps only the parsed address part, so a value written with a display name and
                // angle brackets is stored as the bare address. Invalid input throws here and
                // leaves axm unchanged.
                axm = new System.Net.Mail.MailAddress(value).Address;
            }
        }

        public string DisplayName
        {
            get { return axn; }
            internal set { axn = value; }
        }

        internal Encoding Encoding
        {
            get { return axo; }
            set { axo = value; }
        }

        public NamedMailAddress(string address)
        {
            // ensure address is valid
            new System.Net.Mail.MailAddress(address);

            this.Address = address;
        }

        public NamedMailAddress(string address, string displayName)
        {
            // ensure parameters are valid
            new System.Net.Mail.MailAddress(address, displayName);

            this.Address = address;
            this.DisplayName = displayName;
        }

        public NamedMailAddress(string address, string displayName, Encoding displayNameEncoding)
        {
            // ensure parameters are valid
            new System.Net.Mail.MailAddress(address, displayName, displayNameEncoding);

            this.Address = address;
            this.DisplayName = displayName;
            // Stored as given and used again only by ToMailAddress; ToString ignores it.
            this.Encoding = displayNameEncoding;
        }

        public System.Net.Mail.MailAddress ToMailAddress()
        {
            return new System.Net.Mail.MailAddress(this.Address, this.DisplayName, this.Encoding);
        }

        public override string ToString()
        {
            // With a non-empty display name the result is that name in double quotes, a space,
            // then the address in angle brackets. A null or empty name gives the address alone.
            if (this.DisplayName != null && this.DisplayName.Length > 0)
            {
                return string.Format("\"{0}\" <{1}>", this.DisplayName, this.Address);
            }
            else
            {
                return string.Format(this.Address);
            }
        }
    }
}
