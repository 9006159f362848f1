/*
 * Calls one remote SOAP operation, "Dispatch", on a licensing web service, either blocking or as a
 * Begin/End asynchronous pair, and returns its reply as a byte array. The constructor sets
 * nothing, so the endpoint URL and other connection settings come from the inherited
 * SoapHttpClientProtocol properties.
 */
namespace ZaltaVex.Licensing.v3 {
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    [System.Web.Services.WebServiceBindingAttribute(Name="_LicenseServer", Namespace="http://www.xheo.com/licensing/v3_0")]
    public sealed class _LicenseServer : System.Web.Services.Protocols.SoapHttpClientProtocol {
        public _LicenseServer() {
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.xheo.com/licensing/v3_0/Dispatch", RequestNamespace="http://www.xheo.com/licensing/v3_0", ResponseNamespace="http://www.xheo.com/licensing/v3_0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public byte[] Dispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt) {
            // The array must follow the parameter order of Dispatch, because Invoke maps its
            // elements onto the method's parameters by position.
            object[] results = this.Invoke("Dispatch", new object[] { command, licenseXml, licenseId, limitId, key, clientCulture, properties, salt });
            // The cast throws if the reply is not a byte array; a null reply stays null.
            return ((byte[])(results[0]));
        }
        
        public System.IAsyncResult BeginDispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt, System.AsyncCallback callback, object objectState) {
            return this.BeginInvoke("Dispatch", new object[] {command, licenseXml, licenseId, limitId, key, clientCulture, properties, salt}, callback, objectState);
        }
        
        /// <summary>
        /// Pass the IAsyncResult that BeginDispatch returned on this same proxy.
        /// </summary>
        public byte[] EndDispatch(System.IAsyncResult result) {
            object[] results = this.EndInvoke(result);
            // Unlike Dispatch, "as" yields null rather than throwing when the reply is not a byte
            // array.
            return results[0] as byte[];
        }
    }
}
