/*
 * Edits a Word document held in a stream, either by replacing text or by rewriting content
 * controls found by their alias. Text replacement loads the stream with Novacode DocX and saves it
 * back. Control updates open the same stream with the Open XML SDK and take each matching
 * control's content element. They build new runs from plain text, or from HTML converted to Open
 * XML, and splice them into a run-, block- or cell-level container, trimming trailing blank lines.
 * Images inside HTML are read from SharePoint by absolute URL under the current user's token, and
 * every call reads and writes the one shared stream.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using NotesFor.HtmlToOpenXml;

namespace Prirador.SharePoint.Activities.v4.ServiceModel
{
    partial class PriradorDoc
    {
        /// <summary>
        /// The document package that every operation reads from and writes its edits back into.
        /// </summary>
        Stream stream;

        /// <summary>
        /// Only stores the stream; nothing is parsed until ReplaceText or UpdateControl is called.
        /// </summary>
        internal PriradorDoc(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// First and Last replace a single occurrence through ReplaceOccurencie, while any other
        /// mode replaces every match in one DocX call, where matchCase false becomes
        /// RegexOptions.IgnoreCase.
        /// </summary>
        internal void ReplaceText(string search, string replace, bool matchCase, ReplaceMode mode = ReplaceMode.All)
        {
            using (Novacode.DocX doc = Novacode.DocX.Load(stream))
            {
                switch (mode)
                {
                    case ReplaceMode.First: 
                    case ReplaceMode.Last:
                        ReplaceOccurencie(doc, search, replace, matchCase, mode);
                        break;
                    default: doc.ReplaceText(search, replace, false, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase); break;
                }
                // Without Save the edits are dropped when the using block disposes the document,
                // and the stream keeps its old content.
                doc.Save();
            }
        }

        /// <summary>
        /// Rewrites every content control whose alias equals controlName under a case-sensitive
        /// invariant-culture compare, so several controls sharing one title are all given the same
        /// value; no match leaves the document unchanged.
        /// </summary>
        internal void UpdateControl(string controlName, string newValue, ValueType valueType = ValueType.PlainText)
        {
            // http://msdn.microsoft.com/en-us/library/office/cc850840.aspx
            // https://social.msdn.microsoft.com/Forums/office/en-US/8f138223-dedc-45b7-b2a5-a1415e34df39
            using (WordprocessingDocument doc = WordprocessingDocument.Open(stream, true))
            {
                // Reverse buffers the whole sequence before the loop starts, so the updates below
                // change the tree without disturbing an enumeration that is still running over it.
                var contentControls = doc.ContentControls().OfType<SdtElement>().Reverse();
                foreach (SdtElement ctrl in contentControls)
                {
                    var aliases = ctrl.SdtProperties.Elements<SdtAlias>();
                    var alias = aliases.FirstOrDefault(a => a.Val.Value.Equals(controlName, StringComparison.InvariantCulture));
                    if (alias != null)
                    {
                        UpdateControl(doc, ctrl, newValue, valueType);
                    }
                }
                doc.Close();
            }
        }

        /// <summary>
        /// Classifies the control from its properties, adjusts the value for checkboxes, builds
        /// replacement content from plain text or HTML, and hands it to the overload that matches
        /// the control's content element.
        /// </summary>
        void UpdateControl(WordprocessingDocument doc, SdtElement control, String newValue, ValueType type)
        {
            bool isText = control.SdtProperties.Elements<SdtContentText>().Count() == 1;
            bool isPicture = control.SdtProperties.Elements<SdtContentPicture>().Count() == 1;
            bool isComboBox = control.SdtProperties.Elements<SdtContentComboBox>().Count() == 1;
            bool isDropDown = control.SdtProperties.Elements<SdtContentDropDownList>().Count() == 1;
            bool isCheckBox = control.SdtProperties.Elements<DocumentFormat.OpenXml.Office2010.Word.SdtContentCheckBox>().Any();

            // HTML is only honoured for rich-text controls; text, picture, combo box, drop-down
            // and checkbox controls always get the value as plain text.
            if (type == ValueType.Html)
            {
                if (isPicture || isComboBox || isDropDown || isText || isCheckBox)
                {
                    type = ValueType.PlainText;
                }
            }

            // For a checkbox this sets the checked state and swaps newValue for the state's glyph
            // character, so the plain-text path below writes that symbol.
            if (isCheckBox)
            {
                UpdateCheckBoxControl(control, ref newValue);
            }

            // Only the first block, run or cell content element is used; a control without one
            // keeps its content, and only a checkbox's state still changes.
            var contentElement = control
                .Elements()
                .Where(e => e is SdtContentBlock || e is SdtContentRun || e is SdtContentCell)
                .FirstOrDefault();

            if (contentElement != null)
            {
                OpenXmlElement[] newContent = null;
                switch (type)
                {
                    case ValueType.PlainText:
                        // The new run copies the RunProperties of the first existing run, so the
                        // replacement keeps that run's font and style; the copy is taken before
                        // the old runs are removed below.
                        var newRun = new Run();
                        var firstRun = contentElement.Descendants<Run>().FirstOrDefault();
                        if (firstRun != null)
                        {
                            var runProp = firstRun.Descendants<RunProperties>().FirstOrDefault();
                            if (runProp != null)
                            {
                                newRun.Append(runProp.Clone());
                            }
                        }
                        newRun.Append(new Text(newValue));
                        newContent = new[] { newRun };
                        break;
                    case ValueType.Html:
                        // Div elements become paragraphs, and images are not downloaded by the
                        // converter but supplied through HtmlConverter_ProvisionImage.
                        var converter = new HtmlConverter(doc.MainDocumentPart);
                        converter.ConsiderDivAsParagraph = true;
                        converter.ImageProcessing = ImageProcessing.ManualProvisioning;
                        converter.ProvisionImage += HtmlConverter_ProvisionImage;
                        newContent = converter.Parse(newValue).ToArray();
                        break;
                }
                // https://code.msdn.microsoft.com/Replace-content-control-82d537f0
                contentElement.RemoveAllChildren<Run>();
                // RemoveAllChildren only drops direct Run children here; the block and cell
                // overloads also clear paragraphs and tables themselves.
                if (contentElement is SdtContentRun)
                {
                    UpdateControl((SdtContentRun)contentElement, newContent);
                }
                else if (contentElement is SdtContentBlock)
                {
                    UpdateControl((SdtContentBlock)contentElement, newContent);
                }
                else if (contentElement is SdtContentCell)
                {
                    UpdateControl((SdtContentCell)contentElement, newContent);
                }
            }
        }

        /// <summary>
        /// Supplies image bytes for the HTML converter by opening the image's site and file from
        /// its absolute URL; when ImageUrl is null nothing is provisioned.
        /// </summary>
        private void HtmlConverter_ProvisionImage(object sender, ProvisionImageEventArgs e)
        {
            SPSecurity.CodeToRunElevated elevated = null;
            if (e.ImageUrl != null)
            {
                // The URL alone has to locate the site, so a relative URL has nothing to resolve
                // against and is rejected.
                if (!e.ImageUrl.IsAbsoluteUri)
                {
                    throw new Exception("Relative URLs are not supported");
                }
                if (elevated == null)
                {
                    elevated = () =>
                    {
                        // The site is opened with the current user's token, so the image is read
                        // with that user's permissions, and SPContext.Current has to be available.
                        using (SPSite site = new SPSite(e.ImageUrl.AbsoluteUri, SPContext.Current.Web.CurrentUser.UserToken))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                var file = OpenFile(web, e.ImageUrl.AbsolutePath);
                                if (file != null)
                                {
                                    // OpenFile has already checked existence, access and size, so
                                    // only files that pass those checks get their bytes handed to
                                    // the converter.
                                    e.Provision(file.OpenBinary());
                                }
                            }
                        }
                    };
                }
                elevated();
            }
        }

        /// <summary>
        /// Turns the value into a checked state, writes it to the checkbox properties, and returns
        /// the matching glyph through the ref parameter.
        /// </summary>
        void UpdateCheckBoxControl(SdtElement control, ref string value)
        {
            bool isChecked = false;
            // Try to parse it as boolean expression
            if (!bool.TryParse(value, out isChecked))
            {
                // bool.TryParse already accepts any casing of true and false, so any other value,
                // such as "yes" or "1", leaves the box unchecked.
                isChecked = value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            var cb = control.SdtProperties.Elements<DocumentFormat.OpenXml.Office2010.Word.SdtContentCheckBox>().First();
            cb.Checked.Val = isChecked ? DocumentFormat.OpenXml.Office2010.Word.OnOffValues.True : DocumentFormat.OpenXml.Office2010.Word.OnOffValues.False;
            // Get new symbol
            string ctype = isChecked ? cb.CheckedState.Val : cb.UncheckedState.Val;
            // The state value is read as a hexadecimal character code; for example "41" parses to
            // 65 and becomes "A".
            value = Convert.ToChar(Convert.ToInt32(ctype, 16)).ToString();
        }

        /// <summary>
        /// Flattens the new content into the inline container: each paragraph's runs are moved in
        /// and its other children are dropped, with a break run standing in for the paragraph's
        /// end.
        /// </summary>
        void UpdateControl(SdtContentRun contentRun, OpenXmlElement[] newContent)
        {
            // Add process for children elements in the new content
            foreach (var item in newContent)
            {
                if (item is Paragraph)
                {
                    // Index 0 is taken on every pass because Remove detaches the child and shrinks
                    // ChildElements, and it has to be detached before it can be appended
                    // elsewhere.
                    while (item.ChildElements.Count > 0)
                    {
                        var child = item.ChildElements[0];
                        child.Remove();
                        if (child is Run)
                        {
                            contentRun.Append(child);
                        }
                    }

                    // A break run is added unless the container already ends with a run holding
                    // only a break, so empty paragraphs don't stack up breaks; for example
                    // paragraphs "a" and "b" give run a, break, run b, break.
                    if (contentRun.LastChild != null && (!(contentRun.LastChild is Run) || contentRun.LastChild.ChildElements.Count != 1
                                                   || !(contentRun.LastChild.LastChild is Break)))
                    {
                        contentRun.Append(new Run(new Break()));
                    }
                }
                else if (item is Run)
                {
                    contentRun.Append(item);
                }
            }

            // Whitespaces workaround (remove empty lines at the end)
            while (contentRun.LastChild != null)
            {
                // Strips trailing runs that hold only a break, so the "a, b" example ends at run
                // b; it stops at any other element or any run with more than one child.
                var child = contentRun.LastChild;
                if (!(child is Run) || child.ChildElements.Count != 1)
                {
                    break;
                }
                if (!(child.FirstChild is Break))
                {
                    return;
                }
                child.Remove();
            }
        }

        /// <summary>
        /// Replaces the block's paragraphs and tables with the new content, keeping a copy of the
        /// first old paragraph's properties so that bare runs can be wrapped in paragraphs styled
        /// like the old text.
        /// </summary>
        void UpdateControl(SdtContentBlock contentBlock, OpenXmlElement[] newContent)
        {
            Paragraph paraph = contentBlock.Descendants<Paragraph>().FirstOrDefault();
            ParagraphProperties paraphProps = null;
            if (paraph != null)
            {
                var paraphProp = paraph.Descendants<ParagraphProperties>().FirstOrDefault();
                if (paraphProp != null)
                {
                    paraphProps = (ParagraphProperties)paraphProp.Clone();
                }
            }

            contentBlock.RemoveAllChildren<Paragraph>();
            contentBlock.RemoveAllChildren<Table>();

            // Add process for children elements in the new content
            foreach (var item in newContent)
            {
                if (item is Paragraph)
                {
                    // Paragraphs from the new content are appended after TrimParagraph, in the
                    // order they arrive.
                    contentBlock.Append(TrimParagraph(item as Paragraph));
                }
                else if (item is Table)
                {
                    var tbl = (Table)item;
                    // Converted tables get visible grid borders and the TableGrid style before
                    // they are inserted.
                    AddGridLines(tbl);
                    contentBlock.Append(TrimParagraph(tbl));
                }
                else
                {
                    paraph = new Paragraph();
                    if (paraphProps != null)
                    {
                        paraph.Append(paraphProps);
                    }
                    paraph.Append(item);
                    contentBlock.Append(paraph);
                }
            }

            // Whitespaces workaround (remove empty lines at the end)
            while (contentBlock.LastChild != null)
            {
                // A trailing paragraph is removed only when it holds exactly one run that holds
                // exactly one Break; the loop stops at the first paragraph with real content.
                var child = contentBlock.LastChild;
                if (!(child is Paragraph) || child.ChildElements.Count != 1
                    || !(child.FirstChild is Run) || child.FirstChild.ChildElements.Count != 1)
                {
                    break;
                }
                if (!(child.FirstChild.FirstChild is Break))
                {
                    return;
                }
                child.Remove();
            }
        }

        /// <summary>
        /// Same as the block case, but the new content goes into the element that directly holds
        /// the first paragraph, which is the table cell inside the content cell.
        /// </summary>
        void UpdateControl(SdtContentCell contentCell, OpenXmlElement[] newContent)
        {
            Paragraph paraph = contentCell.Descendants<Paragraph>().FirstOrDefault();
            ParagraphProperties paraphProps = null;
            if (paraph != null)
            {
                var paraphProp = paraph.Descendants<ParagraphProperties>().FirstOrDefault();
                if (paraphProp != null)
                {
                    paraphProps = (ParagraphProperties)paraphProp.Clone();
                }
            }

            // The parent is taken before the paragraphs are removed, because after removal the
            // paragraph is detached and has no parent.
            var paraphParent = paraph.Parent;
            contentCell.RemoveAllChildren<Paragraph>();
            paraphParent.RemoveAllChildren<Paragraph>();

            // Add process for children elements in the new content
            foreach (var item in newContent)
            {
                if (item is Paragraph)
                {
                    paraphParent.Append(TrimParagraph(item as Paragraph));
                }
                else if (item is Table)
                {
                    var tbl = (Table)item;
                    AddGridLines(tbl);
                    paraphParent.Append(TrimParagraph(tbl));

                }
                else
                {
                    paraph = new Paragraph();
                    if (paraphProps != null)
                    {
                        paraph.Append(paraphProps);
                    }
                    paraph.Append(item);
                    paraphParent.Append(paraph);
                }
            }

            // Whitespaces workaround (remove empty lines at the end)
            while (paraphParent.LastChild != null)
            {
                var child = paraphParent.LastChild;
                if (!(child is Paragraph) || child.ChildElements.Count != 1
                    || !(child.FirstChild is Run) || child.FirstChild.ChildElements.Count != 1)
                {
                    break;
                }
                if (!(child.FirstChild.FirstChild is Break))
                {
                    return;
                }
                child.Remove();
            }
        }

        /// <summary>
        /// Builds the search order of first, even and odd headers, then the body, then first, even
        /// and odd footers; Last reverses that list so the search starts from the footers.
        /// </summary>
        void ReplaceOccurencie(Novacode.DocX doc, string search, string replace, bool matchCase, ReplaceMode mode)
        {
            List<Novacode.Container> containers = new List<Novacode.Container>();
            List<Novacode.Header> headers = new List<Novacode.Header>() { doc.Headers.first, doc.Headers.even, doc.Headers.odd };
            List<Novacode.Footer> footers = new List<Novacode.Footer>() { doc.Footers.first, doc.Footers.even, doc.Footers.odd };

            containers.AddRange(headers);
            containers.Add(doc);
            containers.AddRange(footers);

            if(mode == ReplaceMode.Last)
            {
                containers.Reverse();
            }

            Novacode.Paragraph search_in_paragraph = null;
            foreach (Novacode.Container container in containers)
            {
                // Headers or footers the document doesn't define are skipped.
                if (container != null)
                {
                    if(mode == ReplaceMode.First)
                    {
                        foreach (Novacode.Paragraph p in container.Paragraphs)
                        {
                            if (p.HasMatches(search, matchCase)){
                                search_in_paragraph = p;
                                break;
                            }
                        }
                    }
                    else if (mode == ReplaceMode.Last)
                    {
                        // Scans from the last paragraph backwards, so the first hit is the
                        // container's last matching paragraph.
                        for(int i_paragraph = container.Paragraphs.Count - 1; i_paragraph >= 0; i_paragraph--)
                        {
                            Novacode.Paragraph p = container.Paragraphs[i_paragraph];
                            if (p.HasMatches(search, matchCase))
                            {
                                
                                search_in_paragraph = p;
                                break;
                            }
                        }
                    }
                }
                    
                // The first container with a matching paragraph ends the search, so only one
                // occurrence in the whole document is replaced.
                if (search_in_paragraph != null)
                    break;
            }

            if(search_in_paragraph != null)
            {
                if (mode == ReplaceMode.First)
                    search_in_paragraph.ReplaceFirstOccurencie(search, replace, matchCase);
                else
                    search_in_paragraph.ReplaceLastOccurencie(search, replace, matchCase);
            }
        }

        /// <summary>
        /// Replaces any style, borders and cell spacing on the table with the TableGrid style and
        /// single borders on all outer and inner edges.
        /// </summary>
        void AddGridLines(Table tbl)
        {
            if (tbl == null)
                throw new ArgumentNullException("tbl");

            // Get the table properties
            TableProperties TableProperties = tbl.Descendants<TableProperties>().FirstOrDefault();

            // If it does not exist then create it and add it to the table
            if (TableProperties == null)
            {
                TableProperties = new TableProperties();
                // PrependChild puts the new properties before the rows, since the table's
                // properties have to come first among its children.
                tbl.PrependChild(TableProperties);
            }

            // Remove any existing table style and table borders
            TableProperties.RemoveAllChildren<TableStyle>();
            TableProperties.RemoveAllChildren<TableBorders>();
            TableProperties.RemoveAllChildren<TableCellSpacing>();

            // Add a new TableStyle and set to TableGrid
            TableProperties.Append
            (
                new TableStyle()
                {
                    Val = "TableGrid"
                }
            );

            // Appended after the style, matching the order the existing children were stripped to.
            TableProperties.Append
            (
                new TableLook()
                {
                    Val = "04A0",
                    FirstRow = true,
                    LastRow = false,
                    FirstColumn = true,
                    LastColumn = false,
                    NoHorizontalBand = false,
                    NoVerticalBand = true
                }
            );

            // Create the Table Borders and apply to table properties
            TableBorders TableBorders = new TableBorders(
                new TopBorder
                {
                    Val = new EnumValue<BorderValues>(BorderValues.Single),
                    Color = "auto",
                    Size = 1
                },
                new RightBorder
                {
                    Val = new EnumValue<BorderValues>(BorderValues.Single),
                    Color = "auto",
                    Size = 1
                },
                new BottomBorder
                {
                    Val = new EnumValue<BorderValues>(BorderValues.Single),
                    Color = "auto",
                    Size = 1
                },
                new LeftBorder
                {
                    Val = new EnumValue<BorderValues>(BorderValues.Single),
                    Color = "auto",
                    Size = 1
                },
                new InsideHorizontalBorder
                {
                    Val = new EnumValue<BorderValues>(BorderValues.Single),
                    Color = "auto",
                    Size = 1
                },
                new InsideVerticalBorder
                {
                    Val = new EnumValue<BorderValues>(BorderValues.Single),
                    Color = "auto",
                    Size = 1
                }
            );

            // The borders have size 1, which Open XML counts in eighths of a point, so the lines
            // are thin.
            TableProperties.Append(TableBorders);
        }
        /// <summary>
        /// Returns the file at the given server-relative URL, or throws if it is missing, cannot be
        /// opened or is larger than 10485760 bytes, which is 10 × 1024 × 1024.
        /// </summary>
        internal static SPFile OpenFile(SPWeb web, string url)
        {
            SPFile file = web.GetFile(url);

            if (file == null || !file.Exists)
            {
                throw new Exception("File not found: " + file.Url);
            }

            if (!file.CanOpenFile(true))
            {
                throw new Exception("Cannot open file: " + file.Url);
            }

            if (file.Length > 10485760L)
            {
                throw new Exception("Embedded image size mustn't exceed 10 MB: " + file.Url);
            }

            return file;
        }
    }
}
