// Written from its one caller (ConvertInfoPathToPDF): saves an InfoPath form as a PDF. Here there is no InfoPath
// Forms Services to render the form's view, so the form's data is rendered in its plainest form: one line per
// field ("field: value"), in document order, on PDF pages, saved at the destination URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Prirador.Sharepoint.Activities.Net.Converting.InfoPath.Model;

namespace Prirador.Sharepoint.Activities.Net.Converting.InfoPath.Model
{
    /// <summary>
    /// The destination is a full URL, used both to open its site and as the new file's URL.
    /// </summary>
    internal class ConvertInfopathToPDFArgs
    {
        public string FormUrl { get; set; }
        public string ViewName { get; set; }
        public string DestinationPath { get; set; }
    }
}

namespace Prirador.Sharepoint.Activities.Net.Converting
{
    internal class InfoPathService : IDisposable
    {
        /// <summary>
        /// Passed to Files.Add and decides whether an existing file at the destination is replaced.
        /// </summary>
        private readonly bool overwrite;

        public InfoPathService(bool overwrite) { this.overwrite = overwrite; }

        public void SaveInfoPathFormViewAsPDF(ConvertInfopathToPDFArgs args)
        {
            XDocument form;
            // The form is opened in its own site and web, and both are disposed once the XML is
            // loaded.
            using (var site = new SPSite(args.FormUrl))
            using (var web = site.OpenWeb())
            using (var stream = web.GetFile(new Uri(args.FormUrl).AbsolutePath).OpenBinaryStream())
                form = XDocument.Load(stream);
            // Only leaf elements become lines, because a parent's Value would repeat its
            // children's text. Namespace prefixes and attributes are left out. For example,
            // <my:a><my:b>1</my:b></my:a> gives "b: 1".
            var lines = form.Root.DescendantsAndSelf().Where(e => !e.HasElements).Select(e => e.Name.LocalName + ": " + e.Value).ToList();
            // The destination URL opens its own site, which can differ from the form's.
            using (var site = new SPSite(args.DestinationPath))
            using (var web = site.OpenWeb())
                web.Files.Add(args.DestinationPath, Pdf(lines), overwrite);
        }

        /// <summary>A PDF of text lines, 50 lines a page, in Helvetica.</summary>
        private static byte[] Pdf(IList<string> lines)
        {
            // The page count is the line count divided by 50 and rounded up, with at least one
            // page. So 0 lines give one blank page, and 120 lines give pages of 50, 50 and 20.
            var pages = Enumerable.Range(0, Math.Max(1, (lines.Count + 49) / 50)).Select(p => lines.Skip(p * 50).Take(50).ToList()).ToList();
            // Object n sits at index n-1: 1 is the catalog, 2 is the page tree (filled once the
            // pages are known), and 3 is the font.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (var page in pages)
            {
                // Sets font F1 at 10 pt, starts at (50, 800) and uses 14 pt leading. Each ' moves
                // down one line before drawing, so 50 lines run from 786 down to 100.
                var text = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL");
                // Backslashes are escaped before parentheses, so the backslashes added for
                // parentheses are not doubled.
                foreach (var line in page) text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
                text.Append(" ET");
                // ASCII encoding turns each non-ASCII character into a single '?' byte, so /Length
                // matches the bytes written.
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(text.ToString()) + " >>\nstream\n" + text + "\nendstream");
                // After the stream is added, objects.Count is that stream's object number, and the
                // page added next gets the following number, e.g. 4 and 5 for the first page.
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                // Records the byte offset of each object's header, taken before it is written, for
                // the xref table.
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            // Entry 0 is the head of the free list, and /Size counts it too, hence objects.Count +
            // 1.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            // Each entry is a 10-digit offset with generation 0, marked in use; with the trailing
            // space and newline it is exactly 20 bytes.
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        public void Dispose() { }
    }
}
