/*
 * Where HTML content is placed: at the top, at the bottom, or inline.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum HtmlLocation { 
    Top, 
    Bottom, 
    Inline, 
	}
}
