/*
 * Holds a Google user name with access and refresh token strings, stored as given with no expiry
 * tracking or checks. GoogleQueryData inherits it and adds the web part settings.
 */
namespace Prirador.SharePoint.Calendar.Spfx
{
    public class GoogleCredentials
    {
        string _userName;
        string _accessToken;
        string _refreshToken;

        public string userName
        {
            get
            {
                return _userName;
            }

            set
            {
                _userName = value;
            }
        }

        public string accessToken
        {
            get
            {
                return _accessToken;
            }

            set
            {
                _accessToken = value;
            }
        }

        /// <summary>
        /// Set independently of accessToken; nothing here keeps the two in step.
        /// </summary>
        public string refreshToken
        {
            get
            {
                return _refreshToken;
            }

            set
            {
                _refreshToken = value;
            }
        }
    }
}
