// Stand-in for NotesFor.HtmlToOpenXml (Olivier Nizet's HTML to Open XML converter; no NuGet package of it is served here):
// Parse turns HTML into Word paragraphs of plain text, one a <p>, <br>, <li> or heading (and <div> when asked); each <img>
// is offered to ProvisionImage (its data is not placed in the document). Called members only. Not that library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace NotesFor.HtmlToOpenXml
{
    public enum ImageProcessing { AutomaticDownload, ManualProvisioning, Ignore }

    public class ProvisionImageEventArgs : EventArgs
    {
        public ProvisionImageEventArgs(Uri imageUrl) { ImageUrl = imageUrl; }
        public Uri ImageUrl { get; private set; }
        public byte[] Data { get; private set; }
        public void Provision(byte[] data) { Data = data; }
    }

    public class HtmlConverter
    {
        private readonly MainDocumentPart mainPart;
        public HtmlConverter(MainDocumentPart mainPart) { this.mainPart = mainPart; }

        public bool ConsiderDivAsParagraph { get; set; }
        public ImageProcessing ImageProcessing { get; set; }
        public event EventHandler<ProvisionImageEventArgs> ProvisionImage;

        public IList<OpenXmlCompositeElement> Parse(string html)
        {
            if (ImageProcessing == ImageProcessing.ManualProvisioning && ProvisionImage != null)
                foreach (Match img in Regex.Matches(html, "<img[^>]*\\ssrc=[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase))
                {
                    Uri url;
                    if (Uri.TryCreate(img.Groups[1].Value, UriKind.RelativeOrAbsolute, out url)) ProvisionImage(this, new ProvisionImageEventArgs(url));
                }
            var breaks = ConsiderDivAsParagraph ? "p|div|br|li|h[1-6]|tr" : "p|br|li|h[1-6]|tr";
            var text = Regex.Replace(html, "<(/?)(" + breaks + ")\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            return text.Split('\n').Select(line => HttpUtility.HtmlDecode(line).Trim()).Where(line => line.Length > 0)
                .Select(line => (OpenXmlCompositeElement)new Paragraph(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve }))).ToList();
        }
    }
}
