/*
 * Fetches the body of an HTTP GET response and returns it either as raw text or parsed into an
 * XmlDocument. The URL is fixed at construction. GetXmlData stores a body that cannot be parsed in
 * ErrorMessage and returns null, while GetData returns the body unchanged. Both read the response
 * as UTF-8 in 2048-character chunks, and any exception from GetResponse reaches the caller.
 */
using System.Net;
using System.Text;
using System.Xml;
using System.IO;

namespace Prirador.ClockAndWeather
{
    public class DataRequester
    {
        private readonly string _requestUrl;
        /// <summary>
        /// Set only by GetXmlData when the body is not XML. It holds that body text, which is empty
        /// when the status was not OK.
        /// </summary>
        private string _errorMessage;


        public DataRequester(string url)
        {
            _requestUrl = url;
        }

        public string Url { get { return _requestUrl; } }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }


        public XmlDocument GetXmlData()
        {
            var builder = new StringBuilder();
            // The fixed parameter is appended with "&", so the URL given to the constructor must
            // already contain a query string.
            var request = (HttpWebRequest)WebRequest.Create(_requestUrl+"&src=outlook");
            var response = (HttpWebResponse)request.GetResponse();

            // For any status other than OK nothing is read and the builder stays empty, which
            // makes the parse below fail.
            if (HttpStatusCode.OK == response.StatusCode)
            {
                Stream receiveStream = response.GetResponseStream();
                Encoding encode = Encoding.GetEncoding("utf-8");

                // Pipes the stream to a higher level stream reader with the required encoding format. 
                if (receiveStream != null)
                {
                    var readStream = new StreamReader(receiveStream, encode);
                    var read = new char[2048];
                    int count = readStream.Read(read, 0, 2048);

                    // Read returns 0 at the end of the stream, which ends the loop. Each chunk is
                    // appended as it is read.
                    while (count > 0)
                    {
                        string str = new string(read, 0, count);
                        builder.Append(str);
                        count = readStream.Read(read, 0, 2048);
                    }
                    response.Close();
                    readStream.Close();
                }
            }

            var doc = new XmlDocument();
            try
            {
                // An empty or non-XML body throws here. The catch keeps that text in ErrorMessage
                // and returns null instead of rethrowing.
                doc.LoadXml(builder.ToString());
            }
            catch
            {
                ErrorMessage = builder.ToString();
                return null;
            }
            return doc;
        }

        public string GetData()
        {
            var builder = new StringBuilder();
            var request = (HttpWebRequest)WebRequest.Create(_requestUrl);
            var response = (HttpWebResponse)request.GetResponse();

            if (HttpStatusCode.OK == response.StatusCode)
            {
                Stream receiveStream = response.GetResponseStream();
                Encoding encode = Encoding.GetEncoding("utf-8");

                // Pipes the stream to a higher level stream reader with the required encoding format. 
                if (receiveStream != null)
                {
                    var readStream = new StreamReader(receiveStream, encode);
                    var read = new char[2048];
                    int count = readStream.Read(read, 0, 2048);

                    while (count > 0)
                    {
                        string str = new string(read, 0, count);
                        builder.Append(str);
                        count = readStream.Read(read, 0, 2048);
                    }
                    response.Close();
                    readStream.Close();
                }
            }

            // Returns an empty string when the status was not OK or the stream was null.
            return builder.ToString();
        }
    }
}
