/*
 * A single user match returned by SearchUsersService. JavaScriptSerializer turns it into JSON with
 * the properties Name, Login and IsActive.
 */
namespace Prirador.SharePoint.ADConfigFeature
{
    public class UserSearchResult
    {
        private string _name;
        private string _login;
        private bool _isActive;

        public string Name {
            get { return _name; }
            set { _name = value; }
        }
        public string Login {
            get { return _login; }
            set { _login = value; }
        }

        public bool IsActive {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public UserSearchResult(){}

        /// <summary>
        /// Name is the display text, Login is the sAMAccountName, and IsActive is false for entries
        /// found to be disabled.
        /// </summary>
        public UserSearchResult(string name, string login, bool isActive)
        {
            this.Name = name;
            this.Login = login;
            this.IsActive = isActive;
        }
    }
}
