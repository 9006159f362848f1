/*
 * Holds the outcome of an unpacking run: a message, a success flag and a return URL. ListStore
 * stores it as JSON and reads it back, and Message starts as an empty string.
 */
namespace Prirador.SharePoint.ZipUtility
{
    public class UnpackingResult
    {
        string m_message = "";
        bool m_success;
        string m_retUrl;

        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        public bool Success
        {
            get { return m_success; }
            set { m_success = value; }
        }

        public string RetUrl
        {
            get { return m_retUrl; }
            set { m_retUrl = value; }
        }
    }
}
