/*
 * Fills custom mask columns of document library items with generated text and resolves references
 * to other column values in the new properties. On add, FilterPatternInListItem builds an HTML
 * string of colored spans for each CustomMaskField in the list, from that field's serialized mask
 * descriptors. A descriptor that names an existing column is written as a <vecn column=...
 * case=...> placeholder. ProcessPropertyProcess then replaces each such placeholder in any
 * after-property with that column's value from the same change, so it has to run second. On update
 * only the replacement runs, and neither handler does anything without a valid license.
 */
namespace Prirador.CustomMask
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;

    /// <summary>
    /// List Item Events
    /// </summary>
    public class ExistingFieldEventReceiver : LicenseEventReceiver
    {
        #region Public Constructors

        public ExistingFieldEventReceiver()
        {
            currentContext = HttpContext.Current;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Event before item add
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            if (!CheckLicense())
                return;
            FilterPatternInListItem(properties);
            ProcessPropertyProcess(properties);
            base.ItemAdding(properties);
        }

        /// <summary>
        /// Event before item update
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            if (!CheckLicense())
                return;
            ProcessPropertyProcess(properties);
            base.ItemUpdating(properties);
        }

        #endregion Public Methods

        #region Private Fields

        private HttpContext currentContext;

        #endregion Private Fields

        #region Private Methods

        /// <param name="properties"></param>
        private void ProcessPropertyProcess(SPItemEventProperties properties)
        {
            // Replacements are collected first and written back after the loop, because
            // AfterProperties is being enumerated and can't be changed inside it.
            var replaceProperties = new Dictionary<string, string>();
            foreach (DictionaryEntry property in properties.AfterProperties)
            {
                string fieldValue = property.Value.ToString();
                // Each match is one placeholder. The loop visits all of them in the original value
                // while fieldValue accumulates the replacements.
                for (Match match = Regex.Match(fieldValue, "<vecn\\b[^>]*>(.*?)</vecn>"); match.Success; match = match.NextMatch())
                {
                    // For <vecn column=Title case=Upper>, the first attribute match gives group 2
                    // as Title and the next match gives Upper; quoted attribute values keep their
                    // quotes.
                    Match attrMatch = Regex.Match(match.Groups[0].Value, "(\\w+)=(\"[^<>\"]*\"|'[^<>']*'|\\w+)");
                    var columnName = attrMatch.Groups[2].Value;
                    var caseValue = attrMatch.NextMatch().Groups[2].Value;
                    // When the named column isn't part of this change, the column name itself is
                    // used as the text.
                    var replaceValue = properties.AfterProperties[columnName] == null ? columnName : properties.AfterProperties[columnName].ToString();
                    // The value is HTML-encoded before the case rule is applied, so A&B becomes
                    // A&amp;B.
                    var newFieldValue = HttpUtility.HtmlEncode(replaceValue);
                    newFieldValue = Extensions.SetFieldCase(newFieldValue, caseValue);
                    // Replacing by the whole tag text swaps every identical placeholder at once.
                    // The property keeps its latest text, so a value with several placeholders
                    // ends up with all of them replaced.
                    fieldValue = fieldValue.Replace(match.Groups[0].Value, newFieldValue);
                    replaceProperties[property.Key.ToString()] = fieldValue;
                }
            }
            foreach(var item in replaceProperties)
            {
                properties.AfterProperties[item.Key] = item.Value;
            }
        }

        /// <param name="properties"></param>
        private void FilterPatternInListItem(SPItemEventProperties properties)
        {
            // Elevated so the list and its fields are read under the elevated account.
            // AllowUnsafeUpdates is set for the duration and restored in finally, including on the
            // early return.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite currentSite = new SPSite(properties.SiteId))
                {
                    using (SPWeb web = currentSite.OpenWeb(properties.RelativeWebUrl))
                    {
                        bool safeAllow = web.AllowUnsafeUpdates;
                        try
                        {
                            web.AllowUnsafeUpdates = true;
                            SPList list = web.Lists[properties.ListId];
                            // Only document libraries get mask values built here; other list types
                            // keep the submitted value.
                            if (list.BaseType != SPBaseType.DocumentLibrary)
                                return;
                            foreach (SPField each in list.Fields)
                            {
                                if (each is CustomMaskField)
                                {
                                    var cmField = list.Fields[each.Id] as CustomMaskField;
                                    // The field's CustomProperty holds the serialized descriptor
                                    // list, and the descriptors' order is the order of the parts
                                    // in the result.
                                    var mask = Extensions.SerializeFromString<List<MaskDescriptor>>(cmField.CustomProperty);
                                    StringBuilder sb = new StringBuilder();
                                    var separator = cmField.Separator;
                                    // The separator text [Not use] means the parts are joined with
                                    // nothing.
                                    if (separator == "[Not use]")
                                    {
                                        separator = string.Empty;
                                    }
                                    foreach(var maskDesc in mask)
                                    { 
                                        var fieldValue = string.Empty;
                                        switch (maskDesc.EditorType)
                                        {
                                            case FieldEditorTypeEnum.Text:
                                                fieldValue = maskDesc.Text;
                                                break;
                                            case FieldEditorTypeEnum.DateTime:
                                                // Custom selects the descriptor's own format string.
                                                // The date is the server's current time when the
                                                // item is added.
                                                var dtFormat = maskDesc.DateTimeFormat != "Custom" ? maskDesc.DateTimeFormat : maskDesc.DateTimeCustomFormat;
                                                fieldValue = DateTime.Now.ToString(dtFormat);
                                                break;
                                            case FieldEditorTypeEnum.ExistingColumnValue:
                                                // Here the text is only the column name; the
                                                // placeholder written below lets
                                                // ProcessPropertyProcess put in the real value.
                                                fieldValue = maskDesc.ExistingColumnName;
                                                break;
                                            case FieldEditorTypeEnum.SiteName:
                                                fieldValue = maskDesc.SiteName;
                                                break;
                                            case FieldEditorTypeEnum.ListName:
                                                fieldValue = maskDesc.ListName;
                                                break;
                                            case FieldEditorTypeEnum.Number:
                                                if (maskDesc.AutoIncrement)
                                                {
                                                    // Auto-increment numbers come from
                                                    // Extensions.NextCounterValue, keyed by site, list
                                                    // id and title, field and the field's unique scope.
                                                    // They are formatted with the descriptor's format,
                                                    // so 7 with 000 gives 007.
                                                    var counter = Extensions.NextCounterValue(currentSite.ID, list.ID, list.Title, cmField.InternalName, cmField.UniqueScope);
                                                    fieldValue = counter.ToString(maskDesc.Format);
                                                }
                                                else
                                                {
                                                    fieldValue = maskDesc.Number.ToString(maskDesc.Format);
                                                }
                                                break;
                                        }
                                        fieldValue = Extensions.SetFieldCase(fieldValue, cmField.Case);
                                        var color = System.Drawing.Color.Black;
                                        try
                                        {
                                            // Color text that FromHtml can't read leaves the part
                                            // black.
                                            color = System.Drawing.ColorTranslator.FromHtml(maskDesc.TextColor);
                                        }
                                        catch
                                        {}
                                        // The last descriptor gets no separator, so parts A and B
                                        // with separator - read A-B.
                                        if(mask.IndexOf(maskDesc) == mask.Count -1)
                                        {
                                            separator = string.Empty;
                                        }
                                        // The placeholder sits inside the span, so its replacement
                                        // keeps the descriptor's color.
                                        if(maskDesc.EditorType == FieldEditorTypeEnum.ExistingColumnValue)
                                            sb.AppendFormat("<span style=\"color:{0}\">{1}</span>{2}", System.Drawing.ColorTranslator.ToHtml(color), string.Concat("<vecn column=", maskDesc.ExistingColumnName, " case=", cmField.Case,">") + HttpUtility.HtmlEncode(fieldValue) + "</vecn>", separator);
                                        else
                                            sb.AppendFormat("<span style=\"color:{0}\">{1}</span>{2}", System.Drawing.ColorTranslator.ToHtml(color), HttpUtility.HtmlEncode(fieldValue), separator);
                                    }
                                    
                                    // Keyed by the field's internal name, not its display title.
                                    properties.AfterProperties[each.InternalName] = sb.ToString();
                                }
                            }

                        }
                        catch
                        {
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = safeAllow;
                        }
                    }
                }
            });
        }

        #endregion Private Methods
    }
}
