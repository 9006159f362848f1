/*
 * Sound choices, each a single bit from 1 to 0x100, with NotSet as zero.
 */
namespace ZaltaVex.Licensing.v3 {
	public enum SoundEvent { 
    NotSet, 
    NoSound = 1, 
    SystemAsterisk = 2, 
    SystemExclamation = 4, 
    SystemExit = 8, 
    SystemHand = 0x10,
    SystemNotification = 0x20, 
    SystemQuestion = 0x40, 
    SystemStart = 0x80, 
    SystemDefault = 0x100, 
	}
}
