// Stand-in for the vendor's licence/activation server (CheckSubscription.asmx and the like): a listener on
// 127.0.0.1 that refuses every request, answering "NOT FOUND" as the service does for an unknown subscription.
// The addresses the code names are never called; the setting "Prirador.LicenseServer" points here. Not the vendor's server.
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public static class RefusingLicenseServer
    {
        public const string Url = "http://127.0.0.1:8090/";
        private static HttpListener listener;

        /// <summary>
        /// Starts listening once; later calls do nothing. Where another process of this machine (another host or
        /// test run) already listens there, that one refuses in its place.
        /// </summary>
        public static void Start()
        {
            lock (Url)
            {
                if (listener != null) return;
                listener = new HttpListener();
                listener.Prefixes.Add(Url);
                try { listener.Start(); }
                catch (System.Net.Sockets.SocketException) { return; }
                catch (HttpListenerException) { return; }
                new Thread(Serve) { IsBackground = true }.Start();
            }
        }

        private static void Serve()
        {
            var refusal = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><string xmlns=\"http://tempuri.org/\">NOT FOUND</string>");
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(refusal, 0, refusal.Length);
                context.Response.Close();
            }
        }
    }
}
