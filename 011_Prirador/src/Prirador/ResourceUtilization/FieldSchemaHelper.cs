/*
 * Builds an XML description of a list's fields and parses a packed field-value string.
 * BuildFieldsXml walks either the list's visible content types in root-folder order or its plain
 * field collection. It filters each field through ShouldIncludeField and appends each field's
 * SchemaXml inside one <Fields> element. ProcessTags, ProcessUserFields and ProcessTaxonomyFields
 * adjust that schema first. AppendNameField adds a synthetic Name field whose content-type string
 * comes from GetCTInfo. ParseFieldValues and DecodeKeyString handle a separate bracketed,
 * semicolon-separated format, and ToBase64 encodes text as UTF-8 Base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;

using Microsoft.Win32;
using Microsoft.SharePoint.Utilities;
using System.Xml.Linq;
using Microsoft.SharePoint.Taxonomy;
using System.Security.Principal;
using System.Xml.XPath;

namespace Prirador.ResourceUtilization
{
    internal static class FieldSchemaHelper
    {
        /// <summary>
        /// Removes backslash escapes before ;, |, [ and ], then turns a double backslash into one.
        /// For example, "a\;b" becomes "a;b" and "c\\d" becomes "c\d".
        /// </summary>
        private static string DecodeKeyString(string val)
        {
            StringBuilder tmpVal = new StringBuilder(val);
            tmpVal.Replace("\\;", ";");
            tmpVal.Replace("\\|", "|");
            tmpVal.Replace("\\[", "[");
            tmpVal.Replace("\\]", "]");
            tmpVal.Replace("\\\\", "\\");
            return tmpVal.ToString();
        }

        /// <summary>
        /// Null or empty input gives an empty table. Surrounding brackets and spaces are trimmed,
        /// then the regex finds each "name;SW|data" or "name;BW|data" segment. Names and data may
        /// hold escaped \\, \| or \; but no bare semicolon, and data must be at least one
        /// character. Example: "[Done;BW|true;Title;SW|a\;b]" gives Done as bool true and Title as
        /// "a;b". A repeated field name makes Hashtable.Add throw.
        /// </summary>
        public static System.Collections.Hashtable ParseFieldValues(string dbData)
        {
            System.Collections.Hashtable retVal = new System.Collections.Hashtable();

            if (string.IsNullOrEmpty(dbData))
            {
                return retVal;
            }

            string tmpStr = dbData;

            //(?<fieldName>((\\\\)|(\\\|)|(\\;)|[^;])+);(?<dataTypeCode>(S|B))W\|(?<data>((\\\\)|(\\\|)|(\\;)|[^;])+)
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(tmpStr.Trim('[', ']', ' '), @"(?<fieldName>((\\\\)|(\\\|)|(\\;)|[^;])+);(?<dataTypeCode>(S|B))W\|(?<data>((\\\\)|(\\\|)|(\\;)|[^;])+)"))
            {
                string fieldName = m.Groups["fieldName"].Value;
                string dataTypeCode = m.Groups["dataTypeCode"].Value;
                string sData = m.Groups["data"].Value;

                // B data that bool.TryParse rejects is skipped. S data goes to the default branch
                // and is stored as decoded text.
                switch (dataTypeCode)
                {
                    case "B":
                        bool b;
                        if (!bool.TryParse(sData, out b))
                        {
                            continue;
                        }
                        retVal.Add(fieldName, b);
                        break;

                    case "I":
                        int iData;
                        if (!int.TryParse(sData, out iData))
                        {
                            continue;
                        }
                        retVal.Add(fieldName, iData);
                        break;

                    default:
                        retVal.Add(fieldName, FieldSchemaHelper.DecodeKeyString(sData));
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// A field passes only if it is visible, writable and not one of the three built-in fields
        /// excluded below. After that, an explicit ShowInNewForm value decides, and an unset one
        /// counts as true.
        /// </summary>
        internal static bool ShouldIncludeField(SPField curField)
        {
            if (curField.Hidden)
            {//the field is not visible for the user
                return false;
            }

            if (curField.ReadOnlyField)
            {//the field is read only
                return false;
            }

            if (curField.Id == SPBuiltInFieldId.FileLeafRef)
            {//this field will be provided in another way
                return false;
            }

            if (curField.Id == SPBuiltInFieldId.ContentType)
            {//this field will be provided in another way
                return false;
            }

            if (curField.Id == SPBuiltInFieldId.WorkflowName)
            {//this field causes an issue so we exlude it.
                return false;
            }

            if (curField.ShowInNewForm.HasValue)
            {
                return curField.ShowInNewForm.Value;
            }

            return true;
        }

        /// <summary>
        /// When onlyRequiredFields is true, only the Title field passes among the regular fields;
        /// the content-type choice field and the Name field are still added. Apart from the
        /// attributes added below, each schema is appended unchanged, and an empty schema adds
        /// nothing.
        /// </summary>
        public static string BuildFieldsXml(SPList curList, bool onlyRequiredFields)
        {
            if (curList == null)
            {
                throw new ArgumentNullException("list");
            }

            StringBuilder sResult = new StringBuilder();
            sResult.Append(@"<Fields>");

            // With content types on, fields are collected per visible content type. A field shared
            // by two content types is appended once for each, and each copy is tagged with its own
            // content type.
            if (curList.ContentTypesEnabled)
            {
                //process content types
                var xdoc = XDocument.Parse(curList.Fields[SPBuiltInFieldId.ContentType].SchemaXml);
                // The built-in ContentType field's schema is reused as a choice field. Its child
                // nodes and Required attribute are removed, and one CHOICE is added for each
                // visible content type, in root-folder order.
                var element = xdoc.XPathSelectElement("Field");
                element.RemoveNodes();
                if (element.Attribute("Required") != null)
                {
                    element.Attribute("Required").Remove();
                }

                element.Add(new XAttribute("_VContantType", ""));
                var choices = new XElement("CHOICES");
                element.Add(choices);

                bool isEmpry = false;
                foreach (SPContentType ct in curList.RootFolder.ContentTypeOrder)
                {
                    if (!ct.Hidden)
                    {
                        choices.Add(new XElement("CHOICE", ct.Name));
                        isEmpry = true;
                    }
                }
                // isEmpry becomes true once any visible content type has been added, and the
                // content-type field is written only in that case.
                if (isEmpry)
                {
                    sResult.Append(xdoc.ToString());
                }
                // The Name field goes after the content-type field and before all other fields.
                AppendNameField(curList, sResult);

                foreach (SPContentType itemCT in curList.RootFolder.ContentTypeOrder)
                {
                    if (!itemCT.Hidden)
                    {
                        foreach (SPField item in itemCT.Fields)
                        {
                            if (ShouldIncludeField(item))
                            {
                                if (!onlyRequiredFields || item.Id == SPBuiltInFieldId.Title)
                                {
                                    string sValue = item.SchemaXml;
                                    if (!string.IsNullOrEmpty(sValue))
                                    {
                                        var el = XElement.Parse(sValue);
                                        string tmpStr = itemCT.Name;
                                        // _VContantTypes holds the content type name followed by
                                        // "#Required;" or ";". For example, a required field in
                                        // content type Task gets "Task#Required;", the same entry
                                        // format GetCTInfo builds.
                                        if (item.Required)
                                        {
                                            tmpStr += "#Required;";
                                        }
                                        else
                                        {
                                            tmpStr += ";";
                                        }
                                        el.Add(new XAttribute("_VContantTypes", tmpStr));
                                        sValue = el.ToString();
                                    }
                                    // Each step below reparses the current sValue, so attributes
                                    // added by an earlier step are kept. One field can pass
                                    // through more than one step.
                                    if (item.TypeAsString == "Tag")
                                    {
                                        var el = XElement.Parse(sValue);
                                        FieldSchemaHelper.ProcessTags(el);
                                        sValue = el.ToString();
                                    }
                                    if (item is SPFieldUser && ((SPFieldUser)item).SelectionGroup > 0)
                                    {
                                        var el = XElement.Parse(sValue);
                                        ProcessUserFields(curList.ParentWeb, (SPFieldUser)item, el);
                                        sValue = el.ToString();
                                    }

                                    // A multi-value taxonomy field whose term set or anchor is
                                    // invalid is dropped entirely.
                                    if (item.TypeAsString == "TaxonomyFieldTypeMulti")
                                    {
                                        bool skip = false;
                                        var el = XElement.Parse(sValue);
                                        ProcessTaxonomyFields(item, el, out skip);
                                        if (skip == true)
                                        {
                                            continue;
                                        }
                                        sValue = el.ToString();
                                    }
                                    sResult.Append(sValue);
                                }
                            }
                        }//foreach
                    }
                }
            }
            else
            {
                //process fields
                AppendNameField(curList, sResult);

                // Without content types, the list's own field order is used and no _VContantTypes
                // attribute is added to these fields.
                foreach (SPField item in curList.Fields)
                {
                    if (ShouldIncludeField(item))
                    {
                        if (!onlyRequiredFields || item.Id == SPBuiltInFieldId.Title)
                        {
                            string sValue = item.SchemaXml;

                            if (item.TypeAsString == "Tag")
                            {
                                var el = XElement.Parse(sValue);
                                FieldSchemaHelper.ProcessTags(el);
                                sValue = el.ToString();
                            }

                            if (item is SPFieldUser && ((SPFieldUser)item).SelectionGroup > 0)
                            {
                                var el = XElement.Parse(sValue);
                                ProcessUserFields(curList.ParentWeb, (SPFieldUser)item, el);
                                sValue = el.ToString();
                            }

                            if (item.TypeAsString == "TaxonomyFieldTypeMulti")
                            {
                                bool skip = false;
                                var el = XElement.Parse(sValue);
                                ProcessTaxonomyFields(item, el, out skip);
                                if (skip == true)
                                {
                                    continue;
                                }
                                sValue = el.ToString();
                            }
                            sResult.Append(sValue);
                        }
                    }
                }//foreach
            }
            sResult.Append(@"</Fields>");
            return sResult.ToString();
        }

        /// <summary>
        /// Adds _SharePointGroup with the string form of the site group whose id is the field's
        /// SelectionGroup. Callers reach this only when that id is positive.
        /// </summary>
        private static void ProcessUserFields(SPWeb web, SPFieldUser field, XElement el)
        {
            var id = field.SelectionGroup;
            if (id > 0)
            {
                el.Add(new XAttribute("_SharePointGroup", web.SiteGroups.GetByID(id)));
            }
        }

        /// <summary>
        /// skip tells the caller to drop the field. For keyword fields, the SspId value stored in
        /// the schema's Customization properties is replaced with the field's current SspId. If
        /// that node is absent, the schema is left as it is.
        /// </summary>
        private static void ProcessTaxonomyFields(SPField field, XElement el, out bool skip)
        {
            skip = false;
            if (!((TaxonomyField)field).IsTermSetValid || !((TaxonomyField)field).IsAnchorValid)
            {
                skip = true;
                return;
            }
            XElement el1 = el.XPathSelectElement("Customization/ArrayOfProperty/Property[Name='SspId']/Value");
            if (((TaxonomyField)field).IsKeyword && el1 != null)
            {
                el1.Value = ((TaxonomyField)field).SspId.ToString();
            }
        }

        /// <summary>
        /// Writes a synthetic required text field named BaseName, displayed as Name, carrying the
        /// content-type string from GetCTInfo. Any exception is swallowed, in which case no Name
        /// field is written and the rest of the XML is still built.
        /// </summary>
        private static void AppendNameField(SPList curList, StringBuilder sResult)
        {
            try
            {
                SPField tmpF = curList.Fields[SPBuiltInFieldId.FileLeafRef];
                if (tmpF != null)
                {
                    string ctInfo = FieldSchemaHelper.GetCTInfo(curList, tmpF);
                    // The field is omitted when no content type exposes the file-name field.
                    // Without content types, GetCTInfo returns an empty string, which is not ";",
                    // so the Name field is still written with an empty _VContantTypes.
                    if (ctInfo != ";")
                    {
                        var name = new XElement("Field",
                            new XAttribute("ID", "{8553196d-ec8d-4564-9861-3dbe931050c8}"),
                                new XAttribute("Type", "Text"),
                                new XAttribute("Name", "BaseName"),
                                new XAttribute("DisplayName", "Name"),
                                new XAttribute("Required", "TRUE"),
                                new XAttribute("_VContantTypes", ctInfo));

                        sResult.Append(name.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Expects TagsListData in the form "web|list". For example, "[current site]|Lists/Tags"
        /// becomes the current web's URL and "Lists/Tags" joined by exactly one slash. Both
        /// attributes must exist, though SortView may be empty, or the element is left untouched.
        /// The step adds the site URL, web id and list id, plus the view id when SortView names a
        /// view. Any failure while opening or resolving is swallowed, and attributes added before
        /// it remain.
        /// </summary>
        private static void ProcessTags(XElement el)
        {
            var elSrc = el.Attribute("TagsListData");
            var elSortByView = el.Attribute("SortView");

            if (elSrc == null || elSortByView == null)
            {
                return;
            }

            var source = elSrc.Value;
            var sortByView = elSortByView.Value;

            var pos = source.IndexOf('|');
            if (pos == -1)
            {
                return;
            }

            string websource = source.Substring(0, pos);
            string listsource = source.Substring(pos + 1);

            // These two tokens map to the root web of the current site collection and to the
            // current web. Any other value is used as a literal URL.
            if (websource == "[site collection]") websource = SPContext.Current.Site.RootWeb.Url;
            else if (websource == "[current site]") websource = SPContext.Current.Web.Url;

            string srcUrl = websource.TrimEnd('/') + "/" + listsource.TrimStart('/');

            try
            {
                using (SPSite srcSite = new SPSite(srcUrl))
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    SPFolder srcFolder = srcWeb.GetFolder(srcUrl);
                    el.Add(new XAttribute("_SiteUrl", srcSite.Url));
                    el.Add(new XAttribute("_WebId", srcWeb.ID));
                    el.Add(new XAttribute("_ListId", srcFolder.ParentListId));
                    if (!string.IsNullOrEmpty(sortByView))
                    {
                        el.Add(new XAttribute("_SortViewId", srcWeb.Lists[srcFolder.ParentListId].Views[sortByView].ID));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an empty string when content types are off. Otherwise it lists, in list order,
        /// each content type whose copy of the field is visible and writable, as "Name;" or
        /// "Name#Required;"; for example "Item;Task#Required;". A content type that throws during
        /// the check is skipped. If none qualify, the result is ";", so callers can tell that case
        /// apart from the empty string.
        /// </summary>
        private static string GetCTInfo(SPList curList, SPField fld)
        {
            if (!curList.ContentTypesEnabled)
            {
                return string.Empty;
            }
            StringBuilder sContentTypes = new StringBuilder();

            foreach (SPContentType ct in curList.ContentTypes)
            {
                try
                {
                    if (ct.Fields[fld.Id] != null && !ct.Fields[fld.Id].Hidden && !ct.Fields[fld.Id].ReadOnlyField)
                    {
                        sContentTypes.Append(ct.Name);
                        if (ct.Fields[fld.Id].Required)
                        {
                            sContentTypes.Append("#Required");
                        }
                        sContentTypes.Append(';');
                    }
                }
                catch (Exception)
                {
                }
            }
            if (sContentTypes.Length == 0)
            {
                sContentTypes.Append(';');
            }

            return sContentTypes.ToString();
        }

        /// <summary>
        /// Null or empty input returns an empty string without encoding. For example, "ab" becomes
        /// the UTF-8 bytes 61 62, which encode to "YWI=".
        /// </summary>
        public static string ToBase64(string sourceData)
        {
            if (string.IsNullOrEmpty(sourceData))
            {
                return string.Empty;
            }

            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sourceData));
        }
    }
}
