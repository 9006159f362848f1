// Written from their callers (the tool parts and editor parts, PivotHttpHandlers): the web part's settings, kept as XML
// strings in its properties (WebHelper.Serialize), and the data source and facet category they hold.
using System;
using System.Collections.Generic;
using Prirador.SharePoint.PivotView.DataSources;
using Prirador.SharePoint.PivotView.Helpers;

namespace Prirador.SharePoint.PivotView
{
    /// <summary>A data source of the collection: a SharePoint list of the current web (ListName) for SharePointList.</summary>
    [Serializable]
    public class DataSourceBase
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public SourceType DataSourceType { get; set; }
        public string ListName { get; set; }
    }
}

namespace Prirador.SharePoint.PivotView.Helpers
{
    /// <summary>A facet category: Name is the list column it shows.</summary>
    [Serializable]
    public class FacetCategory
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public FacetType FacetType { get; set; }
        public string DisplayFormat { get; set; }
        public bool IsTextFilter { get; set; }
        public bool IsShowInFacetPane { get; set; }
        public bool IsShowInInfoPane { get; set; }
    }
}

namespace Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties
{
    public class CollectionProperties { public string Name { get; set; } }
    public class DataSourcesProperties { public List<DataSourceBase> DataSources { get; set; } = new List<DataSourceBase>(); }
    public class FacetCategoriesProperties { public List<FacetCategory> FacetCategories { get; set; } = new List<FacetCategory>(); }

    public class ActionProperties
    {
        public string ActionName { get; set; }
        public string ActionDescr { get; set; }
        public bool ActionEnabled { get; set; }
        public bool OpenLinkInNewWindow { get; set; }
    }

    public class ToolbarCustomActionProperties
    {
        public string ActionName { get; set; }
        public ActionTypeEnum ActionType { get; set; }
        public string ActionUrl { get; set; }
        public string ActionScript { get; set; }
        public string IconUrl { get; set; }
        public string CheckText { get; set; }
        public string CheckToolTip { get; set; }
        public bool EnableMultipleSelection { get; set; }
        public bool ShowToolbarActionButton { get; set; }
        public string FacetCategoryKey { get; set; }
        public string FacetCategoryValue { get; set; }
    }
}
