/*
 * A yes/no setting with a third Default state numbered 2.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum TriBoolValue {
		Default = 2,
		Yes = 1,
		No = 0
	}
}
