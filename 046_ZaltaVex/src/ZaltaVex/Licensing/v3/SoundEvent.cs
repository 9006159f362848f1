/*
 * Sound choices, each on its own bit from 0x1 to 0x100; NotSet is zero.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum SoundEvent
	{
		NotSet = 0,
		NoSound = 0x1,
		SystemAsterisk = 0x2,
		SystemExclamation = 0x4,
		SystemExit = 0x8,
		SystemHand = 0x10,
		SystemNotification = 0x20,
		SystemQuestion = 0x40,
		SystemStart = 0x80,
		SystemDefault = 0x100,
	}
}
