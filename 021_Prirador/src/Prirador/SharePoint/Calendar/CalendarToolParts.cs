/*
 * Loads one template control per calendar settings section and copies its values onto the selected
 * calendar web part. Each concrete class supplies only a title and a template file name, and the
 * shared base class does the rest. When changes are applied, every entry in the template's
 * Properties dictionary is matched by name to a writable property of CalendarWebPart, converted,
 * and assigned through reflection. After that the base pane's own apply runs, and a later sync
 * asks the web part to refresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.Calendar.Templates;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// The tool parts that only MultiDay and Year had (written alike): each loads its template and, on Apply,
    /// writes the template's Properties to the web part's properties of the same name, as those two do one by one.
    /// </summary>
    internal abstract class CalendarTemplateToolPart : WebPartToolPartTemplateBase
    {
        /// <summary>
        /// The title is stored exactly as passed, and the chrome is turned off so the template's
        /// markup supplies the section's whole look.
        /// </summary>
        protected CalendarTemplateToolPart(string title)
        {
            base.UseDefaultStyles = true;
            base.AllowMinimize = true;
            this.ChromeType = PartChromeType.None;
            this.Title = title;
        }

        public override void ApplyChanges()
        {
            // The selected web part must be a CalendarWebPart; any other type makes this cast
            // throw before a single property is written.
            CalendarWebPart calendarWebPart = (CalendarWebPart)base.ParentToolPane.SelectedWebPart;
            // A missing template, or one whose Properties is null, writes nothing, but
            // base.ApplyChanges still runs afterwards.
            CalendarToolPartTemplateBase template = this.FindControl("PropertiesTemplate") as CalendarToolPartTemplateBase;
            if (template != null && template.Properties != null)
                foreach (KeyValuePair<string, object> property in template.Properties)
                {
                    PropertyInfo target = typeof(CalendarWebPart).GetProperty(property.Key);
                    // Keys with no matching property, read-only properties and null values are
                    // skipped, so a null can never clear a property that already has a value.
                    if (target == null || !target.CanWrite || property.Value == null) continue;
                    try
                    {
                        object value = property.Value;
                        // An int property whose key ends in "Color" takes its value from the text
                        // through Utilities.ParseRgbToArgb. Every other value that is not already
                        // of the property's type is converted from its string form.
                        if (target.PropertyType == typeof(int) && property.Key.EndsWith("Color")) value = Utilities.ParseRgbToArgb(value.ToString());
                        else if (!target.PropertyType.IsInstanceOfType(value)) value = Convert.ChangeType(value.ToString(), target.PropertyType);
                        target.SetValue(calendarWebPart, value);
                    }
                    catch (FormatException) { }
                }
            // Runs only after all template values have been written to the web part.
            base.ApplyChanges();
        }

        /// <summary>
        /// The only sync step is a refresh of the selected web part. It also needs a
        /// CalendarWebPart.
        /// </summary>
        public override void SyncChanges()
        {
            ((CalendarWebPart)base.ParentToolPane.SelectedWebPart).Refresh();
        }
    }

    internal class DataToolPart : CalendarTemplateToolPart
    {
        public DataToolPart() : base("DataToolPart_Title") { }
        public override string TemplateFileName { get { return "DataToolPartTemplate.ascx"; } }
    }

    internal class SettingsToolPart : CalendarTemplateToolPart
    {
        public SettingsToolPart() : base("GeneralToolPart_Title") { }
        public override string TemplateFileName { get { return "SettingsToolPartTemplate.ascx"; } }
    }

    internal class MonthToolPart : CalendarTemplateToolPart
    {
        public MonthToolPart() : base("MonthToolPart_Title") { }
        public override string TemplateFileName { get { return "MonthToolPartTemplate.ascx"; } }
    }

    internal class TaskToolPart : CalendarTemplateToolPart
    {
        public TaskToolPart() : base("TaskToolPart_Title") { }
        public override string TemplateFileName { get { return "TaskToolPartTemplate.ascx"; } }
    }

    internal class AboutToolPart : CalendarTemplateToolPart
    {
        public AboutToolPart() : base("AboutToolPart_Title") { }
        public override string TemplateFileName { get { return "AboutToolPartTemplate.ascx"; } }
    }
}
