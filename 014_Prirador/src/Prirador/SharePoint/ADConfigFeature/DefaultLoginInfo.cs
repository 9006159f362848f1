/*
 * Holds a domain, account and password that JavaScriptSerializer turns into and out of the JSON in
 * the settings list. The parameterless constructor is what deserialization uses, and all three
 * fields start as empty strings rather than null.
 */
namespace Prirador.SharePoint.ADConfigFeature
{
    public class DefaultLoginInfo
    {
        private string domainName = "";

        public DefaultLoginInfo()
        {
        }

        public DefaultLoginInfo(string domainName, string accountName, string password)
        {
            this.domainName = domainName;
            this.accountName = accountName;
            this.password = password;
        }

        private string accountName = "";
        public string AccountName
        {
            get { return accountName; }
            set { accountName = value; }
        }

        private string password = "";
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public string DomainName
        {
            get { return domainName; }
            set { domainName = value; }
        }
    }
}
