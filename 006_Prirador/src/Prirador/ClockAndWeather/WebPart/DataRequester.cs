/*
 * Fetches one URL over HTTP and parses the body as XML. The URL is fixed at construction and read
 * back through Url. GetXmlData makes the network call each time it is invoked, with no caching
 * between calls.
 */
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Xml.XPath;
namespace Prirador.ClockAndWeather.WebPart
{
    public class DataRequester
    {
        #region Private variables
        private string url;

        #endregion
        #region Constructor

        public DataRequester(string url)
        {
            this.url = url;
        }
        #endregion
        #region Public properties

        public string Url
        {
            get
            {
                return url;
            }
        }
        #endregion

        #region Public method

        public XmlDocument GetXmlData()
        {
            StringBuilder responseData = new StringBuilder();
            
            //Create the request to the supplied URL.

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            //Get response.

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            if (HttpStatusCode.OK == response.StatusCode)
            {
                // Open data stream.

                Stream stream = response.GetResponseStream();
 
                // The body is always decoded as UTF-8, whatever charset the response headers name.
                Encoding enc = Encoding.GetEncoding("utf-8");

                StreamReader streamReader = new StreamReader(stream, enc);

                // Read the data.

                char[] data = new char[2048];

                // Reads in chunks of up to 2048 characters until Read returns 0, so a
                // 5000-character body arrives as 2048, 2048 and 904 characters.
                int chars = streamReader.Read(data, 0, 2048);

                while (chars > 0)
                {
                    string tmp = new string(data, 0, chars);

                    responseData.Append(tmp);
                    chars = streamReader.Read(data, 0, 2048);

                }
                response.Close();
                streamReader.Close();
            }

            XmlDocument document = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities that the document
            // refers to.
            document.XmlResolver = null;
            document.LoadXml(responseData.ToString());
            return document;
        }
        #endregion
    }
}
