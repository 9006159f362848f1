/*
 * A SOAP client proxy for a single Dispatch web method, built on SoapHttpClientProtocol. Dispatch
 * sends a command together with license XML bytes, ids, a key, the client culture, properties and
 * a salt as one wrapped document-literal request, and returns the reply as bytes. BeginDispatch
 * and EndDispatch are the asynchronous pair for the same call.
 */
namespace ZaltaVex.Licensing.v3 {
    using System.Xml.Serialization;
    
    [System.Web.Services.WebServiceBindingAttribute(Namespace="http://www.xheo.com/licensing/v3_0")]
    public sealed class _LicenseServer : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public _LicenseServer() {
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.xheo.com/licensing/v3_0/Dispatch", RequestNamespace="http://www.xheo.com/licensing/v3_0", ResponseNamespace="http://www.xheo.com/licensing/v3_0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public byte[] Dispatch(
                    string command, 
                    byte[] licenseXml, 
                    string licenseId, 
                    string limitId, 
                    string key, 
                    string clientCulture, 
                    string properties, 
                    string salt) {
            	// Invoke serializes the arguments in this order, which must match the method's
            	// parameter list. results[0] is the return value.
            	object[] results = this.Invoke("Dispatch", new object[] {
                        command,
                        licenseXml,
                        licenseId,
                        limitId,
                        key,
                        clientCulture,
                        properties,
                        salt});
            	return ((byte[])(results[0]));
        }
        
        public System.IAsyncResult BeginDispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt, System.AsyncCallback callback, object objectState) {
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
            // Uses an as cast, so a reply that is not a byte array returns null here, while the
            // cast in Dispatch would throw.
            return results[0] as byte[];
        }
    }

}
