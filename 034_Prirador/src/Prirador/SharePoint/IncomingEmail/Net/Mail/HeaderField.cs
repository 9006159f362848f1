/*
 * Plain holder for one header entry. The constructor maps alias to Value, enabled to IsPrimary,
 * empty to IsHidden and instruction to Parent, and checks none of them.
 */
using Prirador.SharePoint.IncomingEmail.Net.Mail;


namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
    internal class HeaderField
    {
        #region Vars

        internal bool IsPrimary { get; set; }
        internal AddressListParser Parent { get; set; }
        internal string Value { get; set; }
        internal bool IsHidden { get; set; }
        #endregion

        #region Constructors

        internal HeaderField(string alias, bool enabled, bool empty, AddressListParser instruction)
        {
            Value = alias;
            IsPrimary = enabled;
            Parent = instruction;
            IsHidden = empty;
        }

        #endregion
    }
}
