// Stand-in for the SharePoint members the Cross-Site Lookup (023/024) calls: custom field types, the field
// editor interface, the XSLT/data form list web parts. In memory; not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPField
    {
        /// <summary>Sets an attribute of the field's schema XML; "Type" also sets the type name (a custom field type's).</summary>
        internal void SetFieldAttributeValue(string name, string value)
        {
            var x = XElement.Parse(SchemaXml ?? "<Field />");
            x.SetAttributeValue(name, value);
            SchemaXml = x.ToString();
            if (name == "List") LookupList = value;
            if (name == "WebId" && this is SPFieldLookup) ((SPFieldLookup)this).LookupWebId = new Guid(value);
        }

        internal void SetFieldBoolValue(string name, bool value) { SetFieldAttributeValue(name, value ? "TRUE" : "FALSE"); }
    }

    public partial class SPFieldLookup
    {
        /// <summary>A custom field type derived from the lookup: its type name stays in the schema XML.</summary>
        public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName) : base(fields, SPFieldType.Lookup, displayName)
        {
            SchemaXml = new XElement("Field", new XAttribute("Type", typeName), new XAttribute("Name", displayName), new XAttribute("DisplayName", displayName)).ToString();
        }
    }

    public partial class SPFieldComputed : SPField
    {
        public SPFieldComputed(SPFieldCollection fields, string name) : base(fields, SPFieldType.Computed, name) { }
        public bool EnableLookup { get; set; }
    }

    public partial class SPField
    {
        public string AuthoringInfo { get; set; } = "";
    }

    public partial class SPList
    {
        /// <summary>The list's schema: its fields' schema XML (or Name/Type/DisplayName for fields without one).</summary>
        public string SchemaXmlInCurrentUICulture
        {
            get
            {
                return new XElement("List", new XAttribute("ID", ID.ToString("B")), new XAttribute("Title", Title),
                    new XElement("Fields", Fields.Select(f => f.SchemaXml != null ? XElement.Parse(f.SchemaXml)
                        : new XElement("Field", new XAttribute("Name", f.InternalName), new XAttribute("Type", f.TypeAsString), new XAttribute("DisplayName", f.Title))))).ToString();
            }
        }

        public SPListItem GetItemByIdSelectedFields(int id, params string[] fields) { return GetItemById(id); }
        public bool HasExternalDataSource { get { return false; } }
    }

    public partial class SPWeb
    {
        /// <summary>The site columns this web can use: its own and its parents'.</summary>
        public SPFieldCollection AvailableFields
        {
            get
            {
                var all = new SPFieldCollection(null);
                for (var web = this; web != null; web = web.ParentWeb) all.AddRange(web.Fields);
                return all;
            }
        }
    }

    public partial class SPSite
    {
        public SPWeb OpenWeb(string strUrl, bool requireExactUrl) { return OpenWeb(strUrl); }
    }

    public partial class SPFieldCollection
    {
        /// <summary>Adds a dependent lookup column showing another column of the primary lookup's list.</summary>
        public string AddDependentLookup(string displayName, Guid primaryLookupFieldId)
        {
            var primary = (SPFieldLookup)this[primaryLookupFieldId];
            var field = new SPFieldLookup(this, displayName) { Title = displayName, LookupList = primary.LookupList, LookupWebId = primary.LookupWebId, IsDependentLookup = true };
            Add(field);
            return field.InternalName;
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public enum ViewType { Html = 0, Grid = 1, Calendar = 2, Recurrence = 3, Chart = 4, Gantt = 5 }

    public partial class ListViewWebPart
    {
        public ViewType ViewType { get; set; }
        public Guid WebId { get; set; }
    }

    public partial class DataFormWebPart : WebPart
    {
        public Control DataSource { get; set; }
    }

    /// <summary>A list view web part: the list, view and web it shows.</summary>
    public partial class BaseXsltListWebPart : DataFormWebPart
    {
        public Guid WebId { get; set; }
        public Guid ListId { get; set; }
        public string ViewGuid { get; set; }
    }
    public partial class XsltListViewWebPart : BaseXsltListWebPart { }
}

namespace Microsoft.Web.CommandUI
{
    /// <summary>The ribbon SPRibbon is (in SharePoint SPRibbon derives from it): trims go to the page's SPRibbon.</summary>
    public class Ribbon
    {
        private readonly Microsoft.SharePoint.WebControls.SPRibbon ribbon;
        private Ribbon(Microsoft.SharePoint.WebControls.SPRibbon ribbon) { this.ribbon = ribbon; }
        public static explicit operator Ribbon(Microsoft.SharePoint.WebControls.SPRibbon ribbon) { return new Ribbon(ribbon); }
        public void TrimById(string id) { ribbon.TrimById(id); }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    using System.Web.UI;

    public partial class ScriptLink
    {
        public static void RegisterScriptAfterUI(System.Web.UI.Page page, string name, bool localizable) { RegisterScriptAfterUI(page, name, localizable, false); }
    }

    public partial class BaseFieldControl
    {
        public virtual string DisplayTemplateName { get; set; }

        /// <summary>The current item's value of this field, as the field's value type (a lookup value ...).</summary>
        public object ListItemFieldValue
        {
            get
            {
                var item = SPContext.Current.ListItem;
                var raw = item == null ? null : item[FieldName];
                var typed = item == null ? null : item.ParentList.Fields.TryGetFieldByStaticName(FieldName);
                return raw is string && typed != null ? typed.GetFieldValue((string)raw) : raw;
            }
            set { var item = SPContext.Current.ListItem; if (item != null) item[FieldName] = value; }
        }

        private bool templateLoaded;

        /// <summary>
        /// The control that holds what the field renders: the field control itself. On first use it takes in the field's
        /// rendering template (DisplayTemplateName in display mode, else DefaultTemplateName), a RenderingTemplate of the
        /// .ascx files under CONTROLTEMPLATES, as SharePoint's control template manager gives it.
        /// </summary>
        public Control TemplateContainer
        {
            get
            {
                if (templateLoaded || Page == null) return this;
                templateLoaded = true;
                var name = ControlMode == SPControlMode.Display ? DisplayTemplateName ?? DefaultTemplateName : DefaultTemplateName;
                var root = Utilities.SPUtility.GetGenericSetupPath(@"TEMPLATE\CONTROLTEMPLATES");
                if (name == null || !System.IO.Directory.Exists(root)) return this;
                foreach (var file in System.IO.Directory.GetFiles(root, "*.ascx", System.IO.SearchOption.AllDirectories))
                    if (System.IO.File.ReadAllText(file).Contains("ID=\"" + name + "\""))
                    {
                        var template = Page.LoadControl("/_controltemplates/" + file.Substring(root.Length).Trim('/', '\\').Replace('\\', '/')).FindControl(name) as RenderingTemplate;
                        if (template != null) { template.Template.InstantiateIn(this); break; }
                    }
                return this;
            }
        }
    }
}
