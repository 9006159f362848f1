using System;
using System.Dynamic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security;
using Microsoft.Win32;
#if !NOUI			
	using System.Windows.Forms;
#endif

namespace ZaltaVex.Licensing.v3 {
	internal enum MachineProfileEntryType {
		FarmID = 10,
		ServerID,
		TypeMask = 0x0FFFFFFF,
		PartialFlag = 0x40000000
	}

	internal enum MachineType {
		Any = 0,
		Desktop = 1,
		Laptop = 2
	}

	[Flags]
	internal enum OSEditions {
		NotSet = 0,
		Workstation = 0x1,
		Server = 0x2,
		TabletPC = 0x4,
		MediaCenter = 0x8,
		DomainController = 0x10,
		ThirtyTwoBit = 0x20000,
		SixtyFourBit = 0x10000,
		Home = 0x100000,
		Professional = 0x200000
	}
}
