/*
 * Dialog option flags; SupportButtons and Default both equal 0xe, which is CopyButton |
 * PrintButton | EmailButton.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum MessageBoxExOptions
	{
		None = 0,
		AllowRememberChoice = 0x1,
		CopyButton = 0x2,
		PrintButton = 0x4,
		EmailButton = 0x8,
		DontUseHistory = 0x20,
		SupportButtons = 0xe,
		ScrollableMessage = 0x100,
		Default = 0xe,
	}
}
