/*
 * Loads a SharePoint file's bytes into memory. When they form a Word, Excel or PowerPoint package,
 * it strips the custom document properties and custom XML parts before keeping the result in
 * Content. CopyTo then uploads those bytes to a file collection with no upload properties and
 * afterwards writes the given field values onto the new file's list item. The three Remove methods
 * share one pattern: open the package for editing, collect and remove the custom properties,
 * delete the main part's custom XML parts, then save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.SharePoint;


namespace Prirador.SharePoint.FileCopyMove {
    public class SourceFile {
        /// <summary>
        /// Main part paths used only to detect the Office format. Each file is checked in Word,
        /// Excel, PowerPoint order, and only the first match is cleaned.
        /// </summary>
        private const string msWordFilesCustomProperties = @"/word/document.xml";
        private const string msExcelFilesCustomProperties = @"/xl/workbook.xml";
        private const string msPowerPointFilesCustomProperties = @"/ppt/presentation.xml";

        public bool IsOfficeFile { get; private set; }

        public byte[] Content { get; private set; }

        public SourceFile(SPFile file) {
            using(var ms = new MemoryStream()) {
                file.OpenBinaryStream((SPOpenBinaryOptions)4).CopyTo(ms);
                // Any exception, such as a stream that is not a package, is swallowed.
                // IsOfficeFile then stays false unless the failure came after detection, and
                // Content receives whatever bytes the stream holds.
                try {
                    var msOffice = Package.Open(ms);

                    // Office Files
                    if (msOffice.PartExists(new Uri(msWordFilesCustomProperties, UriKind.Relative))) {
                        IsOfficeFile = true;
                        RemoveCustomPropertiesFromWord(ms);
                    } else if (msOffice.PartExists(new Uri(msExcelFilesCustomProperties, UriKind.Relative))) {
                        IsOfficeFile = true;
                        RemoveCustomPropertiesFromExcel(ms);
                    } else if (msOffice.PartExists(new Uri(msPowerPointFilesCustomProperties, UriKind.Relative))) {
                        IsOfficeFile = true;
                        RemoveCustomPropertiesFromPowerPoint(ms);
                    }
                }
                catch {
                    // Some RTF-files have acess prohibition during openeing ms. 
                }
                // ToArray copies the whole stream whatever its position, so Content holds the
                // cleaned package when cleaning succeeded.
                Content = ms.ToArray();
            }
        }

        public SPFile CopyTo(SPFileCollection target,
            string urlOfFile,
            Dictionary<string, object> props,
            SPUser createdBy,
            SPUser modifiedBy,
            DateTime timeCreated,
            DateTime timeLastModified,
            string checkInComment,
            bool overwrite) {
            using(var ms = new MemoryStream(Content)) {
                // An empty Hashtable is passed so no metadata is set at upload; the field values
                // are applied afterwards through UpdateProperties.
                var newFile = target.Add(urlOfFile, ms, new System.Collections.Hashtable(), createdBy, modifiedBy, timeCreated, timeLastModified, checkInComment, overwrite);
                if (newFile != null) {
                    UpdateProperties(props, newFile.ListItemAllFields);
                }
                return newFile;
            }
        }

        /// <summary>
        /// Writes each key as a field name on the item, then saves with UpdateOverwriteVersion, so
        /// the values land in the current version instead of adding a new one.
        /// </summary>
        private void UpdateProperties(Dictionary<string, object> props, SPListItem item) {
            foreach (var key in props.Keys) {
                item[key] = props[key];
            }
            item.UpdateOverwriteVersion();
        }

        void RemoveCustomPropertiesFromWord(Stream msOffice) {
            using(var wordApp = WordprocessingDocument.Open(msOffice, true)) {
                var msDoxProps = wordApp.CustomFilePropertiesPart;
                var properties = new List<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>();
                if(msDoxProps != null && msDoxProps.Properties != null) {
                    // Properties are copied into a list first because removing them while
                    // enumerating the live collection would change it mid-loop.
                    foreach(DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty x in msDoxProps.Properties.OfType<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()) {
                        properties.Add(x);
                    }
                }
                foreach(var x in properties) {
                    x.Remove();
                }

                // Deletes all custom XML parts of the main document part, then saves and rewinds
                // the stream.
                wordApp.MainDocumentPart.DeleteParts(wordApp.MainDocumentPart.CustomXmlParts);
                wordApp.Save();
                msOffice.Position = 0;
            }
        }

        void RemoveCustomPropertiesFromExcel(Stream ms) {
            using(var wordApp = SpreadsheetDocument.Open(ms, true)) {
                var msDoxProps = wordApp.CustomFilePropertiesPart;
                var properties = new List<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>();
                if(msDoxProps != null && msDoxProps.Properties != null) {
                    foreach(DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty x in msDoxProps.Properties.OfType<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()) {
                        properties.Add(x);
                    }
                }
                foreach(var x in properties) {
                    x.Remove();
                }

                wordApp.WorkbookPart.DeleteParts(wordApp.WorkbookPart.CustomXmlParts);
                wordApp.Save();
                ms.Position = 0;
            }
        }

        void RemoveCustomPropertiesFromPowerPoint(Stream ms) {
            using(var wordApp = PresentationDocument.Open(ms, true)) {
                var msDoxProps = wordApp.CustomFilePropertiesPart;
                var properties = new List<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>();
                if(msDoxProps != null && msDoxProps.Properties != null) {
                    foreach(DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty x in msDoxProps.Properties.OfType<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()) {
                        properties.Add(x);
                    }
                }
                foreach(var x in properties) {
                    x.Remove();
                }

                wordApp.PresentationPart.DeleteParts(wordApp.PresentationPart.CustomXmlParts);
                wordApp.Save();
                ms.Position = 0;
            }
        }
    }
}
