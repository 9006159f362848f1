/*
 * Posts a ProductsReport as JSON over HTTP to the address in the "Prirador.ReportService" app
 * setting, or to a local default when that setting is absent.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Prirador.CA.WLM.Reports
{
    class ReportSender
    {
        const string hostName = "team.example";

        internal ReportSender()
        {

        }

        internal void Send(ProductsReport report)
        {
            byte[] data = new UTF8Encoding().GetBytes(report.ToJSON());

            var request = (HttpWebRequest) WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["Prirador.ReportService"] ?? "http://127.0.0.1:8090/api/report");
            request.Method = "POST";
            request.KeepAlive = false;
            request.ContentType = "application/json";
            // Length is the UTF-8 byte count, not the character count, so non-ASCII names still
            // match the body.
            request.ContentLength = data.Length;
            request.Timeout = 60000;
            request.Headers.Add("Prirador-Secret", "<report-service-secret>");
            request.GetRequestStream().Write(data, 0, data.Length);
            // GetResponse throws WebException on a timeout (60 s above) or an error status, so
            // failures reach the caller.
            request.GetResponse();
        }
    }
}
