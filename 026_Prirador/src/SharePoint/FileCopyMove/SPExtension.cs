/*
 * Extension helpers on SharePoint fields, files and items. IsValid decides which fields are worth
 * writing. FindField maps a source field onto a field in another collection and returns null when
 * the type or the lookup or term-store settings differ. GetContent and CopyFile read a file's
 * binary stream into memory, and CopyFile then adds those bytes to a file collection.
 * NoContentType tests whether a content type id value is absent from a field's parent list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
namespace Prirador.SharePoint.FileCopyMove {
    public static class SPExtension {

        /// <summary>
        /// Recognises both single and multi-value taxonomy fields by their type string.
        /// </summary>
        public static bool IsTaxonomy(this SPField field) {
            return field.TypeAsString == "TaxonomyFieldType" || field.TypeAsString == "TaxonomyFieldTypeMulti";
        }

        public static bool IsValid(this SPField field) {
            // Read-only fields are rejected, except ContentTypeId, which goes on to the later
            // checks.
            if(field == null || (field.ReadOnlyField && field.InternalName != "ContentTypeId")) {
                return false;
            }
            // Taxonomy fields are accepted before the type filter below, so they are kept even if
            // their Type is one of the rejected values.
            if(IsTaxonomy(field)) {
                return true;
            }

            if(field.Type == SPFieldType.Invalid
               || field.Type == SPFieldType.Attachments
               || field.Type == SPFieldType.File
               || field.Type == SPFieldType.Computed) {
                return false;
            }

            // These three internal names are rejected whatever their type.
            if(field.InternalName == "_HasCopyDestinations"
                || field.InternalName == "_CopySource"
                || field.InternalName == "_SourceURL") {
                return false;
            }
            return true;
        }

        public static SPField FindField(this SPListItem item, SPField field) {
            return item.Fields.FindField(field);
        }

        /// <summary>
        /// Tries the internal name first, then the title. Any exception from either lookup counts
        /// as not found, so a missing name gives null rather than an exception.
        /// </summary>
        public static SPField FindField(this SPFieldCollection fields, SPField field) {
            SPField targetField = null;

            try {
                targetField = fields.GetFieldByInternalName(field.InternalName);
            }
            catch {
                // ignored
            }

            if(targetField == null) {
                try {
                    targetField = fields.GetField(field.Title);
                }
                catch {
                    // ignored
                }
            }
            // A found field is kept only if it has the same Type and compatible settings. For
            // example, a multi-value source lookup matched to a single-value target lookup yields
            // null.
            if(targetField != null) {
                if(targetField.Type != field.Type) {
                    targetField = null;
                } else {
                    switch(targetField.Type) {
                        case SPFieldType.Lookup: {
                            var sourceLookup = field as SPFieldLookup;
                            var targetLookup = targetField as SPFieldLookup;
                            if(sourceLookup.AllowMultipleValues != targetLookup.AllowMultipleValues || sourceLookup.LookupWebId != targetLookup.LookupWebId || sourceLookup.LookupList != targetLookup.LookupList) {
                                targetField = null;
                            }
                            break;
                        }
                        case SPFieldType.User: {
                            var sourceLookup = field as SPFieldUser;
                            var targetLookup = targetField as SPFieldUser;
                            if(sourceLookup.AllowMultipleValues != targetLookup.AllowMultipleValues || sourceLookup.SelectionMode != targetLookup.SelectionMode) {
                                targetField = null;
                            }
                            break;
                        }
                        default:
                            // Among other types, only taxonomy fields get extra checks: the single
                            // or multi type strings must agree, and both fields must use the same
                            // SspId.
                            if(targetField.IsTaxonomy()) {
                                if(targetField.TypeAsString != field.TypeAsString) {
                                    return null;
                                }
                                var targetTaxonomy = targetField as TaxonomyField;
                                var sourceTaxonomy = field as TaxonomyField;
                                if(targetTaxonomy.SspId != sourceTaxonomy.SspId) {
                                    return null;
                                }
                            }
                            break;
                    }
                }
            }

            return targetField;
        }

        public static byte[] GetContent(this SPFile file) {
            using(var buffer = new MemoryStream()) {
                file.OpenBinaryStream((SPOpenBinaryOptions)4).CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public static SPFile CopyFile(this SPFile file, SPFileCollection target, string urlOfFile, System.Collections.Hashtable properties,
            SPUser createdBy,
            SPUser modifiedBy,
            DateTime timeCreated,
            DateTime timeLastModified,
            string checkInComment,
            bool overwrite) {
            using(var buffer = new MemoryStream()) {
                var fileStream = file.OpenBinaryStream((SPOpenBinaryOptions)4);
                fileStream.CopyTo(buffer);
                // Rewinds the buffer, which CopyTo left at its end, so Add reads the copied
                // content from its start.
                buffer.Position = 0;
                return target.Add(urlOfFile, buffer, properties, createdBy, modifiedBy, timeCreated, timeLastModified, checkInComment, overwrite);
            }
        }

        /// <summary>
        /// Unboxes value as an SPContentTypeId and returns true when the parent list's content type
        /// lookup gives null for it.
        /// </summary>
        public static bool NoContentType(this SPField field, object value) {
            return field.ParentList.ContentTypes[(SPContentTypeId) value] == null;
        }
    }
}
