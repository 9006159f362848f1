/*
 * Provides a SOAP client proxy for one remote Dispatch operation. The synchronous call and the
 * Begin/End pair send the same eight arguments in the same order, and each returns the first
 * element of the response as a byte array.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZaltaVex.Licensing.v3 {
	[WebServiceBinding(Namespace="http://www.xheo.com/licensing/v3_0")]
	public sealed class _LicenseServer: SoapHttpClientProtocol {
		public _LicenseServer() {}

		#region "Service Methods"
		[SoapDocumentMethod("http://www.xheo.com/licensing/v3_0/Dispatch", RequestNamespace="http://www.xheo.com/licensing/v3_0", ResponseNamespace="http://www.xheo.com/licensing/v3_0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public byte[] Dispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt) {
			object[] results = null;
			// Invoke serializes the array positionally against this method's parameters, so the
			// order must match the signature.
			object[] o_results = this.Invoke("Dispatch", new object[] {command, licenseXml, licenseId, limitId, key, clientCulture, properties, salt});
			results = (object[]) o_results;
			return ((byte[])(results[0]));
		}
		
		public IAsyncResult BeginDispatch(string command, byte[] licenseXml, string licenseId, string limitId, string key, string clientCulture, string properties, string salt, AsyncCallback callback, object objectState) {
			string methodName = "Dispatch";
			return this.BeginInvoke(methodName, new object[] {command, licenseXml, licenseId, limitId, key, clientCulture, properties, salt}, callback, objectState);
		}
			
		public byte[] EndDispatch(IAsyncResult result) {
			// The as cast returns null for a non-byte-array result, whereas Dispatch's direct cast
			// would throw.
			return this.EndInvoke(result)[0] as byte[];
		}
		#endregion
	}
}
