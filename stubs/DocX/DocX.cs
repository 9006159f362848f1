// Stand-in for Novacode DocX (Cathal Coffey's library; no NuGet package of it is served here): load a .docx from a
// stream, its paragraphs (body, headers, footers), find/insert/remove text in a paragraph, replace text, and save back
// into the stream it came from. Built over DocumentFormat.OpenXml; called members only. Not DocX.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Novacode
{
    public abstract class Container
    {
        private readonly OpenXmlElement root;
        internal Container(OpenXmlElement root) { this.root = root; }

        public List<Paragraph> Paragraphs { get { return root.Descendants<W.Paragraph>().Select(p => new Paragraph(p)).ToList(); } }

        /// <summary>Replaces every match of the pattern in each paragraph (last match first, so earlier indexes stay).</summary>
        public virtual void ReplaceText(string searchValue, string newValue, bool trackChanges = false, RegexOptions options = RegexOptions.None)
        {
            foreach (var paragraph in Paragraphs)
                foreach (Match match in Regex.Matches(paragraph.Text, searchValue, options).Cast<Match>().Reverse())
                {
                    // trackChanges is handed on, but InsertText and RemoveText ignore it and
                    // rewrite the text in place. Novacode DocX records the edit as a tracked
                    // insertion and deletion when trackChanges is true.
                    paragraph.InsertText(match.Index + match.Length, newValue, trackChanges);
                    paragraph.RemoveText(match.Index, match.Length, trackChanges);
                }
        }
    }

    public class Header : Container { internal Header(OpenXmlElement root) : base(root) { } }
    public class Footer : Container { internal Footer(OpenXmlElement root) : base(root) { } }
    public class Headers { public Header first, even, odd; }
    public class Footers { public Footer first, even, odd; }

    public class Paragraph
    {
        private readonly W.Paragraph paragraph;
        internal Paragraph(W.Paragraph paragraph) { this.paragraph = paragraph; }

        private List<W.Text> Texts { get { return paragraph.Descendants<W.Text>().ToList(); } }

        public string Text { get { return string.Concat(Texts.Select(t => t.Text)); } }

        public List<int> FindAll(string str, RegexOptions options)
        {
            return Regex.Matches(Text, Regex.Escape(str), options).Cast<Match>().Select(m => m.Index).ToList();
        }

        public void InsertText(int index, string value, bool trackChanges = false)
        {
            var texts = Texts;
            if (texts.Count == 0) { paragraph.AppendChild(new W.Run(new W.Text(value) { Space = SpaceProcessingModeValues.Preserve })); return; }
            foreach (var text in texts)
            {
                if (index <= text.Text.Length) { text.Text = text.Text.Insert(index, value); text.Space = SpaceProcessingModeValues.Preserve; return; }
                index -= text.Text.Length;
            }
            texts.Last().Text += value;
        }

        public void RemoveText(int index, int count, bool trackChanges = false)
        {
            foreach (var text in Texts)
            {
                if (count == 0) return;
                if (index < text.Text.Length)
                {
                    var n = Math.Min(count, text.Text.Length - index);
                    text.Text = text.Text.Remove(index, n);
                    text.Space = SpaceProcessingModeValues.Preserve;
                    count -= n;
                    index = 0;
                }
                else index -= text.Text.Length;
            }
        }
    }

    public class DocX : Container, IDisposable
    {
        private readonly Stream stream;
        private readonly MemoryStream buffer;
        private readonly WordprocessingDocument document;

        private DocX(Stream stream, MemoryStream buffer, WordprocessingDocument document) : base(document.MainDocumentPart.Document.Body)
        {
            this.stream = stream;
            this.buffer = buffer;
            this.document = document;
            Headers = new Headers();
            Footers = new Footers();
            var section = document.MainDocumentPart.Document.Body.Elements<W.SectionProperties>().LastOrDefault();
            if (section == null) return;
            foreach (var reference in section.Elements<W.HeaderReference>())
            {
                var header = new Header(((HeaderPart)document.MainDocumentPart.GetPartById(reference.Id)).Header);
                if (reference.Type == W.HeaderFooterValues.First) Headers.first = header; else if (reference.Type == W.HeaderFooterValues.Even) Headers.even = header; else Headers.odd = header;
            }
            foreach (var reference in section.Elements<W.FooterReference>())
            {
                var footer = new Footer(((FooterPart)document.MainDocumentPart.GetPartById(reference.Id)).Footer);
                if (reference.Type == W.HeaderFooterValues.First) Footers.first = footer; else if (reference.Type == W.HeaderFooterValues.Even) Footers.even = footer; else Footers.odd = footer;
            }
        }

        public Headers Headers { get; private set; }
        public Footers Footers { get; private set; }

        public static DocX Load(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(buffer);
            buffer.Position = 0;
            return new DocX(stream, buffer, WordprocessingDocument.Open(buffer, true));
        }

        /// <summary>Replaces in the headers, the body and the footers.</summary>
        public override void ReplaceText(string searchValue, string newValue, bool trackChanges = false, RegexOptions options = RegexOptions.None)
        {
            foreach (Container container in new Container[] { Headers.first, Headers.even, Headers.odd, Footers.first, Footers.even, Footers.odd })
                if (container != null) container.ReplaceText(searchValue, newValue, trackChanges, options);
            base.ReplaceText(searchValue, newValue, trackChanges, options);
        }

        /// <summary>Writes the document back into the stream it was loaded from.</summary>
        public void Save()
        {
            foreach (var header in document.MainDocumentPart.HeaderParts) header.Header.Save();
            foreach (var footer in document.MainDocumentPart.FooterParts) footer.Footer.Save();
            document.MainDocumentPart.Document.Save();
            // Closing the package means this DocX cannot be edited or saved again after Save,
            // whereas Novacode DocX lets the same document be saved more than once.
            document.Close();
            stream.Position = 0;
            stream.SetLength(0);
            buffer.Position = 0;
            buffer.CopyTo(stream);
        }

        public void Dispose() { document.Dispose(); }
    }
}
