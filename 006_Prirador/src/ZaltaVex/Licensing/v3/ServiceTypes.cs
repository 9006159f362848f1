/*
 * Bit flags for the kind of host process.
 */
using System;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3 {
	[Flags]
	internal enum ServiceTypes {
		NotSet = 0,
		NotService = 0x1,
		WebServer = 0x2,
		XmlWebService = 0x4,
		NTService = 0x8,
		Custom = 0x10,
		WebServerOrXmlService = WebServer | XmlWebService,
		/// <summary>
		/// Equals 0xE: web server, XML web service and NT service.
		/// </summary>
		AnyServerOrService = WebServerOrXmlService | NTService
	}
}
