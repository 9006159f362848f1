/*
 * Output formats for export, CSV, XML or JSON, numbered 0 to 2.
 */
namespace ZaltaVex.Licensing.v3 {
    internal enum ExportFormat {
        Csv = 0,
        Xml = 1,
        Json = 2,
    }
}
