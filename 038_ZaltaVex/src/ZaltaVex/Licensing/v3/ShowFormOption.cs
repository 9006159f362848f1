/*
 * When a form is shown; Never is 0, the default value.
 */
namespace ZaltaVex.Licensing.v3;

internal enum ShowFormOption
{
	Never,
	Always,
	BeforeExpires,
	AfterExpires,
	FirstTimeAndExpires
}
