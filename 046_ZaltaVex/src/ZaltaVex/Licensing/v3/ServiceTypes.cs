/*
 * Service flags; WebServerOrXmlService is 0x6 and AnyServerOrService is 0xE, unions that leave out
 * NotService and Custom.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum ServiceTypes
	{
		NotSet = 0x0,
		NotService = 0x1,
		WebServer = 0x2,
		XmlWebService = 0x4,
		NTService = 0x8,
		Custom = 0x10,
		WebServerOrXmlService = WebServer | XmlWebService,
		AnyServerOrService = WebServer | XmlWebService | NTService,
	}
}
