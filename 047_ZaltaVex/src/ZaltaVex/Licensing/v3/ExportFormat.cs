/*
 * Export format choice; None is the zero default, then Xml and Binary.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ExportFormat
	{
		None,
		Xml,
		Binary
	}
}
