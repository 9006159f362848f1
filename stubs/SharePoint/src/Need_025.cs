// Stand-in for the SharePoint members that part 025 (Custom Mask) calls and the other stand-in files lack:
// a custom field type over SPFieldText (its overridable members, custom properties kept with the field),
// the field editor interface and the field validation exception. In memory. Not SharePoint.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public partial class SPField
    {
        private readonly Dictionary<string, object> customProperties = new Dictionary<string, object>();
        public object GetCustomProperty(string propertyName) { object value; return customProperties.TryGetValue(propertyName, out value) ? value : null; }
        public void SetCustomProperty(string propertyName, object propertyValue) { customProperties[propertyName] = propertyValue; }
        public virtual void OnAdded(SPAddFieldOptions op) { }
        public virtual void OnDeleting() { }
        public virtual string JSLink { get; set; }
        public bool ShowInListSettings { get; set; } = true;

        /// <summary>The type's display name: for a custom field type, its TypeDisplayName in TEMPLATE\XML\fldtypes*.xml.</summary>
        public string TypeDisplayName
        {
            get
            {
                var root = Utilities.SPUtility.GetGenericSetupPath(@"TEMPLATE\XML");
                if (System.IO.Directory.Exists(root))
                    foreach (var file in System.IO.Directory.GetFiles(root, "fldtypes*.xml"))
                        foreach (var type in System.Xml.Linq.XElement.Load(file).Elements("FieldType"))
                        {
                            var fields = type.Elements("Field").ToDictionary(f => (string)f.Attribute("Name"), f => f.Value);
                            string typeClass, display;
                            if (fields.TryGetValue("FieldTypeClass", out typeClass) && typeClass.Split(',')[0].Trim() == GetType().FullName && fields.TryGetValue("TypeDisplayName", out display))
                                return display;
                        }
                return Type.ToString();
            }
        }
    }

    public partial class SPContext
    {
        public SPListItem Item { get { return ListItem; } }
    }

    public partial class SPListItemCollection
    {
        public SPListItem this[Guid uniqueId] { get { return List.GetItemByUniqueId(uniqueId); } }
    }

    public partial class SPItemEventProperties
    {
        public string RelativeWebUrl { get { return List.ParentWeb.ServerRelativeUrl; } }
    }

    /// <summary>A custom text field type.</summary>
    public partial class SPFieldText
    {
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, SPFieldType.Text, displayName) { }
    }

    public partial class SPFieldValidationException : SPException
    {
        public SPFieldValidationException(string message) : base(message) { }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public interface IFieldEditor
    {
        void InitializeWithField(SPField field);
        void OnSaveChange(SPField field, bool isNewField);
        bool DisplayAsNewSection { get; }
    }
}
