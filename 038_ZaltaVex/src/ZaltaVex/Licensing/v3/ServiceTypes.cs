/*
 * Combinable service flags; WebServerOrXmlService equals 2|4, and AnyServerOrService equals 2|4|8.
 */
using System;

namespace ZaltaVex.Licensing.v3;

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
