using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Prirador.SharePoint.Activities.v4.ServiceModel
{
    /// <summary>PriradorDoc's trimming of paragraphs.</summary>
    partial class PriradorDoc
    {
        /// <summary>Drops the empty runs at the end of a paragraph (or of each paragraph of a table).</summary>
        OpenXmlElement TrimParagraph(OpenXmlElement element)
        {
            foreach (var paragraph in new[] { element }.Concat(element.Descendants()).OfType<Paragraph>().ToList())
                while (paragraph.LastChild is Run && paragraph.LastChild.InnerText.Trim().Length == 0 && !paragraph.LastChild.Descendants<Drawing>().Any())
                    paragraph.LastChild.Remove();
            return element;
        }
    }
}
