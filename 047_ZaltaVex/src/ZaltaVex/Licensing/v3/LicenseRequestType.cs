/*
 * Request kinds numbered 0 to 6 in sequence, with Failed set far apart at 0x80000.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum LicenseRequestType
	{
		None = 0,
		Start = 1,
		Pause = 2,
		Resume = 3,
		Stop = 4,
		Restart = 5,
		Complete = 6,
		Failed = 0x80000
	}
}
