// Written from its one caller (WordTextReplace): replaces text in a .docx held in a stream (the document is
// rewritten in the same stream), through the Open XML SDK. Text is matched within each text run.
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Prirador.Sharepoint.Activities.Net.Office
{
    /// <summary>Which occurrences WordTextReplace replaces (its ReplaceMode, in this order).</summary>
    public enum SearchMode { All = 0, First = 1, Last = 2 }

    internal class WordProcessor
    {
        private readonly Stream document;

        public WordProcessor(Stream document) { this.document = document; }

        public void SearchAndReplace(string oldValue, string newValue, bool matchCase, SearchMode mode)
        {
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            using (var word = WordprocessingDocument.Open(document, true))
            {
                var texts = word.MainDocumentPart.Document.Body.Descendants<Text>().Where(t => t.Text.IndexOf(oldValue, comparison) >= 0).ToList();
                if (mode == SearchMode.First) texts = texts.Take(1).ToList();
                if (mode == SearchMode.Last) texts = texts.Skip(Math.Max(0, texts.Count - 1)).ToList();
                foreach (var text in texts)
                {
                    var value = text.Text;
                    int at;
                    if (mode == SearchMode.All)
                        for (var from = 0; (at = value.IndexOf(oldValue, from, comparison)) >= 0; from = at + newValue.Length)
                            value = value.Substring(0, at) + newValue + value.Substring(at + oldValue.Length);
                    else
                    {
                        at = mode == SearchMode.First ? value.IndexOf(oldValue, comparison) : value.LastIndexOf(oldValue, comparison);
                        value = value.Substring(0, at) + newValue + value.Substring(at + oldValue.Length);
                    }
                    text.Text = value;
                    text.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
                }
                word.MainDocumentPart.Document.Save();
            }
        }
    }
}
