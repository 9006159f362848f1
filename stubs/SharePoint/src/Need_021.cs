// Stand-in for the SharePoint members the Calendar (021) calls that the stand-in lacked: site URIs, sub-webs,
// groups by name, the people editor's entities, choice values, the tool part's chrome and the BCS catalog's
// entities (the farm's catalog holds none). Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;

namespace Microsoft.SharePoint
{
    public partial class SPSite
    {
        public Uri PrimaryUri { get { return new Uri(Url); } }
    }

    public partial class SPUserToken
    {
        /// <summary>The stand-in's SystemAccount is the account's token already.</summary>
        public SPUserToken UserToken { get { return this; } }
    }

    public partial class SPWeb
    {
        /// <summary>The webs the data tool part offers: this web and those beneath it (its callers pre-select the root web).</summary>
        public SPWeb[] GetSubwebsForCurrentUser() { return SelfAndDescendants().ToArray(); }
        public bool HasUniqueRoleAssignments { get; set; }
        /// <summary>The host has no master page: pages that take the web's master render on their own.</summary>
        public string MasterUrl { get; set; }
    }

    public partial class SPListCollection
    {
        /// <summary>All lists are in memory already.</summary>
        public void EnsureListsData() { }

        /// <summary>The list of this ID (or title), if the web holds it.</summary>
        public bool TryGetList(string idOrTitle, out SPList list)
        {
            Guid id;
            list = Guid.TryParse(idOrTitle, out id) ? this.FirstOrDefault(l => l.ID == id) : TryGetList(idOrTitle);
            return list != null;
        }
    }

    public partial class SPGroupCollection
    {
        public SPGroup GetByName(string name) { return this[name]; }
    }

    public partial class SPGroup
    {
        public bool IsHiddenInUI { get; set; }
    }

    public partial class SPFieldChoice
    {
        public bool AllowMultipleValues { get { return Type == SPFieldType.MultiChoice; } }
    }

    /// <summary>A multi-choice value: ";#a;#b;#".</summary>
    public partial class SPFieldMultiChoiceValue
    {
        private readonly List<string> values = new List<string>();
        public SPFieldMultiChoiceValue() { }
        public SPFieldMultiChoiceValue(string value) { values.AddRange((value ?? "").Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)); }
        public void Add(string choice) { values.Add(choice); }
        public int Count { get { return values.Count; } }
        public string this[int index] { get { return values[index]; } }
        public override string ToString() { return values.Count == 0 ? "" : ";#" + string.Join(";#", values) + ";#"; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class PickerEntity
    {
        public Hashtable EntityData { get; } = new Hashtable();
        public string EntityType { get; set; }
    }

    public partial class PeopleEditor
    {
        public static class EntityDataKeys { public const string PrincipalType = "PrincipalType"; }
        public bool MultiSelect { get; set; }
        /// <summary>The resolved logins, comma-separated.</summary>
        public string CommaSeparatedAccounts
        {
            get { return string.Join(",", ResolvedEntities.Cast<PickerEntity>().Select(e => e.Key)); }
            set { Text = (value ?? "").Replace(',', ';'); }
        }
        /// <summary>The entities typed in; clearing it clears the box.</summary>
        public ArrayList Entities { get { return new EntityList(this, ResolvedEntities); } }

        private class EntityList : ArrayList
        {
            private readonly PeopleEditor editor;
            public EntityList(PeopleEditor editor, ICollection items) : base(items) { this.editor = editor; }
            public override void Clear() { base.Clear(); editor.Text = string.Empty; }
        }
    }

    public partial class EntityPicker
    {
        public bool AllowEmpty { get; set; }
        public bool AllowTypeIn { get; set; }
        public bool MultiSelect { get; set; }
        public bool PlaceButtonsUnderEntityEditor { get; set; }
        public bool ValidatorEnabled { get; set; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public abstract partial class ToolPart
    {
        public bool UseDefaultStyles { get; set; }
        public bool AllowMinimize { get; set; }
        public PartChromeType ChromeType { get; set; }
    }
}

namespace Microsoft.BusinessData.MetadataModel
{
    public partial interface IMetadataCatalog { IEnumerable<IEntity> GetEntities(string wildcardedName); }
    public partial interface IView { Microsoft.BusinessData.Runtime.IFieldValueDictionary GetDefaultValues(); }

    public partial interface IEntity
    {
        IMethodInstance GetMethodInstance(string methodInstanceName, MethodInstanceType methodInstanceType);
        IView GetCreatorView(string methodInstanceName);
        IEntityInstance Create(Microsoft.BusinessData.Runtime.IFieldValueDictionary fieldValues, ILobSystemInstance lobSystemInstance);
        IEntityInstance FindSpecific(Microsoft.BusinessData.Runtime.Identity id, string specificFinderName, ILobSystemInstance lobSystemInstance);
    }
}

namespace Microsoft.BusinessData.MetadataModel.Collections
{
    public partial interface INamedLobSystemInstanceDictionary { KeyValuePair<string, ILobSystemInstance> this[int index] { get; } }
}

namespace Microsoft.BusinessData.Runtime
{
    public interface IFieldValueDictionary { object this[string fieldName] { get; set; } }
    public partial interface IEntityInstance { void Update(); void Delete(); }

    public class Identity
    {
        public Identity(object identifierValue) { IdentifierValues = new[] { identifierValue }; }
        public object[] IdentifierValues { get; }
    }
}

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    public partial class DatabaseBackedMetadataCatalog
    {
        /// <summary>The farm's catalog holds no external content types.</summary>
        public IEnumerable<IEntity> GetEntities(string wildcardedName) { return Enumerable.Empty<IEntity>(); }
    }
}
