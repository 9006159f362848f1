/*
 * Turns a SharePoint list into a <Fields> XML string listing what a new-item form should show, and
 * also parses escaped metadata strings and Base64-encodes text. BuildFieldsXml walks either the
 * visible content types or the plain list fields, filters them with ShouldShowInNewForm, and adds
 * extra attributes to each field's schema: content type tags, tag-list locations, SharePoint group
 * values and managed metadata fixes. AddFileLeafRef and GetContentTypes add a synthetic BaseName
 * field. Several helpers catch and ignore exceptions, so a single bad field or lookup drops out
 * instead of stopping the whole output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.SharePoint.ResourceUtilization
{
    static class FieldSchemaHelper
    {
        /// <summary>
        /// Undoes backslash escaping, e.g. `a\;b` becomes `a;b` and `a\\b` becomes `a\b`; the
        /// double-backslash replacement runs last.
        /// </summary>
        private static string ProcessMetaString(string input)
        {
            StringBuilder sb = new StringBuilder(input);
            sb.Replace(@"\;", ";");
            sb.Replace(@"\|", "|");
            sb.Replace(@"\[", "[");
            sb.Replace(@"\]", "]");
            sb.Replace(@"\\", @"\");
            return sb.ToString();
        }

        /// <summary>
        /// Parses entries shaped as `name;SW|value` or `name;BW|value` into a Hashtable; null or
        /// empty input returns an empty table.
        /// </summary>
        public static Hashtable ParseFieldValues(string metadataString)
        {
            Hashtable ht = new Hashtable();
            if (string.IsNullOrEmpty(metadataString))
            {
                return ht;
            }
            string metadata = metadataString;

            // Names and data are runs of characters other than `;`, where `\\`, `\|` and `\;`
            // count as escaped; a data run stops at the first plain `;`, so the next entry can
            // match after it.
            string pattern = @"(?<fieldName>((\\\\)|(\\\|)|(\\;)|[^;])+);(?<dataTypeCode>(S|B))W\|(?<data>((\\\\)|(\\\|)|(\\;)|[^;])+)";

            string fieldName;
            string dataTypeCode;
            string data;

            // Only leading and trailing brackets and spaces are trimmed; e.g.
            // "[Title;SW|Hi;Done;BW|True]" yields Title = "Hi" and Done = true.
            foreach (Match mt in Regex.Matches(metadata.Trim(new char[] { '[', ']', ' ' }), pattern))
            {
                fieldName = mt.Groups["fieldName"].Value;
                dataTypeCode = mt.Groups["dataTypeCode"].Value;
                data = mt.Groups["data"].Value;

                switch (dataTypeCode)
                {
                    case "B":
                        bool boolVal;
                        if (!bool.TryParse(data, out boolVal))
                        {
                            // A value that bool.TryParse rejects is dropped: this continue moves
                            // on to the next match without adding a key.
                            continue;
                        }
                        // Hashtable.Add throws ArgumentException on a repeated field name, so a
                        // duplicate entry ends the whole parse.
                        ht.Add(fieldName, boolVal);
                        break;

                    case "I":
                        int intVal;
                        if (!int.TryParse(data, out intVal))
                        {
                            continue;
                        }
                        ht.Add(fieldName, intVal);
                        break;

                    default:
                        // Only the data is unescaped; the field name is used as it was matched,
                        // escapes included.
                        ht.Add(fieldName, ProcessMetaString(data));
                        break;
                }
            }
            return ht;
        }

        /// <summary>
        /// Hidden, read-only, file name, content type and workflow name fields never show;
        /// otherwise an explicit ShowInNewForm setting decides, and an unset one means show.
        /// </summary>
        public static bool ShouldShowInNewForm(SPField field)
        {
            if (field.Hidden || field.ReadOnlyField || field.Id == SPBuiltInFieldId.FileLeafRef || field.Id == SPBuiltInFieldId.ContentType || field.Id == SPBuiltInFieldId.WorkflowName)
                return false;
            if (field.ShowInNewForm.HasValue)
                return field.ShowInNewForm.Value;
            return true;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null list; onlyTitle limits the per-field output to
        /// the Title field, but the content type choice field and BaseName are still emitted.
        /// </summary>
        public static string BuildFieldsXml(SPList list, bool onlyTitle)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<Fields>");

            if (list.ContentTypesEnabled)
            {
                // Copies the built-in ContentType field schema and rebuilds it as a choice field:
                // existing children are removed, Required is removed, and the visible content
                // types are added as CHOICE elements in the root folder's order.
                XDocument document = XDocument.Parse(list.Fields[SPBuiltInFieldId.ContentType].SchemaXml);
                XElement field = document.XPathSelectElement("Field");
                field.RemoveNodes();
                if (field.Attribute("Required") != null)
                {
                    field.Attribute("Required").Remove();
                }
                field.Add(new XAttribute("_VContantType", ""));

                XElement el = new XElement("CHOICES");
                field.Add(el);

                bool hasCt = false;
                foreach (SPContentType ct in list.RootFolder.ContentTypeOrder)
                {
                    if (!ct.Hidden)
                    {
                        el.Add(new XElement("CHOICE", ct.Name));
                        hasCt = true;
                    }
                }

                // The choice field is written only when at least one content type is visible.
                if (hasCt)
                {
                    sb.Append(document.ToString());
                }

                // BaseName is written before any real field.
                AddFileLeafRef(list, sb);

                // Fields are emitted per visible content type, so a field shared by two content
                // types appears twice, each copy tagged with only that content type.
                foreach (SPContentType ct in list.RootFolder.ContentTypeOrder)
                {
                    if (ct.Hidden)
                    {
                        continue;
                    }
                    foreach (SPField fld in ct.Fields)
                    {
                        if (!ShouldShowInNewForm(fld))
                        {
                            continue;
                        }
                        if (onlyTitle && fld.Id != SPBuiltInFieldId.Title)
                        {
                            continue;
                        }
                        string schemaXml = fld.SchemaXml;
                        // A required field in content type "Task" gets
                        // _VContantTypes="Task#Required;", otherwise "Task;"; each later patch
                        // re-parses the current schemaXml, so the attributes added here are kept.
                        if (!string.IsNullOrEmpty(schemaXml))
                        {
                            XElement fieldEl = XElement.Parse(schemaXml);

                            string contentTypes = ct.Name;
                            if (fld.Required)
                            {
                                contentTypes = contentTypes + "#Required;";
                            }
                            else
                            {
                                contentTypes += ";";
                            }

                            fieldEl.Add(new XAttribute("_VContantTypes", contentTypes));
                            schemaXml = fieldEl.ToString();
                        }
                        if (fld.TypeAsString == "Tag")
                        {
                            XElement fieldEl = XElement.Parse(schemaXml);

                            PatchTagsListData(fieldEl);

                            schemaXml = fieldEl.ToString();
                        }
                        if (fld is SPFieldUser && ((SPFieldUser)fld).SelectionGroup > 0)
                        {
                            XElement fieldEl = XElement.Parse(schemaXml);

                            AddSPGroup(list.ParentWeb, (SPFieldUser)fld, fieldEl);

                            schemaXml = fieldEl.ToString();
                        }
                        if (fld.TypeAsString == "TaxonomyFieldTypeMulti")//taxonomy
                        {
                            XElement fieldEl = XElement.Parse(schemaXml);

                            bool hasException;
                            PatchManagedMetadataData(fld, fieldEl, out hasException);

                            //if a field causes an exception - skip this field because it can not be parsed later causing an exception
                            if (hasException)
                            {
                                // A managed metadata field with an invalid term set or anchor is
                                // left out of the output entirely.
                                continue;
                            }

                            schemaXml = fieldEl.ToString();
                        }
                        sb.Append(schemaXml);
                    }
                }
            }
            else
            {
                // Without content types no _VContantTypes tag is added to fields, and
                // GetContentTypes returns an empty string here, so BaseName is still emitted, with
                // an empty tag.
                AddFileLeafRef(list, sb);
                foreach (SPField fld in list.Fields)
                {
                    if (!ShouldShowInNewForm(fld))
                    {
                        continue;
                    }
                    if (onlyTitle && fld.Id != SPBuiltInFieldId.Title)
                    {
                        continue;
                    }
                    string schemaXml = fld.SchemaXml;
                    if (fld.TypeAsString == "Tag")
                    {
                        XElement fieldEl = XElement.Parse(schemaXml);

                        PatchTagsListData(fieldEl);

                        schemaXml = fieldEl.ToString();
                    }
                    if (fld is SPFieldUser && ((SPFieldUser)fld).SelectionGroup > 0)
                    {
                        XElement fieldEl = XElement.Parse(schemaXml);

                        AddSPGroup(list.ParentWeb, (SPFieldUser)fld, fieldEl);

                        schemaXml = fieldEl.ToString();
                    }
                    if (fld.TypeAsString == "TaxonomyFieldTypeMulti") //managed metadata
                    {
                        XElement fieldEl = XElement.Parse(schemaXml);

                        bool hasException;
                        PatchManagedMetadataData(fld, fieldEl, out hasException);

                        //if a field causes an exception - skip this field because it can not be parsed later causing an exception
                        if (hasException)
                        {
                            continue;
                        }

                        schemaXml = fieldEl.ToString();
                    }
                    sb.Append(schemaXml);
                }
            }
            sb.Append("</Fields>");

            return sb.ToString();
        }

        /// <summary>
        /// Adds the site group with the field's selection group id as a _SharePointGroup attribute,
        /// using the group object's string form as the value.
        /// </summary>
        private static void AddSPGroup(SPWeb web, SPFieldUser field, XElement fieldEl)
        {
            int spGroupId = field.SelectionGroup;
            if (spGroupId > 0)
            {
                fieldEl.Add(new XAttribute("_SharePointGroup", web.SiteGroups.GetByID(spGroupId)));
            }
        }

        /// <summary>
        /// Callers pass only TaxonomyFieldTypeMulti fields, since the field is cast to
        /// TaxonomyField; hasException tells the caller to skip the field.
        /// </summary>
        private static void PatchManagedMetadataData(SPField fld, XElement fieldEl, out bool hasException)
        {
            hasException = false;

            //an invalid term set or anchor causes an exception later so skip this field
            if (!((TaxonomyField)fld).IsTermSetValid || !((TaxonomyField)fld).IsAnchorValid)
            {
                hasException = true;
                return;
            }

            //patch a keyword field
            XElement keywordSspIdEl = fieldEl.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='SspId']/Value");
            // For keyword fields that have an SspId property in their customization, that value is
            // replaced with the field's current SspId.
            if (((TaxonomyField)fld).IsKeyword && keywordSspIdEl != null)
            {
                keywordSspIdEl.Value = ((TaxonomyField)fld).SspId.ToString();
            }
        }

        /// <summary>
        /// Appends a synthetic required text field named BaseName, shown as "Name", when the list
        /// has a file name field; any exception during this is swallowed and nothing is appended.
        /// </summary>
        private static void AddFileLeafRef(SPList list, StringBuilder sb)
        {
            try
            {
                SPField fileRefField = list.Fields[SPBuiltInFieldId.FileLeafRef];
                if (fileRefField != null)
                {
                    string contentTypes = GetContentTypes(list, fileRefField);
                    // GetContentTypes returns ";" when no content type contains the field visibly
                    // and writable, and that value suppresses BaseName.
                    if (contentTypes != ";") //do not create `BaseName` if it is not attached to any content type
                    {
                        XElement basenameField = new XElement("Field", new XAttribute("ID", "{8553196d-ec8d-4564-9861-3dbe931050c8}"), new XAttribute("Type", "Text"), new XAttribute("Name", "BaseName"), new XAttribute("DisplayName", "Name"), new XAttribute("Required", "TRUE"), new XAttribute("_VContantTypes", contentTypes));
                        sb.Append(basenameField.ToString());
                    }
                }
            }
            catch (System.Exception)
            {
                //just ignore
            }
        }

        /// <summary>
        /// TagsListData is expected as "web|list path"; without it, without SortView, or without a
        /// `|`, the field is left unchanged.
        /// </summary>
        private static void PatchTagsListData(XElement fieldEl)
        {
            XAttribute tagsListData = fieldEl.Attribute("TagsListData");
            XAttribute sortView = fieldEl.Attribute("SortView");
            if (tagsListData == null || sortView == null)
            {
                return;
            }
            string tagsListDataText = tagsListData.Value;
            string sortViewText = sortView.Value;
            int separatorIndex = tagsListDataText.IndexOf('|');
            if (separatorIndex == -1)//weird format
            {
                return;
            }

            string webUrl = tagsListDataText.Substring(0, separatorIndex);
            string listServerRelativeUrl = tagsListDataText.Substring(separatorIndex + 1);

            // These two tokens are resolved against SPContext.Current, so this step needs a
            // current SharePoint request context.
            if (webUrl == "[site collection]")
            {
                webUrl = SPContext.Current.Site.RootWeb.Url;
            }
            else if (webUrl == "[current site]")
            {
                webUrl = SPContext.Current.Web.Url;
            }

            string listUrl = webUrl;
            webUrl = listUrl.TrimEnd('/');
            listServerRelativeUrl = listServerRelativeUrl.TrimStart('/');

            // The web URL has its trailing slashes trimmed and the list path its leading slashes,
            // so exactly one slash joins them: web URL W and "/Lists/Tags" give "W/Lists/Tags".
            listUrl = webUrl + "/" + listServerRelativeUrl;
            try
            {
                using (SPSite site = new SPSite(listUrl))
                {
                    using (SPWeb newWeb = site.OpenWeb())
                    {
                        SPFolder folder = newWeb.GetFolder(listUrl);

                        fieldEl.Add(new XAttribute("_SiteUrl", site.Url));
                        fieldEl.Add(new XAttribute("_WebId", newWeb.ID));
                        // The attributes are added one by one inside the try, so if the sort view
                        // lookup fails, _SiteUrl, _WebId and _ListId stay on the element and the
                        // error is ignored.
                        fieldEl.Add(new XAttribute("_ListId", folder.ParentListId));

                        if (!string.IsNullOrEmpty(sortViewText))
                        {
                            // The view is looked up by the SortView text and its id is stored; an
                            // empty SortView adds no _SortViewId.
                            fieldEl.Add(new XAttribute("_SortViewId", newWeb.Lists[folder.ParentListId].Views[sortViewText].ID));
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                //just ignore
            }
        }

        /// <summary>
        /// Builds the _VContantTypes value from every content type of the list, not only visible
        /// ones: "Name;" or "Name#Required;" for each one whose copy of the field is neither hidden
        /// nor read-only.
        /// </summary>
        static string GetContentTypes(SPList list, SPField fld)
        {
            if (!list.ContentTypesEnabled)
            {
                return string.Empty;
            }
            StringBuilder contentTypes = new StringBuilder();

            foreach (SPContentType contentType in list.ContentTypes)
            {
                try
                {
                    // An exception while checking one content type skips only that content type.
                    if (contentType.Fields.Find(f => f.Id == fld.Id) != null && !contentType.Fields.Find(f => f.Id == fld.Id).Hidden && !contentType.Fields.Find(f => f.Id == fld.Id).ReadOnlyField)
                    {
                        //if this ct has this field and this conentType is visible
                        contentTypes.Append(contentType.Name);
                        if (contentType.Fields.Find(f => f.Id == fld.Id).Required)
                        {
                            contentTypes.Append("#Required");
                        }
                        contentTypes.Append(';');
                    }
                }
                catch (System.Exception)
                {

                }
            }
            // ";" stands for "no matching content type", which is different from the empty string
            // returned when content types are disabled.
            if (contentTypes.Length == 0)
            {
                contentTypes.Append(';');
            }
            return contentTypes.ToString();
        }

        /// <summary>
        /// Null or empty text gives an empty string; otherwise the UTF-8 bytes are Base64-encoded,
        /// e.g. "Hi" becomes "SGk=".
        /// </summary>
        public static string EncodeBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
