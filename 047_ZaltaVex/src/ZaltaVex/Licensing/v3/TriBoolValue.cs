/*
 * No and Yes are 0 and 1, so Default (2) is a third state.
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
