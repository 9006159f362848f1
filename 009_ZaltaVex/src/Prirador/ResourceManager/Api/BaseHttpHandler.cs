/*
 * Serves HTTP requests both synchronously and asynchronously. ProcessRequest asks a new
 * RequestRouter for the handler that matches the request and calls its Connect. The asynchronous
 * pair runs that same method on a delegate.
 */
using System;
using System.Web;

namespace Prirador.ResourceManager.Api
{
    public abstract class BaseHttpHandler : IHttpAsyncHandler, IHttpHandler
    {
        protected delegate void AsyncProcessorDelegate(HttpContext context);

        private AsyncProcessorDelegate asyncProcessor = null;

        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            var factory = new RequestRouter();
            var ss = factory.ResolveHandler(context);
            // When the router resolves no handler, nothing is written and the response keeps its
            // defaults.
            ss?.Connect();
        }

        /// <param name="context"></param>
        /// <param name="cb"></param>
        /// <param name="extraData"></param>
        /// <returns></returns>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            // The delegate is kept in a field so that EndProcessRequest can call EndInvoke on the
            // same instance. Because IsReusable is false, each request gets its own handler, so
            // the field is not shared between requests.
            asyncProcessor = new AsyncProcessorDelegate(ProcessRequest);
            return asyncProcessor.BeginInvoke(context, cb, extraData);
        }

        /// <param name="result"></param>
        public void EndProcessRequest(IAsyncResult result)
        {
            this.asyncProcessor.EndInvoke(result);
        }

        public bool IsReusable => false;
    }
}
