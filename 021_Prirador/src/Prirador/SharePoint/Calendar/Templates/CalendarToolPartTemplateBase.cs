/*
 * Base for the calendar tool part templates, giving them shared helpers and hooks that derived
 * templates override. It turns objects into strings and back with the ASP.NET LosFormatter. It
 * decides which SharePoint list fields may be shown, and which may be entered on a new-item form,
 * by field type, hidden flag and read-only flag. Property loading, reset and refresh are empty
 * virtual hooks, and WebPropertiesLoad builds the child controls.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using System.Web.UI;
#endregion


namespace Prirador.SharePoint.Calendar.Templates
{
    public class CalendarToolPartTemplateBase : LicenseControlBase
    {
        internal const string HIDDEN_TOOL_PART_ID = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";

        /// <summary>The settings LoadProperties was given (the Data template keeps them here).</summary>
        protected IDictionary<string, object> props;

        /// <summary>
        /// Serialize object
        /// </summary>
        /// <param name="data">Object</param>
        public string SerializeData(object data)
        {
            // SerializeData and DeserializeData are a pair: the string written here is what
            // DeserializeData takes to rebuild the object.
            LosFormatter losFormatter = new LosFormatter();
            StringWriter sw = new StringWriter();
            losFormatter.Serialize(sw, data);
            // The writer collects the serialized text, so its contents become the returned string.
            return sw.ToString();
        }

        /// <summary>
        /// Deserialize object
        /// </summary>
        /// <param name="data">String</param>
        public object DeserializeData(string data)
        {
            LosFormatter losFormatter = new LosFormatter();
            StringWriter sw = new StringWriter();
            return losFormatter.Deserialize(data);
        }

        public void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Gets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public virtual IDictionary<string, object> Properties
        {
            get
            {
                // The base class always returns null, so a caller gets no settings unless a
                // derived template overrides this.
                return null;
            }
        }

        /// <summary>
        /// Loads the properties.
        /// </summary>
        /// <param name="props">The props.</param>
        public virtual void LoadProperties(IDictionary<string, object> props)
        {
        }

        [System.CLSCompliant(false)]
        public bool ShowField(SPField field)
        {
            // Only the listed types can pass; any other type, such as Boolean, always gives false
            // here.
            switch (field.Type)
            {
                case SPFieldType.Counter:
                case SPFieldType.DateTime:
                case SPFieldType.Text:
                case SPFieldType.URL:
                case SPFieldType.User:
                case SPFieldType.Note:
                case SPFieldType.AllDayEvent:
                case SPFieldType.Calculated:
                case SPFieldType.Number:
                case SPFieldType.MultiChoice:
                case SPFieldType.Choice:
                case SPFieldType.Lookup:
                case SPFieldType.File:
                case SPFieldType.Currency:
                case SPFieldType.ModStat:
                    // Even a listed type is rejected when the field is hidden: a hidden Text field
                    // gives false, a visible one gives true.
                    if (!field.Hidden)
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Check if field should be shown on the new item form
        /// </summary>
        /// <param name="field">Field</param>
        /// <returns>Field should be shown on the new item form</returns>
        [System.CLSCompliant(false)]
        public bool ShowOnNewFormField(SPField field)
        {
            // This list differs from ShowField: Boolean is allowed here, while Counter,
            // Calculated, File and ModStat are not.
            switch (field.Type)
            {
                case SPFieldType.DateTime:
                case SPFieldType.Text:
                case SPFieldType.URL:
                case SPFieldType.User:
                case SPFieldType.Note:
                case SPFieldType.Boolean:
                case SPFieldType.Number:
                case SPFieldType.AllDayEvent:
                case SPFieldType.MultiChoice:
                case SPFieldType.Choice:
                case SPFieldType.Lookup:
                case SPFieldType.Currency:
                    // Read-only fields are rejected as well as hidden ones, since a new-item form
                    // cannot accept values for them.
                    if (!field.Hidden && !field.ReadOnlyField)
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>Called by the tool parts: Reset before the settings are loaded anew, RefreshControls after Apply.</summary>
        internal virtual void Reset() { }

        public virtual void RefreshControls() { }

        internal virtual void WebPropertiesLoad()
        {
            // Loading the web part properties builds the template's child controls directly at
            // that point.
            CreateChildControls();
        }
    }
}
