/*
 * Combinable flags; WebServerOrXmlService (6) and AnyServerOrService (14) are ready-made unions.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum ServiceTypes
	{
		NotSet = 0,
		NotService = 1,
		WebServer = 2,
		XmlWebService = 4,
		NTService = 8,
		Custom = 0x10,
		WebServerOrXmlService = 6,
		AnyServerOrService = 0xE
	}
}
