// Stand-in for the SharePoint members the Gantt View web part (058) and the 041 helpers it links call: the
// task fields and the summary-task content type, the current user's regional settings, closing a site or
// web, a view's personal flag, field flags, the custom-property tool part, the data-form consumer
// connection point its filter consumer declares, and the Communication namespace's filter-consumer event
// type (declared, never raised). In memory, as the rest of this stand-in. Not SharePoint.
namespace Microsoft.SharePoint
{
    using System;

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid TaskDueDate = new Guid("cd21b4c2-6841-4f9e-a23a-738a65f99889");
        public static readonly Guid TaskStatus = new Guid("c15b34c3-ce7d-490a-b133-3f4de8801b76");
        public static readonly Guid PercentComplete = new Guid("d2311440-1ed6-46ea-b46d-daa643dc3886");
        public static readonly Guid AssignedTo = new Guid("53101f38-dd2e-458c-b245-0c236cc13d1a");
    }

    public static partial class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId SummaryTask = new SPContentTypeId("0x012004");
    }

    public partial class SPContext
    {
        /// <summary>The current user's regional settings: the web's.</summary>
        public SPRegionalSettings RegionalSettings { get { return Web.RegionalSettings; } }
    }

    public partial class SPRegionalSettings
    {
        public uint FirstDayOfWeek { get; set; }
        public short FirstWeekOfYear { get; set; }
    }

    public partial class SPSite
    {
        public void Close() { Dispose(); }
    }

    public partial class SPWeb
    {
        public void Close() { Dispose(); }
    }

    public partial class SPView
    {
        public bool PersonalView { get; set; }
    }

    public partial class SPField
    {
        public bool Filterable { get; set; } = true;
        public bool? ShowInNewForm { get; set; }
    }

    public class SPFieldMultiColumn : SPField
    {
        public SPFieldMultiColumn(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }
        /// <summary>A custom multi-column type: kept as text here.</summary>
        public SPFieldMultiColumn(SPFieldCollection fields, string typeName, string displayName) : base(fields, displayName) { }
        /// <summary>The text ";#a;#b;#" as the field's value class.</summary>
        public override object GetFieldValue(string value) { return string.IsNullOrEmpty(value) ? null : new SPFieldMultiColumnValue(value); }
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    public partial class TaxonomyField
    {
        /// <summary>True when the field names a term set (no term store runs here to check it further).</summary>
        public bool IsTermSetValid { get { return TermSetId != System.Guid.Empty; } }
        /// <summary>An anchor, when set, is a term of that set: always valid here.</summary>
        public bool IsAnchorValid { get { return true; } }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    using System;
    using System.Reflection;
    using System.Web.UI.WebControls.WebParts;

    /// <summary>The tool part of a web part's browsable custom properties (058's are all not browsable).</summary>
    public sealed class CustomPropertyToolPart : ToolPart { }

    public class DataFormConsumerConnectionPoint : ConsumerConnectionPoint
    {
        public DataFormConsumerConnectionPoint(Type interfaceType, MethodInfo callbackMethod, Type controlType, string id, string displayName, bool allowsMultipleConnections)
            : base(callbackMethod, interfaceType, controlType, displayName, id, allowsMultipleConnections)
        {
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages.Communication
{
    using System;

    public class FilterConsumerInitEventArgs : EventArgs
    {
        public string[] FieldList { get; set; }
        public string[] FieldDisplayList { get; set; }
    }

    public delegate void FilterConsumerInitEventHandler(object sender, FilterConsumerInitEventArgs filterConsumerInitEventArgs);
}
