/*
 * Calls the single Dispatch operation of a remote SOAP licensing service, sending a command with
 * license XML bytes, identifiers, a key, client culture, properties and a salt, and returning the
 * reply as a byte array. Dispatch blocks until the reply arrives, while BeginDispatch and
 * EndDispatch split the same call into start and finish. The constructor sets nothing, so the
 * endpoint Url comes from the inherited SoapHttpClientProtocol settings.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ZaltaVex.Licensing.v3 {
    [WebServiceBinding(Namespace="http://www.xheo.com/licensing/v3_0")]
    public sealed class _LicenseServer : SoapHttpClientProtocol {
        public _LicenseServer() {
        }
        [SoapDocumentMethod("http://www.xheo.com/licensing/v3_0/Dispatch", RequestNamespace="http://www.xheo.com/licensing/v3_0", ResponseNamespace="http://www.xheo.com/licensing/v3_0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public byte[] Dispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt) {
            // The array order must match the parameter order, because it fills the wrapped request
            // elements in sequence.
            object[] results = this.Invoke("Dispatch", new object[] {
                        command,
                        licenseXml,
                        licenseId,
                        limitId,
                        key,
                        clientCulture,
                        properties,
                        salt});
            // A direct cast throws if the reply is not a byte array.
            return ((byte[])(results[0]));
        }
        
        public System.IAsyncResult BeginDispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt, System.AsyncCallback callback, object objectState) {
            // Returns at once; pass the returned IAsyncResult to EndDispatch to get the reply.
            return this.BeginInvoke("Dispatch", new object[] {
                        command,
                        licenseXml,
                        licenseId,
                        limitId,
                        key,
                        clientCulture,
                        properties,
                        salt}, callback, objectState);
        }
        
        public byte[] EndDispatch(System.IAsyncResult result) {
            object[] results = this.EndInvoke(result);
            // Unlike Dispatch, the as cast yields null for a non-byte-array reply.
            return (results[0] as byte[]);
        }
    }
}
