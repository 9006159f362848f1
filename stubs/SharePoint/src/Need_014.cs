// Stand-in for the SharePoint members part 014 (AD User Service) calls: field creation by type name, a choice
// field's edit format, a user's language settings (none preferred). In memory. Not SharePoint.
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public enum SPChoiceFormatType { Dropdown = 0, RadioButtons = 1 }

    public partial class SPFieldCollection
    {
        /// <summary>A new field of the named type (the typed class where there is one), not yet added.</summary>
        public SPField CreateNewField(string typeName, string displayName)
        {
            return Create((SPFieldType)System.Enum.Parse(typeof(SPFieldType), typeName, true), displayName);
        }
    }

    public partial class SPFieldChoice
    {
        public SPChoiceFormatType EditFormat { get; set; }
    }

    public partial class SPUser
    {
        public SPUserLanguageSettings LanguageSettings { get; } = new SPUserLanguageSettings();
    }

    public partial class SPUserLanguageSettings
    {
        public SPLanguageCollection PreferredDisplayLanguages { get; } = new SPLanguageCollection();
    }

    public partial class SPLanguageCollection : List<SPLanguage> { }

    public partial class SPLanguage
    {
        public int LCID { get; set; }
    }
}
