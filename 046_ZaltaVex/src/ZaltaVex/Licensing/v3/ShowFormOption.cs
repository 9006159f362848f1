/*
 * When a form is shown; Never is zero and the default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ShowFormOption
	{
		Never,
		Always,
		BeforeExpires,
		AfterExpires,
		FirstTimeAndExpires
	}
}
