/*
 * Algorithm choices; NotSet is the zero default, followed by nine named values.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum CodeAlgorithm
	{
		NotSet,
		Custom1,
		Custom2,
		Custom3,
		Custom4,
		SerialNumber,
		ActivationCode,
		Simple,
		Basic,
		Advanced
	}
}
