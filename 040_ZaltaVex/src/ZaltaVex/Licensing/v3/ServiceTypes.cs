/*
 * Hosting kind flags; WebServerOrXmlService is 6 and AnyServerOrService is 14, and neither
 * includes NotService or Custom.
 */
namespace ZaltaVex.Licensing.v3 {
  [System.Flags]
  internal enum ServiceTypes { 
    NotSet = 0, 
    NotService = 1, 
    WebServer = 2, 
    XmlWebService = 4, 
    NTService = 8, 
    Custom = 0x10, 
    WebServerOrXmlService = WebServer | XmlWebService, 
    AnyServerOrService = WebServer | XmlWebService | NTService,
	}
}
