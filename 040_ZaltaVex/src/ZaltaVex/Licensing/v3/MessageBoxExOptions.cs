/*
 * Message box option flags; SupportButtons and Default both equal 14, the copy, print and email
 * buttons together.
 */
namespace ZaltaVex.Licensing.v3 {
	[System.Flags]
  internal enum MessageBoxExOptions { 
    None = 0, 
    AllowRememberChoice = 1, 
    CopyButton = 2, 
    PrintButton = 4, 
    EmailButton = 8, 
    DontUseHistory = 0x20, 
    SupportButtons = 14, 
    ScrollableMessage = 0x100, 
    Default = 0xE,
	}
}
