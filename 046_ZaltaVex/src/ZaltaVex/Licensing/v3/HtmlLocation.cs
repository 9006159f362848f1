/*
 * HTML placement: top, bottom or inline.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum HtmlLocation
	{
		Top = 0,
		Bottom = 1,
		Inline = 2
	}
}
