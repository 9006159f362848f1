/*
 * Three-state switch: No 0, Yes 1, Default 2, so default(TriBoolValue) is No, not Default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum TriBoolValue
	{
		Default = 2,
		Yes = 1,
		No = 0
	}
}
