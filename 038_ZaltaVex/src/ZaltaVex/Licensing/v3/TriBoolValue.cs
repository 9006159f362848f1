/*
 * Three-way choice; No is 0, so default(TriBoolValue) is No, not Default.
 */
namespace ZaltaVex.Licensing.v3;

internal enum TriBoolValue
{
	No,
	Yes,
	Default
}
